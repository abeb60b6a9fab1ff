/*
 * Tracks the battle unit being inspected and a locked mode that pins cursor hover to that unit's
 * effect icons. ShowForUnit only forwards the unit to BattleInspectMenu. Lock enters locked mode,
 * but only when the unit's view has active effect-icon hover targets. While locked, Update keeps
 * the navigator on those icons and unlocks on cancel input, unless the pause menu blocks battle
 * input. Unlock rebuilds stage-wide hover, re-hovers the unit in keyboard mode and reshows the
 * player's command menu if it was hidden mid-turn. Instance is set in Awake and cleared in
 * OnDestroy only if it still points here.
 */
using UnityEngine;

public class UnitStatusDisplay : MonoBehaviour
{
    private BattleUnit currentUnit;
    private bool locked = false;
    private bool suppressInitialRightClickUnlock = false;

    public static UnitStatusDisplay Instance { get; private set; }

    /// <summary>
    /// Returns the cached Instance, or searches the scene including inactive objects and caches the
    /// match; the result is null when no component exists.
    /// </summary>
    public static UnitStatusDisplay GetOrFindInstance()
    {
        if (Instance != null)
            return Instance;

        var found = Object.FindObjectOfType<UnitStatusDisplay>(true);
        if (found != null)
            Instance = found;
        return Instance;
    }

    public BattleUnit CurrentUnit => currentUnit;

    /// <summary>
    /// Visibility comes from the inspect menu's active state, not from this component's own
    /// GameObject.
    /// </summary>
    public bool IsVisible
    {
        get
        {
            return BattleInspectMenu.Instance != null
                && BattleInspectMenu.Instance.gameObject.activeSelf;
        }
    }

    public bool IsLocked => locked;

    void Awake()
    {
        Instance = this;
    }

    void OnEnable()
    {
        CursorModeService.MouseModeActivated += HandleMouseModeActivated;
    }

    void OnDisable()
    {
        CursorModeService.MouseModeActivated -= HandleMouseModeActivated;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
        CursorModeService.MouseModeActivated -= HandleMouseModeActivated;
    }

    /// <summary>
    /// Runs every locked frame but acts only when no effect icon is hovered, so an existing icon
    /// hover is left alone. Null targets are dropped, the rest become the navigator's hover set,
    /// and the first one gets a forced hover with sound.
    /// </summary>
    void EnsureIconHoverWhileLocked()
    {
        if (!locked || currentUnit == null || BattleEffectIconHoverTarget.IsAnyIconHovered)
            return;

        var view = BattleStage.ViewFor(currentUnit);
        var hoverTargets = view?.GetActiveEffectIconHoverTargets();
        if (hoverTargets == null || hoverTargets.Count == 0)
            return;

        var nav = BattleCursorNavigator.Instance;
        if (nav == null)
            return;

        var targets = new System.Collections.Generic.List<MonoBehaviour>(hoverTargets.Count);
        foreach (var target in hoverTargets)
        {
            if (target != null)
                targets.Add(target);
        }

        if (targets.Count == 0)
            return;

        nav.SetHoverTargets(targets);
        nav.ForceHover(targets[0] as IHoverTarget, playSound: true);
    }

    /// <summary>
    /// Right mouse press, the Q key, or the bound Cancel action; the binding is checked only when a
    /// KeyBindingManager exists.
    /// </summary>
    bool IsCancelLikeInputPressed()
    {
        bool rightClick = Input.GetMouseButtonDown(1);
        bool legacyCancelKey = Input.GetKeyDown(KeyCode.Q);
        bool bindingCancel = KeyBindingManager.Instance != null
            && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        return rightClick || legacyCancelKey || bindingCancel;
    }

