/*
 * Registers action data as a Lua-backed asset database by giving LuaAssetDatabase the Actions
 * folder, the "action" scope and an ActionHeader factory.
 */
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;

public class ActionDatabase : LuaAssetDatabase<ActionJson, ActionHeader>
{
    public override string RootPath => "StreamingAssets/Data/Actions";

    protected override string Scope => "action";

    /// <summary>
    /// Wraps the parsed JSON, its MoonSharp script and its table in an ActionHeader.
    /// </summary>
    protected override ActionHeader CreateHeader(ActionJson json, Script script, MoonSharp.Interpreter.Table table)
        => new ActionHeader(json, script, table);
}
