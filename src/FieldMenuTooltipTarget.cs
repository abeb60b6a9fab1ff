/*
 * Drives hover feedback for a UI element from two sources: EventSystem pointer enter/exit and the
 * IHoverTarget callbacks OnHovered/OnUnhovered. Both paths recolor an optional background and show
 * or clear the FieldMenuPointerManager pointer. Both also forward to the menu that owns the
 * element: entering shows tooltipDescription, and leaving asks that menu for its metadata view.
 * Pointer events are dropped when HoverSelectable manages this target or keyboard mode is active,
 * and in those cases only the callbacks act here.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Lightweight hover trigger for fieldmenu (and other in-combat UI) buttons.
/// Attach to any GameObject that has a RectTransform and should display a tooltip
/// when the mouse hovers over it.
///
/// Handles EventSystem pointer events as well as the <see cref="IHoverTarget"/>
/// callbacks <see cref="OnHovered"/> / <see cref="OnUnhovered"/>.
/// </summary>
public class FieldMenuTooltipTarget :
    MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IHoverTarget
{
    [TextArea]
    public string tooltipDescription;

    [Header("Optional Hover Highlight")]
    [SerializeField] private Image hoverBackground;
    /// <summary>
    /// The default normal color is fully transparent white, so the background stays invisible until
    /// it is hovered.
    /// </summary>
    [SerializeField] private Color hoverBackgroundNormalColor = new Color(1f, 1f, 1f, 0f);
    [SerializeField] private Color hoverBackgroundHoverColor = Color.white;

    /// <summary>
    /// Recomputes the cast on every access, and is null if this object has no RectTransform.
    /// </summary>
    private RectTransform CachedRectTransform => transform as RectTransform;

    public void ConfigureHoverBackground(Image background, Color normalColor, Color hoverColor)
    {
        hoverBackground = background;
        hoverBackgroundNormalColor = normalColor;
        hoverBackgroundHoverColor = hoverColor;

        // Applies the normal color at once, so a newly assigned background starts out in its
        // unhovered look.
        if (hoverBackground != null)
            hoverBackground.color = hoverBackgroundNormalColor;
    }



    // -------------------------------------------------------------
    // EventSystem handlers
    // -------------------------------------------------------------
    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        // For managed targets, hover arrives only through OnHovered/OnUnhovered and not through
        // these pointer events.
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        ApplyHoverVisual(true);
        FieldMenuPointerManager.Instance?.ShowPointer(CachedRectTransform);
        ShowTooltip(usePointerMode: true);
    }

    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        ApplyHoverVisual(false);
        FieldMenuPointerManager.Instance?.ClearPointer(CachedRectTransform);
        // Leaving does not clear the tooltip; it switches the owning menu back to its metadata
        // display.
        ShowMetaData(usePointerMode: true);
    }

    // -------------------------------------------------------------
    // Polling-manager entry points
    // -------------------------------------------------------------
    public void OnHovered()
    {
        ApplyHoverVisual(true);
        FieldMenuPointerManager.Instance?.ShowPointer(CachedRectTransform);
        // Only the polling path scrolls an enclosing ScrollRect so the hovered element is snapped
        // into view.
        ScrollRectSnapToSelection.GetOrAdd(GetComponentInParent<ScrollRect>())?.SnapTo(CachedRectTransform);
        ShowTooltip(usePointerMode: false);
    }

    public void OnUnhovered()
    {
        ApplyHoverVisual(false);
        FieldMenuPointerManager.Instance?.ClearPointer(CachedRectTransform);
        ShowMetaData(usePointerMode: false);
    }

    private void ApplyHoverVisual(bool hovered)
    {
        if (hoverBackground != null)
            hoverBackground.color = hovered ? hoverBackgroundHoverColor : hoverBackgroundNormalColor;
    }

    private void ShowTooltip(bool usePointerMode)
    {
        // Only hovers that come from the pointer tell both navigators that the mouse is in use;
        // polling hovers skip this.
        if (usePointerMode)
        {
            FieldCursorNavigator.NotifyPointerUsed();
            BattleCursorNavigator.NotifyPointerUsed();
        }

        var menu = FieldMenu.For(this);
        // A blocked FieldMenu ends the lookup here, and the menus below are not tried as
        // fallbacks.
        if (menu != null && menu.IsHoverBlocked) return;

        // The owner is looked up in this order: the FieldMenu for this element, the RecruitMenu
        // singleton, a RecruitSlayMenu ancestor, then the BattleInspectMenu singleton, and the
        // first non-null one wins. For example, with no FieldMenu and an active RecruitMenu, a
        // RecruitSlayMenu parent is never consulted.
        if (menu != null)
        {
            menu.ShowTooltip(tooltipDescription);
            return;
        }

        var recruit = RecruitMenu.Instance;
        if (recruit != null)
        {
            recruit.ShowTooltip(tooltipDescription);
            return;
        }

        // Walk up to a RecruitSlayMenu controller in the parent hierarchy.
        var recruitSlay = GetComponentInParent<RecruitSlayMenu>(true);
        // Passing true to GetComponentInParent also finds the controller on inactive ancestors.
        if (recruitSlay != null)
        {
            recruitSlay.ShowTooltip(tooltipDescription);
            return;
        }

        // Fall back to the battle inspect menu.
        var inspect = BattleInspectMenu.Instance;
        inspect?.ShowTooltip(tooltipDescription);
    }

	    /// <summary>
	    /// Uses the same owner lookup and blocking rule as ShowTooltip, but restores the menu's
	    /// metadata view instead of showing text.
	    /// </summary>
	    private void ShowMetaData(bool usePointerMode)
	    {
	        if (usePointerMode)
	        {
	            FieldCursorNavigator.NotifyPointerUsed();
	            BattleCursorNavigator.NotifyPointerUsed();
	        }

	        var menu = FieldMenu.For(this);
	        if (menu != null && menu.IsHoverBlocked) return;

	        if (menu != null)
	        {
	            menu.ShowMetaData();
	            return;
	        }

	        var recruit = RecruitMenu.Instance;
	        if (recruit != null)
	        {
	            recruit.ShowMetaData();
	            return;
	        }

	        var recruitSlay = GetComponentInParent<RecruitSlayMenu>(true);
	        if (recruitSlay != null)
	        {
	            recruitSlay.ShowMetaData();
	            return;
	        }

	        var inspect = BattleInspectMenu.Instance;
	        inspect?.ShowMetaData();
	    }

}
