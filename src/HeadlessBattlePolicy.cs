using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// Drives a fight with no one at the keys: each party turn is handed to a
/// <see cref="RandomBattlePolicy"/> through the battle's own commands (choose the action, confirm
/// a target), and the enemies play as the battle plays them.
/// </summary>
public static class HeadlessBattlePolicy
{
    /// <summary>
    /// Runs until the fight ends or <paramref name="maxPlayerTurns"/> party turns have been played.
    /// Each turn waits <paramref name="thinkFrames"/> frames before choosing. A turn with nothing
    /// usable, or no target for the chosen action, is passed.
    /// </summary>
    public static IEnumerator DriveUntilBattleEnds(BattleController bc, RandomBattlePolicy policy, int thinkFrames,
        string label, int maxPlayerTurns)
    {
        int turns = 0;
        while (bc != null && bc.battleInProgress)
        {
            if (!AwaitingCommand(bc))
            {
                yield return null;
                continue;
            }
            if (++turns > maxPlayerTurns) yield break;
            for (int i = 0; i < thinkFrames; i++) yield return null;

            var player = (BattlePlayer)bc.currentUnit;
            ActionInstance action = policy.ChooseAction(player);
            if (action == null)
            {
                Debug.Log($"[{label}] {player.UnitName} has nothing usable and passes");
                bc.StallNow(player);
            }
            else
            {
                bc.BeginActionSelection(action);
                // The selection runs its hooks first; the target is given once the selector is up,
                // and given again on a frame where it did not take.
                BattleUnit target = null;
                for (int wait = 0; wait < 600 && bc.IsTargetSelecting && bc.currentUnit == player; wait++)
                {
                    if (bc.targetSelectorUI != null && bc.targetSelectorUI.IsSelecting)
                    {
                        target ??= policy.ChooseTarget(bc.GetTargetCandidates(action)
                            .Where(u => bc.IsValidHoverTarget(u, action.Targeting)).ToList());
                        if (target != null) bc.ConfirmSelectedTarget(target);
                        else
                        {
                            bc.ExitTargetSelection();
                            bc.StallNow(player);
                        }
                    }
                    yield return null;
                }
            }

            // The choice takes a few frames to start; a turn still open after that was not taken
            // (no target, say) and is chosen for again.
            for (int i = 0; i < 30 && bc != null && bc.battleInProgress && AwaitingCommand(bc); i++)
                yield return null;
        }
    }

    /// <summary>A party member's turn is open and no action has been chosen for it yet.</summary>
    static bool AwaitingCommand(BattleController bc)
    {
        if (!bc.isTakingTurn || bc.isActionInProgress || bc.IsTargetSelecting || !(bc.currentUnit is BattlePlayer)) return false;
        return bc.Presenter is HeadlessBattlePresenter headless ? headless.PlayerInputOpen : HarnessFlows.IsPlayerTurn();
    }
}
