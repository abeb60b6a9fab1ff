using System;

/// <summary>
/// A stat computed from the base stats. Enemies start from defaultValue; every value is clamped to
/// [min, max].
/// </summary>
[Serializable]
public class DerivedStatJson : BaseJson
{
    public int defaultValue;
    public float min;
    public float max;
}
