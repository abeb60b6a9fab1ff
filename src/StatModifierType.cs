/// <summary>
/// How a modifier's value is applied to the stat it affects.
/// </summary>
public enum StatModifierType
{
    Flat,
    Percent,
    Multiplier,
    /// <summary>The battle side's name for Flat: added before percents and multipliers.</summary>
    Additive = Flat
}
