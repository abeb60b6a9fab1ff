/*
 * Loads field movement assets, each a JSON file plus a required Lua file, into MovementHeader
 * objects under scope 'movement'.
 */
using Newtonsoft.Json;
using UnityEngine;
using MoonSharp.Interpreter;

public class MovementDatabase : LuaAssetDatabase<MovementJson, MovementHeader>
{
    public override string RootPath => "StreamingAssets/Data/Field Movements";
    protected override string Scope => "movement";
    protected override MovementHeader CreateHeader(MovementJson json, Script script, Table table)
    {
        return new MovementHeader(json, script, table);
    }
}
