using MoonSharp.Interpreter;

/// <summary>
/// A loaded field movement; FieldMovementLua calls its table's GetNextCell.
/// </summary>
public class MovementHeader : BaseHeader<MovementJson>
{
    public MovementHeader(MovementJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
