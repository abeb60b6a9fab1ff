using MoonSharp.Interpreter;

/// <summary>
/// Table.ContainsKey as the game's Lua callers use it (hit flags such as { magic = true }); MoonSharp
/// has no such member, so the table is asked for the key's value.
/// </summary>
public static class TableExtensions
{
    /// <summary>
    /// True when the key maps to any non-nil value, so { crit = false } still contains "crit".
    /// </summary>
    public static bool ContainsKey(this Table table, string key)
    {
        return table.RawGet(key) != null;
    }
}
