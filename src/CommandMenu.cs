/*
 * Wires seven battle command buttons to string command ids. A click opens the item or ability
 * list, or hands the id to the controller's action selection, and a right-click returns to the
 * stateless menu. Show and Hide toggle the panel's scaler and interactivity, and add or remove the
 * buttons as hover targets on the cursor navigator. On show, a default button is picked from the
 * player's remembered last action when the rememberCursor option is on. That button is focused
 * once at once and again by a coroutine after the scaler stops animating, which hoverRoutine
 * tracks so later show, hide and focus calls can stop it.
 */
using System.Collections;
using MoonSharp.Interpreter;
using UnityEngine;
using Coroutine = UnityEngine.Coroutine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Renders the battle command buttons. Click routing (mouse, gamepad, or keyboard)
/// is owned by <see cref="BattleCursorNavigator"/>; this class responds to clicks and
/// pushes focus highlight through the navigator's hover states.
/// </summary>
public class CommandMenu : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private BattleController battleController;
    [SerializeField] private BattleFingersManager fingerManager;

    [Header("Buttons")]
    [SerializeField] private Button attackButton;
    [SerializeField] private Button defendButton;
    [SerializeField] private Button stallButton;
    [SerializeField] private Button rowButton;
    [SerializeField] private Button passTurnButton;
    [SerializeField] private Button abilityButton;
    [SerializeField] private Button itemButton;

    /// <summary>
    /// Only ever set back to null, by ClearFingers.
    /// </summary>
    private BattleFinger currentFinger;
    /// <summary>
    /// The pending ForceHoverWhenReady coroutine, kept so that a new focus, Show or Hide can stop
    /// it before starting another.
    /// </summary>
    private Coroutine hoverRoutine;

    private void Start()
    {
        // These id strings must match the literals in AssignCommandIds, FocusCommandButton and
        // DetermineDefaultButton, since each of them maps ids to buttons on its own.
        attackButton.onClick.AddListener(() => OnCommandPressed("attack"));
        defendButton.onClick.AddListener(() => OnCommandPressed("defend"));
        stallButton.onClick.AddListener(() => OnCommandPressed("stall"));
        rowButton.onClick.AddListener(() => OnCommandPressed("row"));
        passTurnButton.onClick.AddListener(() => OnCommandPressed("pass_turn"));
        itemButton.onClick.AddListener(() =>OnCommandPressed("item"));
        abilityButton.onClick.AddListener(() => OnCommandPressed("ability"));
        // Each button must carry a CommandButton component, or GetComponent returns null and the
        // assignment throws.
        AssignCommandIds();
    }

    private void AssignCommandIds()
    {
        attackButton.GetComponent<CommandButton>().commandId = "attack";
        defendButton.GetComponent<CommandButton>().commandId = "defend";
        stallButton.GetComponent<CommandButton>().commandId = "stall";
        rowButton.GetComponent<CommandButton>().commandId = "row";
        passTurnButton.GetComponent<CommandButton>().commandId = "pass_turn";
        abilityButton.GetComponent<CommandButton>().commandId = "ability";
        itemButton.GetComponent<CommandButton>().commandId = "item";
    }

    private void Update()
    {
        // While the pause menu blocks battle input, right-click does nothing here.
        if (BattlePauseMenu.BlocksBattleInput)
            return;
        if (Input.GetMouseButtonDown(1))
        {
            StartCoroutine(ReturnToStatelessDelayed());
            return;
        }

        if (KeyBindingManager.Instance != null)
        {
            KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        }
    }

    private IEnumerator ReturnToStatelessDelayed()
    {
        // Waits until the right button is released and then one more frame, so the menu closes
        // after the whole click is over rather than on the press.
        yield return new WaitUntil(() => !Input.GetMouseButton(1));
        yield return null;
        ReturnToStateless();
    }

    public void OnCommandPressed(string commandId)
    {
        // Fingers are cleared for every command, before branching.
        ClearFingers();

        switch (commandId)
        {
            // Item and ability keep the command list open and fill it with items or abilities.
            // Every other id hides the list and passes the id, such as "defend", straight to
            // BeginActionSelection.
            case "item":
                battleController.ExitTargetSelection();
                OpenItemMenu();
                break;

            case "ability":
                battleController.ExitTargetSelection();
                OpenAbilityMenu();
                break;

            default:
                BattleView.Instance.HideCommandListMenu();
                battleController.ExitTargetSelection();
                battleController.BeginActionSelection(commandId);
                break;
        }
    }

    public void ReturnToStateless()
    {
        BattleView.Instance.HideCommandListMenu();
        battleController.ExitTargetSelection();
        // While the unit status display is locked its fingers stay on screen; otherwise all
        // fingers are cleared.
        if (UnitStatusDisplay.Instance == null || !UnitStatusDisplay.Instance.IsLocked)
        {
            ClearFingers();
        }
    }

    private void OpenItemMenu()
    {
        // The as-cast yields null when the current unit is not a BattlePlayer, and
        // GetRememberedCommandId then returns null.
        BattlePlayer player = BattleController.Instance.currentUnit as BattlePlayer;
        // requireItem true limits the remembered id to consumables still in the battle inventory,
        // so the list opens on an item only if it can be used again.
        string previousItemId = GetRememberedCommandId(player, requireItem: true);
        BattleView.Instance.ShowCommandListMenu(player, true, previousItemId);
    }

    private void OpenAbilityMenu()
    {
        BattlePlayer player = BattleController.Instance.currentUnit as BattlePlayer;
        string previousAbilityId = GetRememberedCommandId(player, requireItem: false);
        BattleView.Instance.ShowCommandListMenu(player, false, previousAbilityId);
    }

    /// <summary>
    /// Registers each button's CommandButton as a hover target, and does nothing if the view or its
    /// navigator is absent. DisableNavigation removes the same seven.
    /// </summary>
    public void EnableNavigation()
    {
        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;
        if (nav == null) return;
        nav.AddHoverTarget(attackButton.GetComponent<CommandButton>());
        nav.AddHoverTarget(defendButton.GetComponent<CommandButton>());
        nav.AddHoverTarget(stallButton.GetComponent<CommandButton>());
        nav.AddHoverTarget(rowButton.GetComponent<CommandButton>());
        nav.AddHoverTarget(passTurnButton.GetComponent<CommandButton>());
        nav.AddHoverTarget(abilityButton.GetComponent<CommandButton>());
        nav.AddHoverTarget(itemButton.GetComponent<CommandButton>());
    }

    public void DisableNavigation()
    {
        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;
        if (nav == null) return;
        nav.RemoveHoverTarget(attackButton.GetComponent<CommandButton>());
        nav.RemoveHoverTarget(defendButton.GetComponent<CommandButton>());
        nav.RemoveHoverTarget(stallButton.GetComponent<CommandButton>());
        nav.RemoveHoverTarget(rowButton.GetComponent<CommandButton>());
        nav.RemoveHoverTarget(passTurnButton.GetComponent<CommandButton>());
        nav.RemoveHoverTarget(abilityButton.GetComponent<CommandButton>());
        nav.RemoveHoverTarget(itemButton.GetComponent<CommandButton>());
    }

    private void ClearFingers()
    {
        fingerManager.ClearAllFingers();
        currentFinger = null;
    }

    public void Show(BattlePlayer player, bool forceFocus = false)
    {
        SmoothScaler scaler = GetComponent<SmoothScaler>();
        // Read before the panel is made interactable, so the focus rule below can tell a fresh
        // show from a repeat call while already open.
        bool wasInteractable = false;
        CanvasGroup cg = GetComponent<CanvasGroup>();
        if (cg != null) wasInteractable = cg.interactable;

        scaler.Show();
        if (cg != null) cg.interactable = true;
        EnableNavigation();

        // Without a player the default stays on attack and mouse-mode focus stays off.
        Button defaultBtn = attackButton;
        bool allowMouseFocus = false;
        if (player != null)
        {
            defaultBtn = DetermineDefaultButton(player);
            // With cursor memory the remembered button gets focus only in keyboard mode. Without
            // memory, focus is forced even in mouse mode, and DetermineDefaultButton has then
            // returned attack.
            allowMouseFocus = !HasCursorMemory(player);
            ActionInstance stallInst = player.GetOrCreateActionInstance("stall");
            // Stall stays clickable unless it is once-per-battle and already used; a null instance
            // counts as clickable.
            stallButton.interactable = stallInst == null || !stallInst.OncePerBattle || !stallInst.usedThisBattle;
        }
        else
        {
            stallButton.interactable = true;
        }

        // Focus moves only when forced or when the panel was not interactable yet, so calling Show
        // on an open menu leaves the cursor where the player put it.
        bool allowKeyboardFocus = forceFocus || !wasInteractable;
        if (hoverRoutine != null) StopCoroutine(hoverRoutine);
        if (allowKeyboardFocus) FocusButton(defaultBtn, allowMouseFocus);
    }

    public void Hide()
    {
        GetComponent<SmoothScaler>().Hide();
        GetComponent<CanvasGroup>().interactable = false;

        if (hoverRoutine != null)
        {
            StopCoroutine(hoverRoutine);
            hoverRoutine = null;
        }

        // Unregisters the buttons so the navigator stops hovering them while hidden.
        DisableNavigation();

        // Drop any leftover hover visual from our buttons. Either the unit's status menu
        // is locked and it'll drive focus from the next pixel, in which case its hover is
        // already on screen and we shouldn't fight it, or nothing else owns hover and we
        // should clean up so stale arrows don't persist after the menu disappears.
        if (UnitStatusDisplay.Instance == null || !UnitStatusDisplay.Instance.IsLocked)
        {
            BattleView.Instance?.CursorNavigator?.ClearHover();
        }
    }

    private void FocusButton(Button button, bool allowMouseModeFocus = false)
    {
        // Unknown ids from FocusCommandButton arrive here as null and are ignored.
        if (button == null) return;

        // In mouse mode without the override no hover is drawn. The pending coroutine is stopped,
        // and the button is deselected if it held the EventSystem selection, so no keyboard
        // selection lingers.
        if (!ShouldAllowKeyboardFocus() && !allowMouseModeFocus)
        {
            if (hoverRoutine != null)
            {
                StopCoroutine(hoverRoutine);
                hoverRoutine = null;
            }
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == button.gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            return;
        }

        EventSystem.current?.SetSelectedGameObject(button.gameObject);
        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;
        IHoverTarget target = button.GetComponent<IHoverTarget>();
        if (nav != null && target != null)
        {
            // Input state is synced before the hover is forced, so the arrow shows on the same
            // frame.
            nav.SyncInputState();
            nav.ForceHover(target, allowMouseModeFocus);
        }

        if (hoverRoutine != null) StopCoroutine(hoverRoutine);
        // Defer the second ForceHover until the panel finishes scaling. Wait for Unity to confirm
        // the transition is done instead of guessing with WaitForSeconds so fast show/hide cycles
        // cannot slip past while the menu is hidden.
        if (gameObject.activeInHierarchy)
        {
            // StartCoroutine cannot run on an inactive GameObject, hence the activeInHierarchy
            // check.
            hoverRoutine = StartCoroutine(ForceHoverWhenReady(button.gameObject));
        }
    }

    public void FocusAbilityButton()
    {
        FocusButton(abilityButton);
    }

    public void FocusItemButton()
    {
        FocusButton(itemButton);
    }

    public void FocusAttackButton()
    {
        FocusButton(attackButton);
    }

    /// <summary>
    /// Maps a command id to its button; any id outside the seven gives null, and nothing is
    /// focused.
    /// </summary>
    public void FocusCommandButton(string commandId)
    {
        Button button;
        switch (commandId)
        {
            case "attack":
                button = attackButton;
                break;
            case "defend":
                button = defendButton;
                break;
            case "stall":
                button = stallButton;
                break;
            case "row":
                button = rowButton;
                break;
            case "pass_turn":
                button = passTurnButton;
                break;
            case "ability":
                button = abilityButton;
                break;
            case "item":
                button = itemButton;
                break;
            default:
                button = null;
                break;
        }
        FocusButton(button);
    }

    private bool HasCursorMemory(BattlePlayer player)
    {
        // True only when rememberCursor is on and the party member has a non-empty last action id;
        // missing settings count as off.
        GameplayOptions gameplayOptions = MasterSettings.Instance?.gameplayOptions;
        if (player == null || gameplayOptions == null || !gameplayOptions.rememberCursor)
        {
            return false;
        }

        return !string.IsNullOrEmpty(player.partyMember?.LastActionId);
    }

    private string GetRememberedCommandId(BattlePlayer player, bool requireItem)
    {
        GameplayOptions gameplayOptions = MasterSettings.Instance?.gameplayOptions;
        if (player == null || gameplayOptions == null || !gameplayOptions.rememberCursor)
        {
            return null;
        }

        string lastActionId = player.partyMember.LastActionId;
        if (string.IsNullOrEmpty(lastActionId))
        {
            return null;
        }

        // Item mode: the id must name a consumable and a battle inventory slot must still hold it.
        // A remembered item whose last copy was used therefore yields null.
        if (requireItem)
        {
            if (GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(lastActionId) == null)
            {
                return null;
            }

            // Comparing with true turns a missing ExpeditionState into false.
            bool lastUsedItem = ExpeditionState.Instance?.Inventory.GetBattleItems().Exists(slot => slot.itemId == lastActionId) == true;
            return lastUsedItem ? lastActionId : null;
        }

        // Ability mode: the id must be a known action that the player can use now and that is not
        // hidden from the action screen.
        ActionHeader header = GameDatabase.Instance.GetAction(lastActionId);
        if (header == null)
        {
            return null;
        }

        ActionInstance inst = player.GetOrCreateActionInstance(lastActionId);
        return inst != null && IsActionUsable(player, inst) && !header.Json.hideFromActionScreen ? lastActionId : null;
    }

    private Button DetermineDefaultButton(BattlePlayer player)
    {
        // Falls back to attack at each failed check: no player, the option off, empty memory, or a
        // remembered action that is no longer usable.
        if (player == null) return attackButton;

        GameplayOptions gameplayOptions = MasterSettings.Instance?.gameplayOptions;
        if (gameplayOptions == null || !gameplayOptions.rememberCursor)
        {
            return attackButton;
        }

        string lastActionId = player.partyMember.LastActionId;
        if (string.IsNullOrEmpty(lastActionId))
        {
            return attackButton;
        }

        // Built-in commands map straight to their buttons. Stall is checked for usability too, so
        // a spent once-per-battle stall falls back to attack.
        switch (lastActionId)
        {
            case "attack":
                return attackButton;
            case "defend":
                return defendButton;
            case "row":
                return rowButton;
            case "pass_turn":
                return passTurnButton;
            case "stall":
            {
                ActionInstance stallInst = player.GetOrCreateActionInstance("stall");
                return IsActionUsable(player, stallInst) ? stallButton : attackButton;
            }
            default:
                break;
        }

        // The consumable lookup comes before the action lookup, so an id found as a consumable
        // never reaches the ability branch. The item button is chosen only while the item is still
        // in the battle inventory.
        if (GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(lastActionId) != null)
        {
            bool playerHasLastUsedItem = ExpeditionState.Instance?.Inventory.GetBattleItems().Exists(slot => slot.itemId == lastActionId) == true;
            return playerHasLastUsedItem ? itemButton : attackButton;
        }

        ActionHeader header = GameDatabase.Instance.GetAction(lastActionId);
        if (header != null)
        {
            ActionInstance inst = player.GetOrCreateActionInstance(lastActionId);
            if (inst != null && IsActionUsable(player, inst))
            {
                // A usable but hidden action defaults to attack rather than to the ability button.
                return header.Json.hideFromActionScreen ? attackButton : abilityButton;
            }
        }

        return attackButton;
    }

    private bool IsActionUsable(BattlePlayer player, ActionInstance inst)
    {
        if (player == null || inst == null) return false;

        // Combines the Lua can-cast rule, the passive cost check, cooldown and once-per-battle
        // use. Because of the &&, CanPayCost is not called when the Lua rule already fails.
        bool canCast = LuaCombatRules.EvaluateCanCast(player, inst);
        float amount = inst.ModifiedCost();
        ResourceType type = inst.CostType();
        canCast = canCast && LuaPassiveHooks.CanPayCost(player, inst, type, amount);

        // Any positive cooldown blocks the action: currentCooldown 1 gives false even when the Lua
        // and cost checks passed.
        if (inst.currentCooldown > 0) canCast = false;
        if (inst.OncePerBattle && inst.usedThisBattle) canCast = false;

        return canCast;
    }

    private IEnumerator ForceHoverWhenReady(GameObject obj)
    {
        // Skips one frame, then stops if the button was destroyed or keyboard mode is off. A
        // mouse-mode focus therefore keeps only the immediate hover from FocusButton.
        yield return null;
        if (obj == null) yield break;
        if (!ShouldAllowKeyboardFocus())
        {
            hoverRoutine = null;
            yield break;
        }

        SmoothScaler scaler = GetComponent<SmoothScaler>();
        // Polls each frame until the scaler finishes, then reselects and hovers the button again
        // once the show animation has ended.
        while (scaler != null && scaler.IsAnimating)
        {
            if (obj == null) yield break;
            yield return null;
        }

        if (obj == null) yield break;
        IHoverTarget target = obj.GetComponent<IHoverTarget>();
        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;
        if (target != null && nav != null)
        {
            EventSystem.current?.SetSelectedGameObject(obj);
            nav.ForceHover(target, allowMouseModeFocus: false);
        }
        hoverRoutine = null;
    }

    /// <summary>
    /// Either the global cursor mode or the navigator's own keyboard flag enables keyboard focus.
    /// </summary>
    private static bool ShouldAllowKeyboardFocus()
    {
        return CursorModeService.IsKeyboardMode || BattleCursorNavigator.UsingKeyboard;
    }
}
