using MoonSharp.Interpreter;

/// <summary>
/// A loaded field object; room hooks are looked up in its table.
/// </summary>
public class FieldObjectHeader : BaseHeader<FieldObjectJson>
{
    public FieldObjectHeader(FieldObjectJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
