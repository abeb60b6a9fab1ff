using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Who can be aimed at and where the default cursor lands. The controller's target rules are built
/// from these lists, so hover, confirm and the cursor's first position agree on one answer.
/// </summary>
public static class BattleTargeting
{
    /// <summary>Every unit on the field, dead or alive, in battlefield order.</summary>
    public static List<BattleUnit> All(List<BattleUnit> roster)
    {
        return roster.ToList();
    }

    /// <summary>
    /// Whether the unit can be aimed at at all: it is still on the field and no status hides it
    /// from targeting. Dead units pass; callers decide whether corpses count.
    /// </summary>
    public static bool IsSelectable(BattleUnit unit)
    {
        if (unit == null || unit.IsRemovedFromBattle || unit.IsOffStage) return false;
        return !unit.member.GetAllActiveStatuses().Any(s =>
            s.battleVariables.TryGetValue("hide_targeting", out var hidden) && hidden.CastToBool());
    }

    public static List<BattleUnit> AllAliveSelectable(List<BattleUnit> roster)
    {
        return roster.Where(u => u.IsAlive() && IsSelectable(u)).ToList();
    }

    public static List<BattleUnit> EnemiesAliveSelectable(List<BattleUnit> roster)
    {
        return roster.Where(u => u.IsEnemy && u.IsAlive() && IsSelectable(u)).ToList();
    }

    /// <summary>Party members stand in the front row on row 0.</summary>
    public static List<BattleUnit> FrontRowAlliesSelectable(List<BattleUnit> roster)
    {
        return roster.Where(u => !u.IsEnemy && u.Position.Row == 0 && u.IsAlive() && IsSelectable(u)).ToList();
    }

    /// <summary>
    /// Enemy rows close up as enemies fall, so an enemy is in front when no living enemy stands
    /// ahead of it in its column.
    /// </summary>
    public static List<BattleUnit> FrontRowEnemiesSelectable(List<BattleUnit> roster, List<BattleEnemy> enemies)
    {
        return roster.OfType<BattleEnemy>()
            .Where(e => e.IsAlive() && IsSelectable(e) && !IsEnemyBackRow(e, enemies))
            .Cast<BattleUnit>().ToList();
    }

    public static bool IsEnemyBackRow(BattleEnemy enemy, List<BattleEnemy> enemies)
    {
        return enemies.Any(other => other != enemy && other.IsAlive() && !other.IsRemovedFromBattle
            && other.Position.Column == enemy.Position.Column && other.Position.Row < enemy.Position.Row);
    }

    /// <summary>First candidate in the front row that the filter accepts, or -1.</summary>
    public static int FrontRowIndex(List<BattleUnit> candidates, Func<BattleUnit, bool> accept)
    {
        var enemies = candidates.OfType<BattleEnemy>().ToList();
        return candidates.FindIndex(u => accept(u)
            && (u is BattleEnemy e ? !IsEnemyBackRow(e, enemies) : u.Position.Row == 0));
    }

    /// <summary>
    /// The accepted candidate standing nearest the caster on the battlefield, or -1. Ties go to
    /// the earlier candidate.
    /// </summary>
    public static int ClosestIndex(List<BattleUnit> candidates, BattleUnit caster, Func<BattleUnit, bool> accept)
    {
        int best = -1;
        float bestDistance = float.PositiveInfinity;
        Vector2 from = caster != null ? BattleLayout.GetSlotPosition(caster) : Vector2.zero;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!accept(candidates[i])) continue;
            float distance = caster != null ? Vector2.Distance(from, BattleLayout.GetSlotPosition(candidates[i])) : 0f;
            if (distance < bestDistance - 0.0001f)
            {
                best = i;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Whether the cursor may rest on the unit under the rule, from the acting unit's side:
    /// allies are the caster's side, enemies the other one. Corpses count only for the
    /// including-dead rules.
    /// </summary>
    public static bool IsValidHoverTarget(BattleUnit unit, TargetingRule rule, BattleUnit caster)
    {
        if (unit == null || !IsSelectable(unit)) return false;
        bool casterIsEnemy = caster != null && caster.IsEnemy;
        bool ally = unit.IsEnemy == casterIsEnemy;
        bool self = unit == caster;
        bool alive = unit.IsAlive();
        switch (rule)
        {
            case TargetingRule.None:
                return false;
            case TargetingRule.Self:
                return self && alive;
            case TargetingRule.Ally:
            case TargetingRule.Allies:
            case TargetingRule.RandomAlly:
            case TargetingRule.OptionalAlly:
            case TargetingRule.SingleAlly:
            case TargetingRule.SingleAllyOrSelf:
                return ally && alive;
            case TargetingRule.AllyOther:
            case TargetingRule.AlliesOther:
            case TargetingRule.RandomAllyOther:
            case TargetingRule.OptionalAllyOther:
            case TargetingRule.AllAlliesExceptSelf:
                return ally && !self && alive;
            case TargetingRule.AllyIncludingDead:
            case TargetingRule.AlliesIncludingDead:
            case TargetingRule.OptionalIncludingDead:
                return ally;
            case TargetingRule.Enemy:
            case TargetingRule.Enemies:
            case TargetingRule.RandomEnemy:
            case TargetingRule.OptionalEnemy:
            case TargetingRule.AllFrontRow:
                return !ally && alive;
            case TargetingRule.Other:
                return !self && alive;
            case TargetingRule.OtherIncludingDeadAllies:
                return !self && (alive || ally);
            default:
                return alive;
        }
    }

    /// <summary>
    /// Orders items by their unit's place on screen: rightmost first, then top to bottom. Items
    /// without a unit go last.
    /// </summary>
    public static List<T> OrderRightToLeftTopToBottom<T>(IEnumerable<T> items, Func<T, BattleUnit> unitOf)
    {
        return items
            .Select(item => (item, unit: unitOf(item)))
            .OrderBy(x => x.unit == null)
            .ThenByDescending(x => x.unit != null ? BattleLayout.GetSlotPosition(x.unit).x : 0f)
            .ThenByDescending(x => x.unit != null ? BattleLayout.GetSlotPosition(x.unit).y : 0f)
            .Select(x => x.item)
            .ToList();
    }
}
