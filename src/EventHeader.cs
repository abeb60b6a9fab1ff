using MoonSharp.Interpreter;

/// <summary>
/// A loaded map event; EventPools checks its table's condition and the event screen runs it.
/// </summary>
public class EventHeader : BaseHeader<EventJson>
{
    public EventHeader(EventJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
