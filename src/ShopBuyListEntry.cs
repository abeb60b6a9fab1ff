/*
 * Shows one buy-list row with an item's name, price and icon, reacts to hover, and forwards left
 * clicks to the shop. Hovering turns the name yellow, puts the field-menu pointer on the row,
 * shows the item description in the shop tooltip and its modifier text in a ModifierTooltipBox
 * found among its ancestors, and tints the background. Unhovering undoes each of these steps. The
 * isHovered flag makes repeated hover or unhover calls do nothing. A click passes the stored id,
 * price and list index to ShopMenu.TryBuyItem.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(HoverSelectable))]
public class ShopBuyListEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    [SerializeField]
    private TMP_Text nameText;

    [SerializeField]
    private TMP_Text priceText;

    [SerializeField]
    private Image iconImage;

    [SerializeField]
    private Image background;

    [SerializeField]
    private Color normalColor = new Color(1f, 1f, 1f, 0f);

    [SerializeField]
    private Color hoverColor = new Color(1f, 1f, 1f, 0.35f);

    private Color? defaultColor;
    private ItemJson itemData;
    private string itemId;
    private int price;
    private int itemIndex;
    private AdvancedTextDisplayer modifierTooltipDisplayer;
    private GameObject modifierTooltipPanel;
    private bool isHovered;

    private void Awake()
    {
        if (nameText == null)
        {
            // References left unassigned fall back to direct children named "Name", "Price",
            // "Icon" and "Background". Any that are still missing stay null, and their updates are
            // skipped.
            nameText = transform.Find("Name")?.GetComponent<TMP_Text>();
        }

        if (priceText == null)
        {
            priceText = transform.Find("Price")?.GetComponent<TMP_Text>();
        }

        if (iconImage == null)
        {
            iconImage = transform.Find("Icon")?.GetComponent<Image>();
        }

        if (background == null)
        {
            background = transform.Find("Background")?.GetComponent<Image>();
        }

        // The tooltip box is searched for only here, once per row.
        CacheModifierTooltipReferences();
        UpdateBackgroundColor();
    }

    public void SetItem(string itemId, ItemJson item, int price, int index)
    {
        this.itemId = itemId;
        this.itemData = item;
        this.price = price;
        this.itemIndex = index;

        if (nameText != null)
        {
            // When the database has no item, the name falls back to the item id, then to an empty
            // string.
            nameText.text = item?.displayName ?? itemId ?? string.Empty;
        }

        if (priceText != null)
        {
            // An unresolved item leaves the price text blank, but the price is still stored and
            // sent on click.
            priceText.text = item != null ? price.ToString() : string.Empty;
        }

        ItemIconLibrary.Apply(iconImage, item?.iconId);
    }

    public void OnHovered()
    {
        if (isHovered)
        {
            return;
        }

        // Without a name text, hover does nothing at all: no pointer, no tooltip and no tint, and
        // isHovered stays false.
        if (nameText == null)
        {
            return;
        }

        // The name's colour is captured on the first hover only and restored on every unhover.
        if (!defaultColor.HasValue)
        {
            defaultColor = nameText.color;
        }

        nameText.color = Color.yellow;

        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);

        // Blank descriptions show no shop tooltip, but unhover clears the tooltip regardless.
        if (!string.IsNullOrWhiteSpace(itemData?.description))
        {
            ShopMenu.Instance?.ShowTooltip(itemData.description);
        }

        ShowModifiers(itemData);

        isHovered = true;
        UpdateBackgroundColor();
    }

    public void OnUnhovered()
    {
        if (!isHovered)
        {
            return;
        }

        if (nameText != null && defaultColor.HasValue)
        {
            nameText.color = defaultColor.Value;
        }

        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);

        ShopMenu.Instance?.ClearTooltip();

        HideModifiers();

        isHovered = false;
        UpdateBackgroundColor();
    }

    private void ShowModifiers(ItemJson item)
    {
        if (modifierTooltipDisplayer == null)
        {
            return;
        }

        // Empty modifier text blanks the box instead of showing it. HideModifiers only empties the
        // text and leaves the panel active.
        string modifierText = ShopItemTooltipHelper.BuildModifierText(item);
        if (string.IsNullOrWhiteSpace(modifierText))
        {
            HideModifiers();
            return;
        }

        if (modifierTooltipPanel != null && !modifierTooltipPanel.activeSelf)
        {
            modifierTooltipPanel.SetActive(true);
        }

        modifierTooltipDisplayer.DisplayText(modifierText);
    }

    private void HideModifiers()
    {
        modifierTooltipDisplayer?.DisplayText(string.Empty);
    }

    private void CacheModifierTooltipReferences()
    {
        if (modifierTooltipDisplayer != null)
        {
            return;
        }

        // Walks from this row up through each ancestor and searches that ancestor's whole subtree,
        // inactive objects included, for "ModifierTooltipBox". The nearest ancestor containing one
        // wins, and the first match in its subtree is used.
        for (Transform current = transform; current != null; current = current.parent)
        {
            Transform tooltipTransform = current
                .GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(child => child.name == "ModifierTooltipBox");

            if (tooltipTransform == null)
            {
                continue;
            }

            modifierTooltipPanel = tooltipTransform.gameObject;
            modifierTooltipDisplayer = tooltipTransform.GetComponentInChildren<AdvancedTextDisplayer>(true);
            return;
        }
    }

    private void UpdateBackgroundColor()
    {
        if (background == null)
        {
            return;
        }

        // With the default colours the background is fully transparent normally and 0.35 alpha
        // while hovered.
        background.color = isHovered ? hoverColor : normalColor;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Null event data is treated as a click. Any button other than the left is ignored.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        ShopMenu.Instance?.TryBuyItem(itemId, price, itemIndex);
    }
}
