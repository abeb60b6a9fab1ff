/*
 * Registers events as a Lua-backed asset database, pairing each EventJson with its script through
 * EventHeader.
 */
using MoonSharp.Interpreter;

public class EventDatabase : LuaAssetDatabase<EventJson, EventHeader>
{
    public override string RootPath => "StreamingAssets/Data/Events";

    protected override string Scope => "event";

    protected override EventHeader CreateHeader(EventJson json, Script script, MoonSharp.Interpreter.Table table)
        => new EventHeader(json, script, table);
}
