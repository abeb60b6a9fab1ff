using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Forwards pointer and controller hover to an IHoverTarget on the same object; every callback
/// defers first to HoverSelectable when it manages this handler.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class HoverHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    private IHoverTarget target;

    private void Awake()
    {
        target = GetComponent<IHoverTarget>();
        if (target == null) Debug.LogWarning(name + " has UIHoverHandler but no IHoverTarget attached.");
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        // Keyboard mode ignores the pointer so a resting mouse cannot steal hover from keyboard
        // navigation.
        if (CursorModeService.IsKeyboardModeActive) return;
        // No new hover starts while an action plays out or the status display is locked.
        if ((BattleController.Instance != null && BattleController.Instance.isActionInProgress) ||
            (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked))
            return;

        target?.OnHovered();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        // Exit still passes during an action so a hover begun earlier is released; only the lock
        // holds it.
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked) return;
        target?.OnUnhovered();
    }

    // Controller navigation drives the same hover contract as the pointer.
    public void OnSelect(BaseEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        target?.OnHovered();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        target?.OnUnhovered();
    }

    // Destroyed or disabled while hovered (e.g. a battle screen closing) must
    // release its claim or the hover scope would belong to a dead object forever.
    private void OnDisable()
    {
        if (HoverSelectable.Manages(this)) return;
        target?.OnUnhovered();
    }
}
