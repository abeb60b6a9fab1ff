using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Plays a party member's turn at random from one seeded generator: any action the command menu
/// would let it use (cast rule, cost, cooldown, once per battle), on any target the action may
/// take. The same seed makes the same choices, so a fight it plays can be replayed exactly.
/// </summary>
public class RandomBattlePolicy
{
    readonly System.Random random;

    public RandomBattlePolicy(System.Random random)
    {
        this.random = random;
    }

    /// <summary>A usable action of the player, or null when it has none.</summary>
    public ActionInstance ChooseAction(BattlePlayer player)
    {
        // The command menu's own commands come first, then the abilities the member has learned.
        List<ActionInstance> usable = new[] { "attack", "defend" }
            .Concat(player.member.GetAllActiveActions().Select(a => a.actionId))
            .Select(player.GetOrCreateActionInstance)
            .Where(a => a != null && IsUsable(player, a))
            .ToList();
        return usable.Count == 0 ? null : usable[random.Next(usable.Count)];
    }

    /// <summary>One of the targets offered, or null when there are none.</summary>
    public BattleUnit ChooseTarget(IReadOnlyList<BattleUnit> candidates)
    {
        return candidates.Count == 0 ? null : candidates[random.Next(candidates.Count)];
    }

    static bool IsUsable(BattlePlayer player, ActionInstance action)
    {
        return LuaCombatRules.EvaluateCanCast(player, action)
            && LuaPassiveHooks.CanPayCost(player, action, action.CostType(), action.ModifiedCost())
            && action.currentCooldown <= 0
            && !(action.OncePerBattle && action.usedThisBattle);
    }
}
