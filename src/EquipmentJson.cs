using System;
using System.Collections.Generic;

/// <summary>
/// Gear for any slot. Jobs allow gear by category; while worn it adds its stat bonuses and grants
/// its actions.
/// </summary>
[Serializable]
public class EquipmentJson : ItemJson
{
    /// <summary>Kind of gear (e.g. "sword", "shield"), matched against a job's equippable list.</summary>
    public string category;
    /// <summary>Flat bonuses to stats while worn, keyed by stat id.</summary>
    public Dictionary<string, float> stats = new();
    /// <summary>Action ids usable in battle while worn.</summary>
    public List<string> actions = new();
    /// <summary>Action ids that may trigger when the wearer lands a hit.</summary>
    public List<string> chanceOnHitActions = new();
}
