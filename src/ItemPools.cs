using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Named lists of item ids from StreamingAssets/Data/item_pools.json (pool id to item ids), read by
/// LootRoller: "rare" marks the rare drops, "elite_bonus" and "boss_reward" are what elites and
/// bosses add.
/// </summary>
public static class ItemPools
{
    private static Dictionary<string, List<string>> pools =
        new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

    public static void Initialize()
    {
        pools = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string path = Path.Combine(Application.streamingAssetsPath, "Data/item_pools.json");
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[ItemPools] Missing item_pools.json at path: {path}");
            return;
        }
        var loaded = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(path));
        if (loaded == null) return;
        foreach (var pair in loaded)
            pools[pair.Key] = pair.Value ?? new List<string>();
    }

    /// <summary>A copy of the pool's item ids; empty for an unknown pool.</summary>
    public static List<string> GetPool(string poolId)
    {
        return poolId != null && pools.TryGetValue(poolId, out List<string> items)
            ? new List<string>(items)
            : new List<string>();
    }
}
