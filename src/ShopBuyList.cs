/*
 * Rebuilds a shop list by clearing the old rows and instantiating one ShopBuyListEntry per
 * non-empty item id, each given its item data, price and position in the input list, then forces a
 * layout rebuild.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ShopBuyList : MonoBehaviour
{
    [SerializeField]
    private Transform entriesRoot;

    [SerializeField]
    private GameObject entryPrefab;

    public void Populate(IReadOnlyList<string> itemIds, IReadOnlyList<int> itemPrices)
    {
        // Clear runs before the null checks, so old rows are removed even when no new rows can be
        // built. Unity defers Destroy until the end of the frame.
        Clear();

        if (entriesRoot == null || entryPrefab == null || itemIds == null)
        {
            return;
        }

        for (int i = 0; i < itemIds.Count; i++)
        {
            string itemId = itemIds[i];
            // Skipped ids still advance i, so each entry's price and index stay aligned with the
            // original lists.
            if (string.IsNullOrEmpty(itemId))
            {
                continue;
            }

            GameObject entryObject = Instantiate(entryPrefab, entriesRoot);
            ShopBuyListEntry entry = entryObject.GetComponent<ShopBuyListEntry>();
            if (entry == null)
            {
                entry = entryObject.AddComponent<ShopBuyListEntry>();
            }

            // Adds HoverSelectable when the prefab lacks it. ShopBuyListEntry also requires this
            // component.
            if (entryObject.GetComponent<HoverSelectable>() == null)
            {
                entryObject.AddComponent<HoverSelectable>();
            }

            ItemJson item = GameDatabase.Instance.Get<ItemJson>(itemId);
            // The price comes from the matching itemPrices entry, else the item's buyPrice, else
            // 0. For ids [a,b,c] with prices [5,7], c gets its buyPrice.
            int price = itemPrices != null && i < itemPrices.Count ? itemPrices[i] : (item != null ? item.buyPrice : 0);

            entry.SetItem(itemId, item, price, i);
        }

        // Rebuild layout after populating
        if (entriesRoot is RectTransform rectTransform)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        }
    }

    public void Clear()
    {
        if (entriesRoot == null)
        {
            return;
        }

        // Destroy all child objects
        foreach (Transform child in entriesRoot)
        {
            Destroy(child.gameObject);
        }
    }
}
