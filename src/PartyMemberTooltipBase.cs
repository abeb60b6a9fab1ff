using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A hover spot on a party card (level, job, backstory...) whose tooltip is worked out from the
/// card's member each time it is hovered, so it never shows stale numbers.
/// </summary>
public abstract class PartyMemberTooltipBase : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>The party card this spot sits on.</summary>
    protected FieldMenuPartyEntry entry => GetComponentInParent<FieldMenuPartyEntry>(true);

    protected abstract string GetTooltipText();

    public void OnHovered() => FieldMenu.For(this)?.ShowTooltip(GetTooltipText());

    public void OnUnhovered() => FieldMenu.For(this)?.ShowMetaData();

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!HoverSelectable.Manages(this)) OnHovered();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!HoverSelectable.Manages(this)) OnUnhovered();
    }
}
