using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Represents an individual equipment slot entry in the equipment panel.
/// Handles hover events for tooltips and submenu jumping, and click events to select or unequip.
/// </summary>
[RequireComponent(typeof(HoverSelectable))]
public class EquippedEquipmentEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private Image iconImage;

    public EquipmentJson equipmentData;

    private EquipmentPanel.EquipSlot slotType;

    /// <summary>
    /// Initializes the slot entry with the provided equipment and slot type.
    /// Also applies the tooltip.
    /// </summary>
    public void Initialize(EquipmentPanel.EquipSlot slotType, EquipmentJson equipment)
    {
        this.slotType = slotType;
        equipmentData = equipment;

        // A FieldMenuTooltipTarget on the same object is required; it is used without a null
        // check.
        FieldMenuTooltipTarget tooltip = GetComponent<FieldMenuTooltipTarget>();
        if (equipment == null)
        {
            tooltip.tooltipDescription = "";
            nameText.text = "Empty";
            // An empty slot still resets the icon by passing a null id, so a previous item's icon
            // does not remain.
            ItemIconLibrary.Apply(iconImage, null);
        }
        else
        {
            nameText.text = equipment.displayName;
            tooltip.tooltipDescription = equipmentData.description;
            ItemIconLibrary.Apply(iconImage, equipment.iconId);
        }
    }

    /// <summary>
    /// Handles pointer hover: shows tooltip and jumps to corresponding submenu slot.
    /// </summary>
    public void OnHovered()
    {
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
        // Hover previews the submenu for this slot even when the slot is empty; modifiers are
        // shown only for equipped items.
        EquipmentPanel.Instance?.PreviewSubmenuForHoveredSlot(slotType);

        if (equipmentData != null)
        {
            EquipmentPanel.Instance?.ShowModifiers(equipmentData);
        }
    }
    
    public void OnUnhovered()
    {
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        EquipmentPanel.Instance?.HideModifiers();
    }

    /// <summary>
    /// Handles pointer click: selects submenu slot.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
            return;
        // Locking the modifiers happens before the inspect check, so read-only inspect can still
        // pin an item's stats without opening slot selection.
        EquipmentPanel.Instance?.LockModifiersTo(equipmentData);
        if (FieldMenu.For(this) != null && FieldMenu.For(this).IsReadOnlyInspect)
            return;
        EquipmentPanel.Instance?.SelectSubmenuSlot(slotType, true);
    }
}
