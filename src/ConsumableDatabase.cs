/*
 * Registers consumable items as a Lua-backed asset database with the Consumables folder, the
 * "consumable" scope and a ConsumableHeader factory.
 */
using MoonSharp.Interpreter;

public class ConsumableDatabase : LuaAssetDatabase<ConsumableJson, ConsumableHeader>
{
    public override string RootPath => "StreamingAssets/Data/Items/Consumables";

    protected override string Scope => "consumable";

    /// <summary>
    /// Combines the parsed JSON with its MoonSharp script and table into a ConsumableHeader.
    /// </summary>
    protected override ConsumableHeader CreateHeader(ConsumableJson json, Script script, MoonSharp.Interpreter.Table table)
        => new ConsumableHeader(json, script, table);
}
