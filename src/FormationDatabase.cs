/*
 * Registers enemy formations as a Lua-backed asset database with the Formations folder and a
 * FormationHeader factory.
 */
using MoonSharp.Interpreter;

public class FormationDatabase : LuaAssetDatabase<FormationJson, FormationHeader>
{
    public override string RootPath => "StreamingAssets/Data/Formations";

    protected override string Scope => "formation";

    /// <summary>
    /// Only this database sets RequireLuaFile to false; every other Lua-backed database here keeps
    /// the base's value.
    /// </summary>
    protected override bool RequireLuaFile => false;

    protected override FormationHeader CreateHeader(FormationJson json, Script script, MoonSharp.Interpreter.Table table)
        => new FormationHeader(json, script, table);
}
