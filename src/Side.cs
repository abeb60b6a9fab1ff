/// <summary>
/// Which of the two battle factions a unit belongs to.
/// </summary>
public enum Side
{
    Player,
    Enemy
}
