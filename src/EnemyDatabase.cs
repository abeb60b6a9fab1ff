/*
 * Registers enemies as a Lua-backed asset database with the Enemies folder and the "enemy" scope.
 */
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;

public class EnemyDatabase : LuaAssetDatabase<EnemyJson, EnemyHeader>
{
    public override string RootPath => "StreamingAssets/Data/Enemies";

    protected override string Scope => "enemy";

    /// <summary>
    /// Builds an EnemyHeader from the parsed JSON, its MoonSharp script and its table.
    /// </summary>
    protected override EnemyHeader CreateHeader(EnemyJson json, Script script, MoonSharp.Interpreter.Table table)
        => new EnemyHeader(json, script, table);
}
