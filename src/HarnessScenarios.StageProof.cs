/*
 * Plays one scripted battle turn on the placeholder stage as a coroutine: it starts a run from
 * Seed, enters the first battle, waits for a player turn, attacks an enemy and waits for the next
 * turn. After each step that can fail it checks ctx.Passed and stops early. Along the way it
 * checks that every roster unit has a view, logs where the HUD anchors and cameras are, and takes
 * screenshots.
 */
using System.Collections;
using System.Linq;

/// <summary>
/// The scripted runs. Each coroutine is a path through the game: long and boring for a human tester,
/// a few seconds of generator output for the harness.
/// </summary>
public static partial class HarnessScenarios
{
    /// <summary>
    /// Into the placeholder 3D stage and through a full player turn: target an enemy, attack, and wait
    /// for the next turn.
    /// </summary>
    public static IEnumerator StageProof(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // The placeholder stage stays in use until the coroutine finishes or stops early, so the
        // battle entered below is drawn on it.
        using var _ = HarnessFlows.UsePlaceholderStage();

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        if (!ctx.Check(BattleStage.Current is PlaceholderBattleStage,
                       "the 3D stage draws the fight", BattleStage.Current?.GetType().Name)) yield break;

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var controller = BattleController.Instance;
        ctx.Check(controller.Roster.All(u => u.heroView != null),
            "every unit has a 3D view",
            string.Join(", ", controller.Roster.Select(u => $"{u.UnitName}={((UnityEngine.Object)u.heroView) != null}")));

        var player = controller.currentUnit;
        var anchorAtStart = BattleStage.HudAnchor(player, BattleAnchor.CommandMenu);
        ctx.Log($"command menu at {BattleView.Instance.CommandMenuRoot.position}, " +
                $"{player.UnitName}'s projected anchor at {anchorAtStart?.position}; " +
                $"stage camera {BattleStage.Current.StageCamera?.name}, HUD camera {BattleStage.HudCamera?.name}");

        yield return ctx.Screenshot("placeholder_player_turn");

        // Recorded before the attack so the wait below can tell that the player's turn has passed.
        int turnAtStart = player.TurnNumber;

        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleController.Instance.awaitingTargetConfirm,
                                   5f, "Attack asks for a target");
        if (!ctx.Passed) yield break;

        yield return ctx.Wait(0.3f);
        var target = BattleCursorNavigator.Instance?.CurrentHover as IBattleUnitView;
        var targetUnit = target?.Unit;
        ctx.Check(targetUnit != null && targetUnit.IsEnemy,
            "the target cursor rests on an enemy's 3D view", targetUnit?.UnitName ?? "nothing");
        yield return ctx.Screenshot("placeholder_targeting");

        // Without a target this is 0, and the log below then shows nothing useful.
        float hpBefore = targetUnit?.CurrHP ?? 0f;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // Any one of these ends the wait: another unit acts, the player's turn count rises, the
        // enemy phase or knockback starts, or the battle ends. The limit is 90 seconds.
        yield return ctx.WaitUntil(() =>
            BattleController.Instance.currentUnit != player ||
            player.TurnNumber > turnAtStart ||
            BattleCursorNavigator.Instance.BattleState == BattleState.EnemyPhase || BattleCursorNavigator.Instance.BattleState == BattleState.KnockbackEnemy ||
            !BattleController.IsActive,
            90, "the attack resolves and the party's next turn comes");

        ctx.Log($"{targetUnit?.UnitName} HP {hpBefore} -> {targetUnit?.CurrHP}");
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        yield return ctx.Screenshot("placeholder_next_turn");
    }
}
