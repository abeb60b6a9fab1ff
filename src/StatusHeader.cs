using MoonSharp.Interpreter;

/// <summary>
/// A loaded status; its hooks (onFieldApply, onCalculateStat, onExpire, ...) are looked up in the table.
/// </summary>
public class StatusHeader : BaseHeader<StatusJson>
{
    public StatusHeader(StatusJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
