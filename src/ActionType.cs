/// <summary>
/// Which kind of action a source is: spells and combat arts are told apart by their bar colours,
/// poses and turn-list colours, and by which infusions a hit can trigger.
/// </summary>
public enum ActionType
{
    CombatArt,
    Spell
}
