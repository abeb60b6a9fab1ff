using System;

/// <summary>
/// One enemy placed in a formation, by grid cell or by an explicit position.
/// </summary>
[Serializable]
public class EnemySlotJson
{
    public string enemyId;
    public int row;
    public int column;
    /// <summary>Explicit world position; float.MinValue (the default) keeps the grid cell's.</summary>
    public float customX = float.MinValue;
    public float customY = float.MinValue;
}
