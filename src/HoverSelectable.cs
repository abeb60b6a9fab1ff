using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Makes a hover target an EventSystem selectable, so keyboard, pad and pointer hover all travel
/// one road: being selected hovers the IHoverTarget on the same object and losing the selection
/// unhovers it. Pointer handlers on objects it manages stand aside (see <see cref="Manages"/>), so
/// a hover is never delivered twice.
/// </summary>
public class HoverSelectable : Selectable, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>True when an active HoverSelectable on the same object drives the hover of
    /// <paramref name="behaviour"/>.</summary>
    public static bool Manages(MonoBehaviour behaviour)
    {
        if (behaviour == null) return false;
        var selectable = behaviour.GetComponent<HoverSelectable>();
        return selectable != null && selectable.isActiveAndEnabled;
    }

    public void OnSelect(BaseEventData eventData)
    {
        GetComponent<IHoverTarget>()?.OnHovered();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        GetComponent<IHoverTarget>()?.OnUnhovered();
    }

    /// <summary>The pointer selects the object, unless the keys own the cursor.</summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (CursorModeService.IsKeyboardModeActive || EventSystem.current == null) return;
        EventSystem.current.SetSelectedGameObject(gameObject);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (CursorModeService.IsKeyboardModeActive || EventSystem.current == null) return;
        if (EventSystem.current.currentSelectedGameObject == gameObject)
            EventSystem.current.SetSelectedGameObject(null);
    }
}
