/*
 * Room database: Lua-backed room assets from the Rooms folder, scoped "room", each wrapped in a
 * RoomHeader.
 */
using MoonSharp.Interpreter;
using UnityEngine;

public class RoomDatabase : LuaAssetDatabase<RoomJson, RoomHeader>
{
    public override string RootPath => "StreamingAssets/Data/Rooms";
    protected override string Scope => "room";

    protected override RoomHeader CreateHeader(RoomJson json, Script script, Table table) =>
        new(json, script, table);
}
