/*
 * Holds one shared battle speed level and, each frame, turns hotkey presses into speed, tick
 * display, multi-target and status lock changes. A speed change clamps the level, writes scaled
 * bar and animation speeds into the gameplay options, then raises SpeedLevelChanged. The scaling
 * starts from base speeds captured in Start, so that capture should happen before a level is
 * applied. Disabling or destroying the component writes the base speeds back.
 */
using UnityEngine;
/// <summary>
/// Manages battle input hotkeys for speed controls and debug toggles.
/// </summary>
public class BattleInputHandler : MonoBehaviour
{
    /// <summary>
    /// Cycles battle speed level. The value stays in sync through
    /// <see cref="SpeedLevelChanged"/> subscriptions.
    /// </summary>
    public static void CycleSpeedLevel()
    {
        // Wraps around: 0 goes to 1, 1 to 2, and 2 back to 0.
        SetSpeedLevel((speedLevel + 1) % 3);
    }

    /// <summary>
    /// Sets battle speed level directly.
    /// <list type="bullet">
    /// <item><c>0</c> normal (original bar and anim speed)</item>
    /// <item><c>1</c> fast (2x bar, 2x anim)</item>
    /// <item><c>2</c> skip (bar disabled, 3x anim)</item>
    /// </list>
    /// </summary>
    public static void SetSpeedLevel(int level)
    {
        // Out-of-range input is pinned, so 5 becomes 2 and -1 becomes 0. The options are written
        // before the event fires, so subscribers see speeds that already match the new level.
        speedLevel = Mathf.Clamp(level, 0, SpeedLevelCount - 1);
        ApplySpeedLevel();
        SpeedLevelChanged?.Invoke(speedLevel);
    }

    static void ApplySpeedLevel()
    {
        var go = MasterSettings.Instance?.gameplayOptions;
        // With no options the stored level still changes; only the speed write is skipped.
        if (go == null) return;

        switch (speedLevel)
        {
            case 0: // Normal
                go.barSpeed = originalBarSpeed;
                go.animationSpeed = originalAnimSpeed;
                break;
            case 1: // Fast
                // For example, a base bar speed of 1.5 becomes 3.0 here.
                go.barSpeed = originalBarSpeed * 2f;
                go.animationSpeed = originalAnimSpeed * 2f;
                break;
            case 2: // Skip
                go.barSpeed = 0f;
                go.animationSpeed = originalAnimSpeed * 3f;
                break;
        }
    }

    /// <summary>Number of speed cycle entries for HUD dots.</summary>
    public const int SpeedLevelCount = 3;
    /// <summary>
    /// Static, so the chosen level outlives any one handler and carries into the next battle.
    /// </summary>
    static int speedLevel = 0;

    public static int SpeedLevel => speedLevel;

    /// <summary>
    /// True for both fast and skip.
    /// </summary>
    public static bool FastMode => speedLevel > 0;

    /// <summary>Fires when speedLevel changes. Arg: new level.</summary>
    public static event System.Action<int> SpeedLevelChanged;

    /// <summary>
    /// Set once the base speeds are captured; later Start calls keep the first captured values.
    /// </summary>
    static bool initialized = false;
    static float originalBarSpeed;
    static float originalAnimSpeed;

    void Start()
    {
        // capture original speeds once so they can be restored after battle
        if (MasterSettings.Instance != null && !initialized)
        {
            originalBarSpeed = MasterSettings.Instance.gameplayOptions.barSpeed;
            originalAnimSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
            initialized = true;
        }

        // Reapplies the carried-over level and raises the event so listeners sync to it at battle
        // start.
        ApplySpeedLevel();
        SpeedLevelChanged?.Invoke(speedLevel);
    }

    /// <summary>
    /// Both paths restore, and restoring twice writes the same values, so running both is harmless.
    /// </summary>
    void OnDisable() => RestoreNonBattleSpeeds();
    void OnDestroy() => RestoreNonBattleSpeeds();

    void Update()
    {
        // While the pause menu blocks input, none of the four hotkeys are read.
        if (BattlePauseMenu.BlocksBattleInput) return;

        HandleSpeedToggleInput();
        HandleTickDisplayToggleInput();
        HandleMultiTargetInput();
        HandleStatusLockInput();
    }

