/*
 * A list row tied to one battle unit that forwards pointer input to BattleUnitHover. Hover and
 * unhover go to the linked unit, a left click confirms it as a target, and a right click toggles
 * its status display. The row's own background is recoloured only through OnHovered and
 * OnUnhovered, not by the pointer handlers directly.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LowerEntryUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    [Header("Styling")]
    [SerializeField] private Image background;
    [SerializeField] private Color normalColor = new Color(0, 0, 0, 0.5f);
    [SerializeField] private Color highlightColor = new Color(1, 1, 1, 0.2f);

    private BattleUnit linkedUnit;

    private void Awake()
    {
        if (background != null) background.color = normalColor;
        // Navigation mode None stops keyboard and gamepad UI navigation from moving the selection
        // onto this row.
        var selectable = GetComponent<UnityEngine.UI.Selectable>();
        if (selectable != null)
        {
            var nav = selectable.navigation;
            nav.mode = UnityEngine.UI.Navigation.Mode.None;
            selectable.navigation = nav;
        }
    }

    public void Link(BattleUnit unit) => linkedUnit = unit;

    public void SetHighlight(bool on)
    {
        if (background != null) background.color = on ? highlightColor : normalColor;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // While keyboard mode is active, pointer movement over the row is ignored so it can't take
        // the hover.
        if (CursorModeService.IsKeyboardModeActive) return;

        // Units below 1 HP are treated as down and get no hover.
        if (linkedUnit != null && linkedUnit.CurrHP >= 1.0f)
        {
            BattleUnitHover.Hover(linkedUnit);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (CursorModeService.IsKeyboardModeActive) return;
        BattleUnitHover.Unhover(linkedUnit);
    }

    public void OnHovered() => SetHighlight(true);
    public void OnUnhovered() => SetHighlight(false);

    public void OnPointerClick(PointerEventData eventData)
    {
        // Right click is handled before the used check below, so it toggles the status display
        // even when another handler consumed the event.
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            BattleUnitHover.ToggleStatusDisplay(linkedUnit, false);
            return;
        }

        if (eventData.button != PointerEventData.InputButton.Left) return;
        if (eventData.used) return;

        // Only a living unit that BattleTargeting accepts can be confirmed. Any other left click
        // is left unconsumed.
        if (linkedUnit == null || linkedUnit.CurrHP < 1.0f || !BattleTargeting.IsSelectable(linkedUnit))
        {
            return;
        }

        eventData.Use();
        BattleUnitHover.ConfirmTarget(linkedUnit);
        eventData.Use();
    }

    public BattleUnit LinkedUnit => linkedUnit;
}
