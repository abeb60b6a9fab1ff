/// <summary>
/// The phase a battle is in, as the cursor and the harness see it: who holds the turn, or a
/// knockback playing out. Each phase is one shared instance, so phases compare by reference.
/// </summary>
public sealed class BattleState
{
    /// <summary>No battle is running.</summary>
    public static readonly BattleState Idle = new BattleState("Idle");
    /// <summary>The clock runs; nobody holds a turn.</summary>
    public static readonly BattleState Waiting = new BattleState("Waiting");
    /// <summary>A party member holds the turn.</summary>
    public static readonly BattleState PlayerPhase = new BattleState("PlayerPhase");
    /// <summary>An enemy holds the turn.</summary>
    public static readonly BattleState EnemyPhase = new BattleState("EnemyPhase");
    /// <summary>An enemy is being knocked back a row.</summary>
    public static readonly BattleState KnockbackEnemy = new BattleState("KnockbackEnemy");

    /// <summary>The field menu screen that picks a party member.</summary>
    public static FieldMenu.FieldMenuState SelectCharacter => FieldMenu.FieldMenuState.Status;
    /// <summary>The field menu screen that picks what to use on someone: the abilities list.</summary>
    public static FieldMenu.FieldMenuState SelectTarget => FieldMenu.FieldMenuState.Abilities;
    /// <summary>The field menu's own screen, under which its selection overlays open.</summary>
    public static FieldMenu.FieldMenuState ShowAttackAnimation => FieldMenu.FieldMenuState.Main;

    private readonly string name;

    private BattleState(string name)
    {
        this.name = name;
    }

    public override string ToString() => name;

    public static BattleState Of(BattleController controller)
    {
        if (controller == null || !controller.battleInProgress) return Idle;
        if (controller.KnockbackTarget != null) return KnockbackEnemy;
        if (controller.currentUnit == null) return Waiting;
        return controller.currentUnit.IsEnemy ? EnemyPhase : PlayerPhase;
    }
}
