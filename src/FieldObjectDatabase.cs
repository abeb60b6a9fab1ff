/*
 * Registers field objects as a Lua-backed asset database with the Field Objects folder, the
 * "fieldobject" scope and a FieldObjectHeader factory.
 */
using MoonSharp.Interpreter;

public class FieldObjectDatabase : LuaAssetDatabase<FieldObjectJson, FieldObjectHeader>
{
    public override string RootPath => "StreamingAssets/Data/Field Objects";

    protected override string Scope => "fieldobject";

    protected override FieldObjectHeader CreateHeader(FieldObjectJson json, Script script, MoonSharp.Interpreter.Table table)
        => new FieldObjectHeader(json, script, table);
}
