using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;

/// <summary>
/// Runs statuses' Lua hooks in battle. A status's table entry onBattleApply(status, target, applier)
/// runs when it lands and registers the hooks it answers (status:registerHook); onExpire(status,
/// unit) runs when it ends. Every other hook is called as fn(status, ...) with the event's arguments
/// in the order of the C# method, on the statuses of the unit the event is about (the first unit
/// argument). Turns count down at the end of the holder's turn; a status reaching 0 expires.
/// </summary>
public static class LuaStatusHooks
{
    /// <summary>
    /// What before-hit hooks decide about one hit; hooks set the fields on the object they receive.
    /// </summary>
    [MoonSharpUserData]
    public class BeforeHitModifiers
    {
        /// <summary>The hit deals no damage (its on-hit effects still run).</summary>
        public bool SkipHit;
        /// <summary>The hit misses outright.</summary>
        public bool MissFlag;
        /// <summary>Share of the target's defense the hit ignores.</summary>
        public float DefensePenetration;
    }

    private static IEnumerable<StatusInstance> StatusesOf(BattleUnit unit, string hook)
    {
        if (unit == null) return Enumerable.Empty<StatusInstance>();
        return unit.member.GetAllActiveStatuses().Where(s => !s.IsExpiring && s.IsHookRegistered(hook)).ToList();
    }

    private static IEnumerator Run(StatusInstance status, string hook, Action<DynValue> onResult, params object[] args)
    {
        DynValue fn = status.Header.Table.Get(hook);
        if (fn.Type != DataType.Function) yield break;
        yield return LuaEnvironment.Run(fn, status.Header.Script, onResult, args.Prepend(status).ToArray());
    }

    private static IEnumerator RunFor(BattleUnit unit, string hook, params object[] args)
    {
        foreach (var status in StatusesOf(unit, hook))
            yield return Run(status, hook, null, args.Prepend(unit).ToArray());
    }

    // --- Applying and expiring --------------------------------------------------------------

    /// <summary>The landed status's onBattleApply(status, target, applier).</summary>
    public static IEnumerator RunOnBattleApplyStatusHooks(BattleUnit applier, BattleUnit target, StatusInstance status) =>
        Run(status, "onBattleApply", null, target, applier);

    /// <summary>
    /// Statuses already on the target may refuse another one: fn(status, applier, target, incoming)
    /// returning true cancels it. onCancel is called once with whether any did.
    /// </summary>
    public static IEnumerator RunOnBattleApplyOtherStatusHooks(BattleUnit applier, BattleUnit target, StatusInstance incoming, Action<bool> onCancel)
    {
        bool cancel = false;
        foreach (var status in StatusesOf(target, "onBattleApplyOtherStatus").Where(s => s != incoming))
            yield return Run(status, "onBattleApplyOtherStatus", r => cancel |= r.CastToBool(), applier, target, incoming);
        onCancel(cancel);
    }

    /// <summary>The ending status's onExpire(status, unit).</summary>
    public static IEnumerator RunOnStatusExpireHooks(BattleUnit unit, StatusInstance status) =>
        Run(status, "onExpire", null, unit);

    // --- Turns ------------------------------------------------------------------------------

    public static IEnumerator RunOnTurnStartHooks(BattleUnit unit) => RunFor(unit, "onTurnStart");

    /// <summary>
    /// The holder's onTurnEnd hooks, then every status with a duration loses a turn and those at 0
    /// expire (through the battle removal, so their onExpire runs).
    /// </summary>
    public static IEnumerator RunOnTurnEndHooks(BattleUnit unit)
    {
        yield return RunFor(unit, "onTurnEnd");
        foreach (var status in unit.member.AllStatuses.Values.ToList())
        {
            if (!status.RemainingTurns.HasValue || status.IsExpiring) continue;
            status.RemainingTurns--;
            if (status.RemainingTurns <= 0)
                yield return unit.member.BattleRemoveStatus(status, unit);
        }
    }

    /// <summary>Statuses this unit applied hear its turn end: fn(status, applier, holder).</summary>
    public static IEnumerator RunOnApplierTurnHooks(BattleUnit applier)
    {
        foreach (var status in applier.SentStatuses.Where(s => !s.IsExpiring && s.IsHookRegistered("onApplierTurn")).ToList())
            yield return Run(status, "onApplierTurn", null, applier, status.Target);
    }

