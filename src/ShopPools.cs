using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// What each shop sells, from StreamingAssets/Data/shop_pools.json: per pool id, the items it can
/// stock and how many it puts out per visit. Stock is drawn from the run's Shop stream.
/// </summary>
public static class ShopPools
{
    private class ShopPoolJson
    {
        public int count = 6;
        public List<string> items = new List<string>();
    }

    private static Dictionary<string, ShopPoolJson> pools =
        new Dictionary<string, ShopPoolJson>(StringComparer.OrdinalIgnoreCase);

    public static void Initialize()
    {
        pools = new Dictionary<string, ShopPoolJson>(StringComparer.OrdinalIgnoreCase);
        string path = Path.Combine(Application.streamingAssetsPath, "Data/shop_pools.json");
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[ShopPools] Missing shop_pools.json at path: {path}");
            return;
        }
        var loaded = JsonConvert.DeserializeObject<Dictionary<string, ShopPoolJson>>(File.ReadAllText(path));
        if (loaded == null) return;
        foreach (var pair in loaded)
            pools[pair.Key] = pair.Value ?? new ShopPoolJson();
    }

    /// <summary>The pool's count of distinct items, drawn in stock order; empty for an unknown pool.</summary>
    public static List<string> RollStock(string poolId)
    {
        var stock = new List<string>();
        if (poolId == null || !pools.TryGetValue(poolId, out ShopPoolJson pool))
            return stock;
        var left = new List<string>(pool.items);
        while (stock.Count < pool.count && left.Count > 0)
        {
            int index = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Shop, 0, left.Count);
            stock.Add(left[index]);
            left.RemoveAt(index);
        }
        return stock;
    }
}
