using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// Hits and knockbacks: how a landed hit turns into lost HP, and what follows it.
/// </summary>
public partial class BattleController
{
    /// <summary>True while a battle is running in the loaded scene.</summary>
    public static bool IsActive => Instance != null && Instance.battleInProgress;

    /// <summary>True while the target cursor is up and waiting for a confirm.</summary>
    public bool awaitingTargetConfirm => targetSelectorUI != null && targetSelectorUI.IsSelecting;

    /// <summary>Set once the intro has played and the screen HUD is in, before battle-start effects show.</summary>
    public bool PostHandShown { get; private set; }

    /// <summary>Set once the battle-start effects (party, enemies, formation, ascension) have all run.</summary>
    public bool FinishedApplyingStatuses { get; private set; }

    /// <summary>Set when the battle loop first starts; stays set after the fight ends.</summary>
    public bool HasFightStarted { get; private set; }

    /// <summary>The enemy being knocked back, while its knockback plays.</summary>
    public BattleEnemy KnockbackTarget { get; private set; }

    /// <summary>
    /// The attacker of the hit being resolved. A hit attempt always calculates the damage value
    /// right before it deals the damage, so the deal call knows whose hit it is.
    /// </summary>
    private BattleUnit hitAttacker;

    /// <summary>The hit's damage before the target's side is applied: its power, never negative.</summary>
    public float CalculateDamageValue(BattleUnitLua caster, BattleUnitLua target, float power)
    {
        hitAttacker = caster?.Source;
        return Mathf.Max(0f, power);
    }

    /// <summary>
    /// Physical damage is scaled by the attacker's outgoing physical damage percent, loses the
    /// target's defense (less the share the hit's defense penetration ignores), and is scaled by
    /// the target's incoming physical damage percent. Returns what the barrier absorbed; dealt is
    /// the whole damage landed.
    /// </summary>
    public float DealPhysicalDamage(BattleUnitLua target, int damage, out int dealt)
    {
        BattleUnit unit = target.Source;
        float outgoing = hitAttacker != null ? Stat(hitAttacker, "outgoingphysicaldamagepercent", 1f) : 1f;
        float defense = Stat(unit, "defense", 0f) * (1f - Mathf.Clamp01(unit.InfusionDefensePenetration));
        float amount = (damage * outgoing - defense) * Stat(unit, "incomingphysicaldamagepercent", 1f);
        return DealDamage(unit, amount, HitType.PHYSICAL, true, out dealt);
    }

    /// <summary>Magic damage lands as calculated, barrier first.</summary>
    public float DealMagicDamage(BattleUnitLua target, int damage, out int dealt)
    {
        return DealDamage(target.Source, damage, HitType.MAGIC, true, out dealt);
    }

    /// <summary>Break damage is true damage: no reduction, and it goes through the barrier.</summary>
    public float DealBreakDamage(BattleUnitLua target, int damage, out int dealt)
    {
        return DealDamage(target.Source, damage, HitType.TRUE, false, out dealt);
    }

    /// <summary>A stat the game does not define counts as its neutral value.</summary>
    private static float Stat(BattleUnit unit, string stat, float neutral)
    {
        return GameDatabase.Instance.DerivedStatDb.Contains(stat) ? unit.GetFinalStat(stat) : neutral;
    }

    /// <summary>
    /// A landed hit always deals at least 1. HP drops at once (so a killing blow kills before the
    /// script goes on); the hit's animation, its hooks and any death follow once the hit resolves.
    /// </summary>
    private float DealDamage(BattleUnit unit, float amount, HitType type, bool barrierAbsorbs, out int dealt)
    {
        BattleUnit attacker = hitAttacker;
        hitAttacker = null;
        dealt = Mathf.Max(1, Mathf.FloorToInt(amount));
        float absorbed = 0f;
        if (barrierAbsorbs)
        {
            absorbed = Mathf.Min(Mathf.Max(0f, unit.barrier), dealt);
            unit.TakeDamage(dealt);
        }
        else
        {
            unit.CurrHP = Mathf.Max(0f, unit.CurrHP - dealt);
        }

        bool killed = !unit.IsAlive() && !unit.HasDied;
        if (killed)
        {
            int mark = BattleLog.Entries.Count;
            KillUnit(unit);
            // The caller logs the hit next; the death reads after it.
            BattleLog.HoldFrom(mark);
        }

        int landed = dealt;
        LuaHookDispatcher.Defer(() => HitAftermath(attacker, unit, landed, type, killed));
        return absorbed;
    }

