using System;

/// <summary>
/// A base stat a member raises with stat points; stored values are clamped to [min, max].
/// </summary>
[Serializable]
public class CoreStatJson : BaseJson
{
    public float min;
    public float max;
}
