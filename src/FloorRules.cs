using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// How field floors are put together, from StreamingAssets/Data/floor_rules.json: for a range of
/// floors, the room pool the floor draws from and how many rooms it has.
/// </summary>
public static class FloorRules
{
    public class FloorRule
    {
        public int minFloor;
        public int maxFloor = int.MaxValue;
        public string roomPool;
        public int roomCount = 1;
    }

    private static List<FloorRule> rules = new List<FloorRule>();

    public static void Initialize()
    {
        string path = Path.Combine(Application.streamingAssetsPath, "Data/floor_rules.json");
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[FloorRules] Missing floor_rules.json at path: {path}");
            rules = new List<FloorRule>();
            return;
        }
        rules = JsonConvert.DeserializeObject<List<FloorRule>>(File.ReadAllText(path)) ?? new List<FloorRule>();
    }

    /// <summary>The first rule covering the floor; null when none does.</summary>
    public static FloorRule ForFloor(int floor)
    {
        return rules.FirstOrDefault(r => floor >= r.minFloor && floor <= r.maxFloor);
    }
}
