/*
 * Shows one equipment item as a list row. Initialize fills the name, count, icon and tooltip text
 * from the equipment record and remembers the owning panel. Hovering shows the field pointer and
 * the tooltip, and asks that panel to show the item's modifiers. Unhovering clears the pointer,
 * hides the modifiers and restores the menu metadata. The isHovered flag turns repeated hover or
 * unhover calls into no-ops and picks the background tint.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(HoverSelectable))]
public class EquipmentListEntry : MonoBehaviour, IHoverTarget
{
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text countText;
    [SerializeField] private Image iconImage;
    [SerializeField] private FieldMenuTooltipTarget tooltipTarget;
    [SerializeField] private Image background;
    [SerializeField] private Color normalColor = new Color(1f, 1f, 1f, 0.2f);
    [SerializeField] private Color hoverColor = new Color(1f, 1f, 1f, 0.9f);

    private EquipmentJson equipmentData;
    private EquipmentPanelManager ownerPanel;
    private bool isHovered = false;

    public void Initialize(EquipmentJson equipment, int count, EquipmentPanelManager panel)
    {
        equipmentData = equipment;
        ownerPanel = panel;

        // With null equipment, the labels, icon, tooltip and background keep whatever they showed
        // before.
        if (equipmentData == null)
            return;

        nameText.text = equipmentData.displayName;
        // The count appears only for stacks: a count of 3 shows "x3", while 1 or 0 shows nothing.
        countText.text = count > 1 ? $"x{count}" : "";
        ItemIconLibrary.Apply(iconImage, equipmentData.iconId);

        // Falls back to a tooltip component on this object when none is assigned.
        if (tooltipTarget == null)
            tooltipTarget = GetComponent<FieldMenuTooltipTarget>();

        if (tooltipTarget != null)
        {
            tooltipTarget.tooltipDescription = equipmentData.description;
        }

        UpdateBackgroundColor();
    }

    public void OnHovered()
    {
        if (isHovered)
            return;

        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);

        if (tooltipTarget != null && !string.IsNullOrEmpty(tooltipTarget.tooltipDescription))
        {
            FieldMenu.For(this)?.ShowTooltip(tooltipTarget.tooltipDescription);
        }

        if (equipmentData != null)
        {
            ownerPanel?.ShowModifiers(equipmentData);
        }

        // Set before UpdateBackgroundColor so that it applies hoverColor rather than normalColor.
        isHovered = true;
        UpdateBackgroundColor();
    }

    public void OnUnhovered()
    {
        if (!isHovered)
            return;

        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        ownerPanel?.HideModifiers();
        FieldMenu.For(this)?.ShowMetaData();

        isHovered = false;
        UpdateBackgroundColor();
    }

    private void UpdateBackgroundColor()
    {
        if (background == null)
            return;

        background.color = isHovered ? hoverColor : normalColor;
    }
}