    // --- Battle -----------------------------------------------------------------------------

    public static IEnumerator RunOnBattleStartHooks(BattleUnit unit) => RunFor(unit, "onBattleStart");

    /// <summary>Every unit's statuses hear the battle end: fn(status, unit, victory).</summary>
    public static IEnumerator RunOnBattleEndHooks(bool victory)
    {
        var units = BattleController.Instance.playerUnits.Cast<BattleUnit>().Concat(BattleController.Instance.enemyUnits).ToList();
        foreach (var unit in units)
            yield return RunFor(unit, "onBattleEnd", victory);
    }

    public static IEnumerator RunOnDeathHooks(BattleUnit unit) => RunFor(unit, "onDeath");
    public static IEnumerator RunOnKillHooks(BattleUnit killer, BattleUnit target, float overflow) => RunFor(killer, "onKill", target, overflow);
    public static IEnumerator RunOnFatalHooks(BattleUnit killer, BattleUnit target, float overflow) => RunFor(killer, "onFatal", target, overflow);

    // --- Actions ----------------------------------------------------------------------------

    public static IEnumerator RunOnActionExecutedHooks(ActionInstance action) => RunFor(action.caster, "onActionExecuted", action);
    public static IEnumerator RunOnPreExecuteHooks(ActionInstance action) => RunFor(action.caster, "onPreExecute", action);
    public static IEnumerator RunOnActionSelectHooks(BattleUnit unit, ActionInstance action) => RunFor(unit, "onActionSelect", action);

    public static IEnumerator RunOnAllyActionHooks(BattleUnit observer, BattleUnit actor, ActionInstance action) =>
        RunFor(observer, "onAllyAction", actor, action);

    public static IEnumerator RunModifyTargeting(BattleUnit unit, ActionInstance action) => RunFor(unit, "modifyTargeting", action);

    /// <summary>
    /// fn(status, source, targets, action, modified): both lists arrive as Lua tables the hook edits
    /// in place; filling modified replaces the action's targets.
    /// </summary>
    public static IEnumerator RunModifyTargets(BattleUnit source, List<BattleUnitLua> targets, ActionInstance action, List<BattleUnitLua> modified)
    {
        foreach (var status in StatusesOf(source, "modifyTargets"))
            yield return LuaEnvironment.RunTargetsHook(status.Header.Table.Get("modifyTargets"), status.Header.Script,
                status, source, targets, action, modified);
    }

    public static IEnumerator RunOnInterruptHooks(BattleUnit interrupter, BattleUnit victim, ActionInstance action) =>
        RunFor(interrupter, "onInterrupt", victim, action);

    public static IEnumerator RunOnInterruptedHooks(BattleUnit victim, BattleUnit interrupter, ActionInstance action) =>
        RunFor(victim, "onInterrupted", interrupter, action);

    public static IEnumerator RunOnDefendHooks(BattleUnit unit, bool isDefending) => RunFor(unit, "onDefend", isDefending);
    public static IEnumerator RunOnRowChangeHooks(BattleUnit unit, int fromRow, int toRow) => RunFor(unit, "onRowChange", fromRow, toRow);

    // --- Hits and heals ---------------------------------------------------------------------

    public static IEnumerator RunOnHitHooks(BattleUnit attacker, BattleUnit target, int damage, bool isCrit, ActionInstance action) =>
        RunFor(attacker, "onHit", target, damage, isCrit, action);

    public static IEnumerator RunOnHitTakenHooks(BattleUnit victim, BattleUnit attacker, int damage, bool isCrit, string source, ActionInstance action) =>
        RunFor(victim, "onHitTaken", attacker, damage, isCrit, source, action);

    public static IEnumerator RunOnCritHooks(BattleUnit attacker, BattleUnit target, int damage) => RunFor(attacker, "onCrit", target, damage);
    public static IEnumerator RunOnMissHooks(BattleUnit attacker, BattleUnit target) => RunFor(attacker, "onMiss", target);