    private IEnumerator HitAftermath(BattleUnit attacker, BattleUnit unit, int damage, HitType type, bool killed)
    {
        yield return presenter.PlayHitAnimation(unit, 0.3f, damage, type, false);

        bool physical = type == HitType.PHYSICAL;
        string source = type.ToString().ToLowerInvariant();
        var allies = Roster.Where(u => u != unit && u.IsEnemy == unit.IsEnemy && u.IsAlive() && !u.IsRemovedFromBattle).ToList();
        // The core stage takes the four-argument form, the other stages the six-argument one.
        yield return LuaHookDispatcher.Run("onHit", attacker, unit, damage, physical);
        yield return LuaHookDispatcher.Run("onHit", attacker, unit, damage, physical, null, source);
        yield return LuaHookDispatcher.Run("onHitTaken", unit, attacker, damage, physical, null, source);
        foreach (var ally in allies)
            yield return LuaHookDispatcher.Run("onAllyHitTaken", ally, unit, damage, physical, null, source);

        if (!killed) yield break;
        yield return LuaHookDispatcher.Run("onDeath", unit);
        if (attacker != null)
        {
            yield return LuaHookDispatcher.Run("onKill", attacker, unit, damage);
            yield return LuaHookDispatcher.Run("onFatal", attacker, unit, damage);
        }
        foreach (var ally in allies)
            yield return LuaHookDispatcher.Run("onAllyDeath", ally, unit, attacker);
        yield return HandleDeathAndContinue(unit);
    }

    /// <summary>
    /// Knocks the target one row back: an enemy trades places with whoever stands behind it in its
    /// column, a party member in the front row steps to the back row. A unit already at the back
    /// stays put. The caster is who knocked it back.
    /// </summary>
    public IEnumerator ExecuteForcedPositionSwap(BattleUnit caster, BattleUnit target, bool animate)
    {
        if (target == null || !target.IsAlive() || target.IsRemovedFromBattle || target.Position == null)
            yield break;

        int from = target.Position.Row;
        if (target is BattleEnemy enemy)
        {
            int to = from + 1;
            if (to >= BattleLayout.EnemyGridRows) yield break;
            var behind = enemyUnits.FirstOrDefault(e => e != enemy && e.IsAlive() && !e.IsOffStage
                && e.Position.Column == enemy.Position.Column && e.Position.Row == to);
            KnockbackTarget = enemy;
            enemy.ChangeRow(to);
            behind?.ChangeRow(from);
            BattleLog.Add(BattleLog.Kind.Unit, $"{BattleLog.Name(caster)} knocks {BattleLog.Name(enemy)} back to the {BattleLog.Row(enemy, to)}");
            if (animate)
            {
                yield return presenter.MoveEnemyToRow(enemy, to);
                if (behind != null) yield return presenter.MoveEnemyToRow(behind, from);
            }
            else
            {
                presenter.SnapActorToPosition(enemy);
                if (behind != null) presenter.SnapActorToPosition(behind);
            }
            KnockbackTarget = null;
        }
        else
        {
            if (from != 0) yield break;
            target.SwitchRow();
            BattleLog.Add(BattleLog.Kind.Unit, $"{BattleLog.Name(caster)} knocks {BattleLog.Name(target)} to the back row");
            presenter.SnapAllActorsToPosition();
        }
        yield return LuaHookDispatcher.Run("onRowChange", target, from, target.Position.Row);
        UpdateForecast();
    }
}