    void HandleSpeedToggleInput()
    {
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.ToggleBattleSpeed))
            CycleSpeedLevel();
    }

    void HandleTickDisplayToggleInput()
    {
        if (!KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.ToggleTickDisplay)) return;
        var go = MasterSettings.Instance?.gameplayOptions;
        if (go == null) return;

        // The flag flips first, then the command menu redraws its abilities; if no menu is found,
        // only the flag changes.
        go.showTickValues = !go.showTickValues;

        var cmdMenu = BattleView.Instance?.CommandListMenuRoot?.GetComponent<CommandListMenu>();
        cmdMenu?.RefreshAbilityDisplays();
    }

    /// <summary>
    /// True when the current action's targeting rule supports toggling
    /// between single-target and multi-target-at-a-time.
    /// </summary>
    public static bool MultiTargetToggleAvailable
    {
        get
        {
            var ctrl = BattleController.Instance;
            // Outside target selection, or with no current action, the toggle is never offered.
            if (ctrl == null || !ctrl.IsTargetSelecting || ctrl.currentAction == null) return false;
            var rule = ctrl.currentAction.Targeting;
            return rule == TargetingRule.OptionalAlly
                || rule == TargetingRule.SingleAllyOrSelf
                || rule == TargetingRule.SingleUnitFrontWalls
                || rule == TargetingRule.SingleUnitBackWalls;
        }
    }

    void HandleMultiTargetInput()
    {
        if (!MultiTargetToggleAvailable) return;
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.ToggleMultiTarget))
        {
            var action = BattleController.Instance.currentAction;
            // The forecast and hover highlight are rebuilt from the toggled action, so the preview
            // matches the new targeting at once.
            action.IsMultiTargetToggled = !action.IsMultiTargetToggled;
            BattleController.Instance.PreviewForecastWithAction(action);
            BattleController.Instance.targetSelectorUI.RefreshCurrentHover();
        }
    }

    void HandleStatusLockInput()
    {
        var kmgr = KeyBindingManager.Instance;
        var battle = BattleController.Instance;
        var statusDisplay = UnitStatusDisplay.GetOrFindInstance();
        if (kmgr == null || battle == null || statusDisplay == null) return;

        if (!kmgr.IsPressed(KeyBindingManager.GameAction.ToggleStatusLock)) return;

        // Unlocking works at any time, but locking below needs the player's own turn in a running
        // battle.
        if (statusDisplay.IsLocked)
        {
            statusDisplay.Unlock();
            return;
        }

        if (!battle.battleInProgress || battle.isEndingTurn || !battle.isTakingTurn || battle.currentUnit == null || battle.currentUnit.IsEnemy) return;

        // The cursor navigator's hover wins when it is a unit view; otherwise the mouse-hovered
        // unit is used.
        var hoveredUnit = (BattleCursorNavigator.Instance?.CurrentHover as IBattleUnitView)?.Unit
                       ?? BattleUnitHover.Current;
        var hoverView = BattleStage.ViewFor(hoveredUnit);
        // The HP check runs only after a view is found, and units below 1 HP cannot be locked.
        if (hoverView == null || hoveredUnit.CurrHP < 1f) return;

        var iconTargets = hoverView.GetActiveEffectIconHoverTargets();
        if (iconTargets.Count == 0) return;

        var navigator = BattleCursorNavigator.Instance;
        if (navigator == null) return;

        // Null icon entries are dropped, and if none remain the lock is not applied.
        var hoverTargets = new System.Collections.Generic.List<MonoBehaviour>(iconTargets.Count);
        foreach (var iconTarget in iconTargets)
            if (iconTarget != null) hoverTargets.Add(iconTarget);
        if (hoverTargets.Count == 0) return;

        // Locks the display, then moves cursor navigation onto the icons and hovers the first,
        // with callbacks so the display updates.
        statusDisplay.Lock(hoveredUnit, false);
        navigator.SetHoverTargets(hoverTargets);
        navigator.ForceHover(hoverTargets[0] as IHoverTarget, notifyCallbacks: true);
    }

    static void RestoreNonBattleSpeeds()
    {
        // Skipped before any capture, which keeps the zeroed base fields from being written into
        // the options.
        if (!initialized) return;
        var go = MasterSettings.Instance?.gameplayOptions;
        if (go == null) return;
        go.barSpeed = originalBarSpeed;
        go.animationSpeed = originalAnimSpeed;
    }
}
