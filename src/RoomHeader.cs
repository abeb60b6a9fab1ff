using MoonSharp.Interpreter;

/// <summary>
/// A loaded field room.
/// </summary>
public class RoomHeader : BaseHeader<RoomJson>
{
    public RoomHeader(RoomJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
