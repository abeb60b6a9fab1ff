using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the item list: the item's name and how many are left. Hovering it describes the item.
/// </summary>
public class BattleItemListMenuEntry : MonoBehaviour, IHoverTarget
{
    private TextMeshProUGUI nameText;
    private TextMeshProUGUI countText;
    private ConsumableHeader header;

    public string ItemId { get; private set; }

    public void SetData(BattlePlayer player, InventorySlot slot)
    {
        ItemId = slot.itemId;
        header = GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(slot.itemId);
        if (nameText == null)
        {
            nameText = CodeUIBuilder.CreateText(transform, "Name", "", 28f, Color.white, TextAlignmentOptions.Left);
            CodeUIBuilder.Stretch(nameText.rectTransform);
            countText = CodeUIBuilder.CreateText(transform, "Count", "", 28f, Color.white, TextAlignmentOptions.Right);
            CodeUIBuilder.Stretch(countText.rectTransform);
        }
        // The list wires its click to a Button on the row.
        if (GetComponent<Button>() == null) gameObject.AddComponent<Button>();
        nameText.text = header?.Json.displayName ?? slot.itemId;
        countText.text = "x" + slot.count;
    }

    public void OnHovered()
    {
        if (header != null) InfoBoxController.Instance?.SetHoverMessage(header.Json.description);
    }

    public void OnUnhovered()
    {
        InfoBoxController.Instance?.ClearHoverMessage();
    }
}
