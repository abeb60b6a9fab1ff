/// <summary>
/// An enemy fighting in a battle. It starts with the HP and MP its member was built with; its
/// slot is set by whoever places it (the formation or a summon).
/// </summary>
[System.Serializable]
public class BattleEnemy : BattleUnit
{
    public readonly EnemyMember enemyMember;

    public BattleEnemy(EnemyMember enemyMember) : base(enemyMember)
    {
        this.enemyMember = enemyMember;
        CurrHP = enemyMember.CurrHP;
        CurrMP = enemyMember.CurrMP;
    }

    /// <summary>
    /// Applies a status mid-fight through the full battle path (resistance, hooks, log), with the
    /// enemy as its own applier. It runs on the battle controller, so the caller does not wait.
    /// </summary>
    public void AddStatus(StatusInstance status)
    {
        BattleController.Instance.StartCoroutine(member.BattleApplyStatus(status, this, this));
    }
}
