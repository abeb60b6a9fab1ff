/// <summary>
/// How a modifier's value is applied to the stat it affects.
/// </summary>
public enum StatModifierType
{
    Flat,
    Percent,
    Multiplier
}
