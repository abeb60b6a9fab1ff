using MoonSharp.Interpreter;

/// <summary>
/// A loaded passive; its hooks (onApply, onCalculateStat, ...) are looked up in the table.
/// </summary>
public class PassiveHeader : BaseHeader<PassiveJson>
{
    public PassiveHeader(PassiveJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