    public static IEnumerator RunOnImmunityHooks(BattleUnit target, BattleUnit applier, StatusInstance status) =>
        RunFor(target, "onImmunity", applier, status);

    public static IEnumerator RunOnReceiveHealHooks(BattleUnit unit, BattleUnit healer, float amount) => RunFor(unit, "onReceiveHeal", healer, amount);

    public static IEnumerator RunOnGiveHealHooks(BattleUnit healer, BattleUnit target, float amount, float overheal) =>
        RunFor(healer, "onGiveHeal", target, amount, overheal);

    /// <summary>Outgoing damage, changed by the attacker's statuses; onResult is called once.</summary>
    public static IEnumerator RunOnCalculateDamageDealtHooks(BattleUnit attacker, BattleUnit target, int damage, bool isPhysical, Action<int> onResult) =>
        ChainDamage(attacker, "onCalculateDamageDealt", attacker, target, damage, isPhysical, onResult);

    /// <summary>Incoming damage, changed by the target's statuses; onResult is called once.</summary>
    public static IEnumerator RunOnCalculateDamageHooks(BattleUnit attacker, BattleUnit target, int damage, bool isPhysical, Action<int> onResult) =>
        ChainDamage(target, "onCalculateDamage", attacker, target, damage, isPhysical, onResult);

    /// <summary>fn(status, attacker, target, damage, isPhysical) -> number; each status gets the damage the previous one left.</summary>
    private static IEnumerator ChainDamage(BattleUnit holder, string hook, BattleUnit attacker, BattleUnit target, int damage, bool isPhysical, Action<int> onResult)
    {
        foreach (var status in StatusesOf(holder, hook))
            yield return Run(status, hook, r => { if (r.Type == DataType.Number) damage = (int)r.Number; }, attacker, target, damage, isPhysical);
        onResult(damage);
    }

    /// <summary>
    /// The attacker's statuses, then the target's, may change one hit:
    /// beforeHit(status, attacker, target, modifiers, ignoreDefense, critBonus) sets fields on
    /// modifiers. onResult is called once with them.
    /// </summary>
    public static IEnumerator RunBeforeHitHooks(BattleUnit attacker, BattleUnit target, bool ignoreDefense, float critBonus,
        Action<BeforeHitModifiers> onResult)
    {
        var modifiers = new BeforeHitModifiers();
        foreach (var status in StatusesOf(attacker, "beforeHit").Concat(StatusesOf(target, "beforeHit")).ToList())
            yield return Run(status, "beforeHit", null, attacker, target, modifiers, ignoreDefense, critBonus);
        onResult(modifiers);
    }

    /// <summary>The before-hit pass of an ordinary hit (defense counted, no crit bonus), run on the executor.</summary>
    public static IEnumerator ForModifyBeforeHit(LuaExecutor executor, BattleUnit attacker, BattleUnit target, Action<BeforeHitModifiers> onResult)
    {
        yield return executor.RunAwaited(RunBeforeHitHooks(attacker, target, false, 0f, onResult));
    }

    // --- Queries ----------------------------------------------------------------------------

    /// <summary>
    /// Whether the unit loses its input this turn: any onShouldSkipInput(status, unit) returning
    /// true. onResult is called once.
    /// </summary>
    public static IEnumerator RunOnShouldSkipInputHooks(BattleUnit unit, Action<bool> onResult)
    {
        bool skip = false;
        foreach (var status in StatusesOf(unit, "onShouldSkipInput"))
            yield return Run(status, "onShouldSkipInput", r => skip |= r.CastToBool(), unit);
        onResult(skip);
    }

    /// <summary>
    /// The pose a status forces: the last string a whatAnimationShouldIBe(status, unit) returns, or
    /// null. onResult is called once.
    /// </summary>
    public static IEnumerator RunWhatAnimationShouldIBeHooks(BattleUnit unit, Action<string> onResult)
    {
        string animation = null;
        foreach (var status in StatusesOf(unit, "whatAnimationShouldIBe"))
            yield return Run(status, "whatAnimationShouldIBe", r => { if (r.Type == DataType.String) animation = r.String; }, unit);
        onResult(animation);
    }
}
