using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The effect text of an item, one line per stat bonus and per granted action, so the shop, the
/// equipment lists and event item choices all describe gear the same way.
/// </summary>
public static class ShopItemTooltipHelper
{
    /// <summary>Empty for items that are not gear or that change nothing.</summary>
    public static string BuildModifierText(ItemJson item)
    {
        if (!(item is EquipmentJson equipment)) return string.Empty;
        var lines = new List<string>();
        foreach (KeyValuePair<string, float> stat in equipment.stats)
        {
            if (stat.Value == 0f) continue;
            lines.Add($"{(stat.Value > 0f ? "+" : "")}{stat.Value:0.##} {StatName(stat.Key)}");
        }
        foreach (string actionId in equipment.actions.Concat(equipment.chanceOnHitActions))
        {
            var action = GameDatabase.Instance.GetAction(actionId);
            lines.Add((equipment.actions.Contains(actionId) ? "Grants " : "On hit: ") + (action?.Json.displayName ?? actionId));
        }
        return string.Join("\n", lines);
    }

    private static string StatName(string statId)
    {
        BaseJson stat = (BaseJson)GameDatabase.Instance.GetCoreStat(statId) ?? GameDatabase.Instance.GetDerivedStat(statId);
        return stat?.displayName ?? statId.ToUpperInvariant();
    }
}
