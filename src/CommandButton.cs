/*
 * A battle command-menu button. On hover it claims a shared hover scope, moves the battle finger
 * to itself and fills the info box. "ability" and "item" get fixed text, and any other id gets a
 * description built from its database action, followed by a forecast preview. OnUnhovered undoes
 * this only if this button still owns the scope. Pointer events drive the same two methods unless
 * HoverSelectable manages the button; pointer enter is also ignored while keyboard mode is active.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class CommandButton : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// All command buttons share this scope, so Release fails for a button after another one has
    /// claimed it, and that stale unhover then changes nothing.
    /// </summary>
    private const string HoverScope = "battle.command_list";
    [Tooltip("Optional override for where the finger should point.")]
    [SerializeField] private RectTransform fingerAnchor;

    [Tooltip("Which action this button represents (e.g. attack, defend, row, etc.)")]
    public string commandId;

    private RectTransform rectTransform;
    private BattleFinger currentFinger;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();

        if (fingerAnchor == null)
            fingerAnchor = rectTransform; // Default to self
    }

    public void OnHovered()
    {
        HoverStateOwnerGuard.Claim(HoverScope, this);
        // Existing fingers are cleared first, so only this button shows one.
        BattleFingersManager.Instance.ClearAllFingers();

        currentFinger = BattleFingersManager.Instance.ShowFinger(
            transform,
            fingerAnchor,
            true
        );

        if (commandId == "ability") 
        {
            InfoBoxController.Instance.SetHoverMessage("Use an ability.");
        }
        else if (commandId == "item") 
        {
            InfoBoxController.Instance.SetHoverMessage("Use an item.");
        } else if (!string.IsNullOrEmpty(commandId))
        {
            ActionHeader action = GameDatabase.Instance.GetAction(commandId);
            BattleController battle = BattleController.Instance;
            // If any of these lookups fails, no message or forecast is set, but the fingers have
            // already been moved.
            if (action != null && action.Json != null && battle != null && battle.currentUnit != null)
            {
                ActionInstance actionInstance = ActionInstance.FromAbility(action, battle.currentUnit);
                if (actionInstance != null)
                {
                    InfoBoxController.Instance.SetHoverMessage(LuaJsonOverrides.GetDescription<ActionJson>(action, new ActionLua(actionInstance)));
                    if (commandId == "stall")
                    {
                        // Stall returns early with its own forecast and skips
                        // PreviewForecastWithCommandId.
                        battle.PreviewStallForecast();
                        return;
                    }

                    battle.PreviewForecastWithCommandId(commandId);
                }
            }
        }

    }

    public void OnUnhovered()
    {
        if (!HoverStateOwnerGuard.Release(HoverScope, this))
        {
            return;
        }

        // While the status display is locked, its fingers are left in place, but the message and
        // forecast are still reset.
        if (UnitStatusDisplay.Instance == null || !UnitStatusDisplay.Instance.IsLocked)
        {
            BattleFingersManager.Instance.ClearAllFingers();
        }
        InfoBoxController.Instance.ClearHoverMessage();

        if (!BattleController.Instance.IsTargetSelecting)
        {
            BattleController.Instance.RestoreNormalForecast();
        }
    }

    // Unity UI event hooks
    public void OnPointerEnter(PointerEventData eventData)
    {
        // When HoverSelectable manages this button, it calls OnHovered and OnUnhovered itself, so
        // these pointer hooks stand aside to avoid a second call.
        if (HoverSelectable.Manages(this)) return;

        if (CursorModeService.IsKeyboardModeActive)
        {
            // Keyboard/gamepad navigation is active; don't trigger hover display changes here
            return;
        }

        OnHovered();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Unlike enter, exit is not blocked by keyboard mode.
        if (HoverSelectable.Manages(this)) return;
        OnUnhovered();
    }

}
