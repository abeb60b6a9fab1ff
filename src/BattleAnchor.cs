/// <summary>
/// Named points on a unit's figure that HUD elements attach to.
/// </summary>
public enum BattleAnchor
{
    /// <summary>The figure's own transform.</summary>
    Root,
    /// <summary>Where a pointing finger rests when the unit is aimed at.</summary>
    Finger,
    /// <summary>Where the turn pointer sits over the acting unit.</summary>
    TurnPointer,
    /// <summary>Where floating combat numbers rise from.</summary>
    CombatText,
    /// <summary>Where a party member's command menu opens.</summary>
    CommandMenu
}
