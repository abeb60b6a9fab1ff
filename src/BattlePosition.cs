using System;

/// <summary>
/// Where a unit stands in battle: its side, its row and column on that side's grid, and an
/// optional world position the formation editor stored (float.MinValue means none is stored).
/// </summary>
[Serializable]
public class BattlePosition
{
    public Side Side;
    public int Row;
    public int Column;
    public float customWorldX;
    public float customWorldY;

    public BattlePosition(Side side, int row, int column, float customWorldX, float customWorldY)
    {
        Side = side;
        Row = row;
        Column = column;
        this.customWorldX = customWorldX;
        this.customWorldY = customWorldY;
    }
}
