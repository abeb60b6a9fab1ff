/*
 * Runs a map shop whose stock is keyed by floor and the party's last map node, or by floor and
 * pool id when there is no path. The stock and a parallel list of prices are rolled once per key
 * and stored on the run, so every later visit to that node reuses them. Awake builds the whole UI
 * in code, including a hidden row template for the buy list. ShowForPool sets the key, opens the
 * shop and fills the rows through Populate. TryBuyItem pays, grants the item, drops it from both
 * lists and repopulates. Hide releases cursor focus and raises Hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A map shop: its stock, drawn once per shop from a pool and kept for the rest of the floor, and
/// the run's gold. Clicking an item buys it when the gold covers its price; a bought item leaves the
/// stock for good. Cancel (or the menu key) leaves the shop.
/// </summary>
public class ShopMenu : MonoBehaviour
{
    private const int SortingOrder = 560;
    private static readonly Color PanelColor = new Color(0.08f, 0.08f, 0.11f, 0.96f);

    public static ShopMenu Instance { get; private set; }

    /// <summary>Raised when the shop closes.</summary>
    public event Action Hidden;

    public bool IsShowing { get; private set; }

    private ShopBuyList buyList;
    private RectTransform entriesRoot;
    private AdvancedTextDisplayer tooltip;
    private TMP_Text message;
    private CodeUIButton leaveButton;
    /// <summary>
    /// Key into the run's floorShopItems and floorShopItemPrices, set by ShowForPool; Populate and
    /// TryBuyItem index both dictionaries with it, so they need a ShowForPool call first.
    /// </summary>
    private string stockKey;

    private void Awake()
    {
        Instance = this;
        Canvas canvas = CodeUIBuilder.CreateCanvas(transform, "ShopCanvas", SortingOrder);
        CodeUIBuilder.AddHoverBlocker(CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", new Color(0f, 0f, 0f, 0.7f)));
        Image panel = CodeUIBuilder.CreatePanel(canvas.transform, "Panel", PanelColor, false);
        CodeUIBuilder.Place(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1400f, 880f));

        TextMeshProUGUI title = CodeUIBuilder.CreateText(panel.transform, "Title", "SHOP", 48f, Color.white, TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, -30f), new Vector2(600f, 60f));
        TextMeshProUGUI gold = CodeUIBuilder.CreateText(panel.transform, "Gold", "", 36f, new Color(1f, 0.82f, 0.2f, 1f), TextAlignmentOptions.TopRight);
        CodeUIBuilder.Place(gold.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-40f, -36f), new Vector2(400f, 50f));
        gold.gameObject.AddComponent<GoldCounterUI>();

        entriesRoot = CodeUIBuilder.CreateRect(panel.transform, "Entries");
        CodeUIBuilder.Place(entriesRoot, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, -120f), new Vector2(700f, 620f));
        CodeUIBuilder.StackChildren(entriesRoot, 6f, 56f);

        tooltip = AddBox(panel.transform, "Tooltip", new Vector2(-40f, -120f), new Vector2(560f, 280f));
        AddBox(panel.transform, "ModifierTooltipBox", new Vector2(-40f, -420f), new Vector2(560f, 300f));
        message = CodeUIBuilder.CreateText(panel.transform, "Message", "", 28f, Color.white, TextAlignmentOptions.Left);
        CodeUIBuilder.Place(message.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(40f, 40f), new Vector2(900f, 50f));
        leaveButton = CodeUIBuilder.CreateButton(panel.transform, "LeaveButton", "LEAVE", new Vector2(220f, 60f), 28f,
            new Color(0.13f, 0.13f, 0.17f, 0.96f), new Color(0.85f, 0.68f, 0.25f, 1f), Color.white, Hide);
        CodeUIBuilder.Place((RectTransform)leaveButton.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-40f, 30f), new Vector2(220f, 60f));

        // The row the list copies for each item: the parts ShopBuyListEntry looks up by name.
        RectTransform templates = CodeUIBuilder.CreateRect(transform, "Templates");
        // The template parent is inactive, so the template row itself never appears or takes hover
        // among the shop entries.
        templates.gameObject.SetActive(false);
        RectTransform row = CodeUIBuilder.CreateRect(templates, "ShopEntry");
        row.sizeDelta = new Vector2(0f, 56f);
        CodeUIBuilder.CreatePanel(row, "Background", Color.clear, true, true);
        Image icon = CodeUIBuilder.CreatePanel(row, "Icon", Color.white, false);
        CodeUIBuilder.Place(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(44f, 44f));
        TextMeshProUGUI itemName = CodeUIBuilder.CreateText(row, "Name", "", 28f, Color.white, TextAlignmentOptions.Left);
        CodeUIBuilder.Stretch(itemName.rectTransform);
        itemName.rectTransform.offsetMin = new Vector2(64f, 0f);
        TextMeshProUGUI price = CodeUIBuilder.CreateText(row, "Price", "", 28f, new Color(1f, 0.82f, 0.2f, 1f), TextAlignmentOptions.Right);
        CodeUIBuilder.Stretch(price.rectTransform);
        price.rectTransform.offsetMax = new Vector2(-12f, 0f);

        buyList = gameObject.AddComponent<ShopBuyList>();
        CodeUIBuilder.Wire(buyList, "entriesRoot", entriesRoot);
        CodeUIBuilder.Wire(buyList, "entryPrefab", row.gameObject);
        // Starts hidden; ShowForPool activates it, and Update does not run until then.
        gameObject.SetActive(false);
    }

    private static AdvancedTextDisplayer AddBox(Transform parent, string name, Vector2 position, Vector2 size)
    {
        Image box = CodeUIBuilder.CreatePanel(parent, name, new Color(1f, 1f, 1f, 0.05f), false);
        CodeUIBuilder.Place(box.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), position, size);
        return box.gameObject.AddComponent<AdvancedTextDisplayer>();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Opens the shop at the party's node; its stock is drawn from the pool on the first visit only.</summary>
    public void ShowForPool(string poolId)
    {
        ExpeditionState run = ExpeditionState.Instance;
        List<Vector2Int> path = run.currentSlayMap?.path;
        // With floor 3 and a last path point of (2,5) the key is "3_2_5", so each shop node on a
        // floor keeps its own stock. Without a path, shops on one floor that use the same pool
        // share one stock.
        stockKey = path != null && path.Count > 0
            ? $"{run.currentFloorNumber}_{path[path.Count - 1].x}_{path[path.Count - 1].y}"
            : $"{run.currentFloorNumber}_{poolId}";
        // Stock is rolled only when the key is new. Prices are read once at roll time, with 0 for
        // an id the database lacks, and stay fixed for that shop afterwards.
        if (!run.floorShopItems.ContainsKey(stockKey))
        {
            List<string> stock = ShopPools.RollStock(poolId);
            run.floorShopItems[stockKey] = stock;
            run.floorShopItemPrices[stockKey] = stock.Select(id => GameDatabase.Instance.Get<ItemJson>(id)?.buyPrice ?? 0).ToList();
        }

        gameObject.SetActive(true);
        IsShowing = true;
        FieldCursorNavigator.Instance?.PushFocus(this);
        message.text = "";
        ClearTooltip();
        Populate();
        UiSounds.Open();
        TutorialTips.OnShopOpened();
    }

    public void Hide()
    {
        // Guards against a second call, so focus is released and Hidden fires only once per
        // opening.
        if (!IsShowing) return;
        IsShowing = false;
        if (FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
        gameObject.SetActive(false);
        UiSounds.Close();
        Hidden?.Invoke();
    }

    /// <summary>
    /// Buys the stock item at <paramref name="index"/> for <paramref name="price"/>: refused when the
    /// gold falls short, otherwise the gold is paid, the item joins the inventory (a key item the
    /// run's key items) and leaves the stock.
    /// </summary>
    public void TryBuyItem(string itemId, int price, int index)
    {
        ExpeditionState run = ExpeditionState.Instance;
        ItemJson item = GameDatabase.Instance.Get<ItemJson>(itemId);
        string itemName = item?.displayName ?? itemId;
        // The price checked and paid is the one passed in from the stored list, not the item's
        // current buyPrice.
        if (run.Gold < price)
        {
            message.text = $"Not enough gold for {itemName}.";
            UiSounds.Error();
            return;
        }

        run.AddGold(-price);
        if (item is KeyItemJson) run.AddKeyItem(itemId);
        else run.Inventory.Add(itemId, 1);

        List<string> stock = run.floorShopItems[stockKey];
        // The stock entry is removed only if the index still names this item. For stock
        // ["a","b","c"], a call with index 2 and "c" removes "c" and its price together, which
        // keeps the two lists aligned. On a mismatch the item is still granted, but the stock
        // stays as it is.
        if (index >= 0 && index < stock.Count && stock[index] == itemId)
        {
            stock.RemoveAt(index);
            run.floorShopItemPrices[stockKey].RemoveAt(index);
        }
        message.text = $"Bought {itemName}.";
        UiSounds.Confirm();
        Populate();
    }

    public void ShowTooltip(string text) => tooltip.DisplayText(text);

    public void ClearTooltip() => tooltip.Clear();

    private void Populate()
    {
        ExpeditionState run = ExpeditionState.Instance;
        // The old rows are switched off at once, so the new ones stack from the top this frame.
        foreach (Transform child in entriesRoot) child.gameObject.SetActive(false);
        buyList.Populate(run.floorShopItems[stockKey], run.floorShopItemPrices[stockKey]);

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null) return;
        // Passing false skips inactive children, so the rows switched off above are left out. The
        // leave button always comes last.
        List<MonoBehaviour> targets = entriesRoot.GetComponentsInChildren<ShopBuyListEntry>(false).Cast<MonoBehaviour>().ToList();
        targets.Add(leaveButton);
        navigator.SetHoverTargets(targets);
        // The list is never empty because the leave button is always in it, so targets[0] is the
        // first item row, or the leave button when the stock is sold out.
        navigator.ForceHover(targets[0], false, false);
    }

    private void Update()
    {
        KeyBindingManager keys = KeyBindingManager.Instance;
        // Cancel closes the shop only while it is showing and no tutorial tip is holding input.
        if (IsShowing && !TutorialTips.BlocksInput && keys != null && keys.IsPressed(KeyBindingManager.GameAction.Cancel)) Hide();
    }
}
