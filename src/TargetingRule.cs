/// <summary>
/// Ways an action can pick its targets, whether single units or groups, allies, enemies or any
/// unit, with variants that leave out the caster, include dead units, choose at random, are
/// optional, or follow rows.
/// </summary>
public enum TargetingRule
{
    Self,
    Ally,
    AllyOther,
    AllyIncludingDead,
    Enemy,
    Any,
    Other,
    OtherIncludingDeadAllies,
    Allies,
    AlliesOther,
    AlliesIncludingDead,
    Enemies,
    AllFrontRow,
    FrontRowFaction,
    EntireRow,
    Faction,
    All,
    RandomAlly,
    RandomAllyOther,
    RandomEnemy,
    RandomFaction,
    RandomAny,
    OptionalAlly,
    OptionalAllyOther,
    OptionalEnemy,
    OptionalAny,
    OptionalIncludingDead,
    None,
    SingleAlly,
    SingleAllyOrSelf,
    SingleUnitFrontWalls,
    SingleUnitBackWalls,
    AllAlliesExceptSelf
}
