/// <summary>
/// The outcome of one target of a hit attempt, handed back to the script that made it.
/// </summary>
public class HitResult
{
    public readonly BattleUnitLua target;
    public readonly bool hit;
    public readonly bool crit;
    /// <summary>The damage actually dealt; 0 for a miss.</summary>
    public readonly int damage;

    public HitResult(BattleUnitLua target, bool hit, bool crit, int damage)
    {
        this.target = target;
        this.hit = hit;
        this.crit = crit;
        this.damage = damage;
    }
}
