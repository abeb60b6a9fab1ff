using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Which rooms a field floor can be built from, from StreamingAssets/Data/room_pools.json (pool id
/// to room ids). Rooms are drawn from the run's Room stream.
/// </summary>
public static class RoomPools
{
    private static Dictionary<string, List<string>> pools =
        new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

    public static void Initialize()
    {
        pools = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string path = Path.Combine(Application.streamingAssetsPath, "Data/room_pools.json");
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[RoomPools] Missing room_pools.json at path: {path}");
            return;
        }
        var loaded = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(path));
        if (loaded == null) return;
        foreach (var pair in loaded)
            pools[pair.Key] = pair.Value ?? new List<string>();
    }

    /// <summary><paramref name="count"/> rooms drawn from the pool, repeating only once every room is used.</summary>
    public static List<string> DrawRooms(string poolId, int count)
    {
        var rooms = new List<string>();
        if (poolId == null || !pools.TryGetValue(poolId, out List<string> pool) || pool.Count == 0)
            return rooms;
        var left = new List<string>();
        while (rooms.Count < count)
        {
            if (left.Count == 0)
                left.AddRange(pool);
            int index = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, left.Count);
            rooms.Add(left[index]);
            left.RemoveAt(index);
        }
        return rooms;
    }
}
