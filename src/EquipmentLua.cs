using System.Collections.Generic;
using MoonSharp.Interpreter;

/// <summary>
/// Read-only Lua view of a piece of gear, e.g. the main-hand weapon a skill checks before it acts.
/// </summary>
[MoonSharpUserData]
public class EquipmentLua
{
    private readonly EquipmentJson equipment;

    public EquipmentLua(EquipmentJson equipment)
    {
        this.equipment = equipment;
    }

    public string getId() => equipment.id;

    public string getName() => equipment.displayName;

    /// <summary>Kind of gear, e.g. "sword".</summary>
    public string getCategory() => equipment.category;

    /// <summary>The flat bonus this gear gives to a stat, 0 when it gives none.</summary>
    public float getStat(string stat) => equipment.stats.TryGetValue(stat, out var value) ? value : 0f;

    public List<string> getActions() => new List<string>(equipment.actions);
}
