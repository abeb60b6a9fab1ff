using System;
using System.Collections.Generic;

/// <summary>
/// An enemy template: rewards, loot, stat overrides and passives. Its Lua file holds the
/// behaviour.
/// </summary>
[Serializable]
public class EnemyJson : BaseJson
{
    /// <summary>One entry of a drop table or steal pool.</summary>
    [Serializable]
    public class LootEntry
    {
        public string itemId;
        public float chance;
        public float weight;
    }

    public int exp;
    public int jp;
    public int gold;
    /// <summary>Derived stat values that replace the defaults, keyed by stat id.</summary>
    public Dictionary<string, float> derivedStats = new();
    public List<string> passives = new();
    public List<string> tags = new();
    public List<LootEntry> drops = new();
    public List<LootEntry> stealPool = new();
    /// <summary>Pixel nudges of the battle sprite from its cell.</summary>
    public int horizontalOffset;
    public int verticalOffset;
}