    void Update()
    {
        if (!locked || BattlePauseMenu.BlocksBattleInput)
            return;

        EnsureIconHoverWhileLocked();

        bool rightClick = Input.GetMouseButtonDown(1);
        bool cancelPressed = IsCancelLikeInputPressed();

        // The same right-click that locked via the battle inspect menu may still be
        // reported as a press on the first frame — never treat it as unlock.
        if (suppressInitialRightClickUnlock)
        {
            // Suppression ends on the first frame the right button is up. While it lasts, any
            // frame with a right-click press is ignored entirely, even if Q or Cancel is pressed
            // in the same frame.
            if (!Input.GetMouseButton(1))
                suppressInitialRightClickUnlock = false;
            if (rightClick)
                cancelPressed = false;
        }

        if (!cancelPressed)
            return;

        UiSounds.Cancel();
        Unlock();
    }

    public void ShowForUnit(BattleUnit unit)
    {
        // Recorded even when null; a null unit only hides the menu.
        currentUnit = unit;

        if (unit == null)
        {
            BattleInspectMenu.Instance?.Hide();
            return;
        }

        // Looks the menu up if needed so the first show works before its Instance is set.
        var menu = BattleInspectMenu.GetOrFindInstance();
        menu?.ShowForUnit(unit);
    }

    public void Lock(BattleUnit unit, bool suppressInitialRightClick = false)
    {
        if (unit == null)
            return;

        // With no active effect icons there is nothing to hover, so the call returns without
        // changing any state.
        var view = BattleStage.ViewFor(unit);
        var hoverTargets = view?.GetActiveEffectIconHoverTargets();
        if (hoverTargets == null || hoverTargets.Count == 0)
            return;

        currentUnit = unit;
        // Clears whichever unit currently has hover, falling back to the locked unit.
        if (BattleUnitHover.Current != null)
            BattleUnitHover.Unhover(BattleUnitHover.Current);
        else
            BattleUnitHover.Unhover(unit);

        BattleInspectMenu.Instance?.Hide();
        locked = true;
        suppressInitialRightClickUnlock = suppressInitialRightClick;
        BattleView.Instance?.HideCommandListMenu();
        BattleFingersManager.Instance?.ClearScreenFingers();
    }

    public void Unlock()
    {
        // Captured before currentUnit is cleared so the same unit can be re-hovered below.
        var unitToRehover = currentUnit;
        locked = false;
        currentUnit = null;
        suppressInitialRightClickUnlock = false;
        BattleInspectMenu.Instance?.Hide();
        InfoBoxController.Instance?.ClearLockedMessage();

        var nav = BattleCursorNavigator.Instance;
        var view = BattleView.Instance;
        var commandMenu = view?.CommandMenuRoot?.GetComponent<CommandMenu>();
        bool reopenCommandMenu = view != null && view.IsCommandMenuShowing;

        if (nav != null)
        {
            nav.ClearHover();
            // Replaces the icon-only hover set from EnsureIconHoverWhileLocked with every stage
            // target.
            if (view != null)
                nav.SetHoverTargets(BattleStage.AllHoverTargets());

            if (reopenCommandMenu)
                commandMenu?.EnableNavigation();

            var rehoverView = BattleStage.ViewFor(unitToRehover);
            // Only keyboard users get the unit re-hovered; mouse users keep whatever the pointer
            // is over.
            if ((CursorModeService.IsKeyboardMode || BattleCursorNavigator.UsingKeyboard) && rehoverView != null)
                nav.ForceHover(rehoverView, playSound: true);
        }

        // Battle hid the command menu while hover was locked — restore it on unlock.
        var controller = BattleController.Instance;
        // Requires a non-enemy unit taking a turn that is not ending, in a running battle; it must
        // also be a BattlePlayer with a stage view and the menu must not already be showing.
        if (controller != null
            && controller.isTakingTurn
            && !controller.isEndingTurn
            && controller.battleInProgress
            && controller.currentUnit != null
            && !controller.currentUnit.IsEnemy)
        {
            var player = controller.currentUnit as BattlePlayer;
            if (player != null
                && BattleStage.ViewFor(player) != null
                && view != null
                && !view.IsCommandMenuShowing)
            {
                view.ShowCommandMenu(player, false);
            }
        }
    }

    void HandleMouseModeActivated()
    {
    }
}
