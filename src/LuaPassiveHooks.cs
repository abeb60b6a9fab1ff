using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;

/// <summary>
/// Runs passives' Lua hooks. A passive answers a hook only after registering it (passive:registerHook
/// in its onApply). Every hook is called as fn(passive, ...) with the event's arguments in the
/// order of the C# method, on the passives of the member the event is about (the first unit or
/// member argument); party members also carry the run's key item effects. Modify* hooks return
/// the new number; a non-number keeps the value.
/// </summary>
public static class LuaPassiveHooks
{
    private static IEnumerable<PassiveInstance> PassivesOf(BaseMember member, string hook)
    {
        if (member == null) return Enumerable.Empty<PassiveInstance>();
        IEnumerable<PassiveInstance> passives = member.GetAllActivePassives();
        if (!member.IsEnemy() && ExpeditionState.Instance != null)
            passives = passives.Concat(ExpeditionState.Instance.GetActiveKeyItemRunEffects());
        return passives.Where(p => p.IsHookRegistered(hook) && p.GetHeader() != null).ToList();
    }

    private static DynValue Call(PassiveInstance passive, string hook, params object[] args)
    {
        var header = passive.GetHeader();
        return LuaEnvironment.Call(header.Table.Get(hook), header.Script, args.Prepend(passive).ToArray());
    }

    private static IEnumerator RunEach(BaseMember member, string hook, Action<DynValue> onResult, params object[] args)
    {
        foreach (var passive in PassivesOf(member, hook))
        {
            var header = passive.GetHeader();
            yield return LuaEnvironment.Run(header.Table.Get(hook), header.Script, onResult, args.Prepend(passive).ToArray());
        }
    }

    private static IEnumerator RunFor(BattleUnit unit, string hook, params object[] args) =>
        RunEach(unit?.member, hook, null, args.Prepend(unit).ToArray());

    private static float Modify(BaseMember member, string hook, float value, params object[] args)
    {
        foreach (var passive in PassivesOf(member, hook))
        {
            DynValue result = Call(passive, hook, args.Append(value).ToArray());
            if (result.Type == DataType.Number) value = (float)result.Number;
        }
        return value;
    }

    private static float ModifyUnit(BattleUnit unit, string hook, float value) => Modify(unit?.member, hook, value, unit);

    private static bool Decide(BaseMember member, string hook, bool value, params object[] args)
    {
        foreach (var passive in PassivesOf(member, hook))
        {
            DynValue result = Call(passive, hook, args.Append(value).ToArray());
            if (result.Type == DataType.Boolean) value = result.Boolean;
        }
        return value;
    }

    // --- Synchronous modifiers -------------------------------------------------------------

    public static float ModifyPower(BattleUnit unit, float power) => ModifyUnit(unit, "modifyPower", power);
    public static float ModifyItemPower(BattleUnit unit, float power) => ModifyUnit(unit, "modifyItemPower", power);
    public static float ModifyChargedPower(BattleUnit unit, float power) => ModifyUnit(unit, "modifyChargedPower", power);
    public static float ModifyInstantPower(BattleUnit unit, float power) => ModifyUnit(unit, "modifyInstantPower", power);
    public static float ModifyHitPower(BattleUnit unit, float power) => ModifyUnit(unit, "modifyHitPower", power);
    public static float ModifyCrit(BattleUnit unit, float damage) => ModifyUnit(unit, "modifyCrit", damage);
    public static float ModifyDamage(BattleUnit unit, float damage) => ModifyUnit(unit, "modifyDamage", damage);
    public static float ModifyHealing(BattleUnit unit, float amount) => ModifyUnit(unit, "modifyHealing", amount);

    /// <summary>Damage about to land on target, changed by the target's passives: fn(passive, target, attacker, damage).</summary>
    public static float ModifyDamageAgainst(BattleUnit target, BattleUnit attacker, float damage) =>
        Modify(target.member, "modifyDamageAgainst", damage, target, attacker);

    /// <summary>A heal about to land, changed by the target's passives; the healer may be nil.</summary>
    public static float ModifyHealReceived(BattleUnit target, BattleUnit healer, float amount) =>
        Modify(target.member, "modifyHealReceived", amount, target, healer);

    public static float ModifyCost(BattleUnit unit, ActionInstance action, float cost) =>
        Modify(unit.member, "modifyCost", cost, unit, action);

    /// <summary>The hook returns "mp" or "hp"; anything else keeps the type.</summary>
    public static ResourceType ModifyCostType(BattleUnit unit, ActionInstance action, ResourceType type)
    {
        foreach (var passive in PassivesOf(unit.member, "modifyCostType"))
        {
            DynValue result = Call(passive, "modifyCostType", unit, action, type);
            if (result.Type == DataType.String && Enum.TryParse(result.String, true, out ResourceType parsed)) type = parsed;
        }
        return type;
    }

    /// <summary>The amount actually paid for a cost; passives may lower or waive it.</summary>
    public static float SpendResource(BattleUnit unit, ActionInstance action, ResourceType type, float cost) =>
        Modify(unit.member, "spendResource", cost, unit, action, type);

    /// <summary>
    /// MP costs need that much MP; HP costs need more HP than the cost. Passives may then allow or
    /// forbid it: fn(passive, unit, action, type, cost, canPay) -> bool.
    /// </summary>
    public static bool CanPayCost(BattlePlayer player, ActionInstance action, ResourceType type, float cost)
    {
        bool canPay = type == ResourceType.MP ? player.CurrMP >= cost : player.CurrHP > cost;
        return Decide(player.member, "canPayCost", canPay, player, action, type, cost);
    }

    /// <summary>The job's verdict, which passives may overturn: fn(passive, member, equipment, canEquip) -> bool.</summary>
    public static bool CanEquip(PartyMember member, EquipmentJson equipment, bool jobCapability) =>
        Decide(member, "canEquip", jobCapability, member, equipment);

    public static int ModifyXpGain(PartyMember member, int xp) => (int)Modify(member, "modifyXpGain", xp, member);

    public static int ModifyJpGain(PartyMember member, int jp) => (int)Modify(member, "modifyJpGain", jp, member);

    /// <summary>Runs at once (not as a coroutine), after the level's rules.</summary>
    public static void RunOnLevelUpHooks(PartyMember member, int level)
    {
        foreach (var passive in PassivesOf(member, "onLevelUp"))
            Call(passive, "onLevelUp", member, level);
    }

    // --- Event hooks -----------------------------------------------------------------------

    public static IEnumerator RunBattleStartHooks(BattleUnit unit) => RunFor(unit, "onBattleStart");

    /// <summary>Every unit of the battle hears its end: fn(passive, unit, victory).</summary>
    public static IEnumerator RunBattleEndHooks(bool victory)
    {
        var units = BattleController.Instance.playerUnits.Cast<BattleUnit>().Concat(BattleController.Instance.enemyUnits).ToList();
        foreach (var unit in units)
            yield return RunFor(unit, "onBattleEnd", victory);
    }

    public static IEnumerator RunTurnStartHooks(BattleUnit unit) => RunFor(unit, "onTurnStart");
    public static IEnumerator RunTurnEndHooks(BattleUnit unit) => RunFor(unit, "onTurnEnd");
    public static IEnumerator RunOnDeathHooks(BattleUnit unit) => RunFor(unit, "onDeath");

    public static IEnumerator RunOnHitHooks(BattleUnit attacker, BattleUnit target, int damage, bool isCrit, ActionInstance action, string source) =>
        RunFor(attacker, "onHit", target, damage, isCrit, action, source);

    public static IEnumerator RunOnHitTakenHooks(BattleUnit victim, BattleUnit attacker, int damage, bool isCrit, string source, ActionInstance action) =>
        RunFor(victim, "onHitTaken", attacker, damage, isCrit, source, action);

    public static IEnumerator RunOnAllyHitTakenHooks(BattleUnit observer, BattleUnit ally, int damage, bool isCrit, string source, ActionInstance action) =>
        RunFor(observer, "onAllyHitTaken", ally, damage, isCrit, source, action);

    public static IEnumerator RunOnCritHooks(BattleUnit attacker, BattleUnit target, int damage) => RunFor(attacker, "onCrit", target, damage);
    public static IEnumerator RunOnMissHooks(BattleUnit attacker, BattleUnit target) => RunFor(attacker, "onMiss", target);
    public static IEnumerator RunOnDodgeHooks(BattleUnit dodger, BattleUnit attacker) => RunFor(dodger, "onDodge", attacker);

    public static IEnumerator RunOnImmunityHooks(BattleUnit target, BattleUnit applier, StatusInstance status) =>
        RunFor(target, "onImmunity", applier, status);

    public static IEnumerator RunOnKillHooks(BattleUnit killer, BattleUnit target, float overflow) => RunFor(killer, "onKill", target, overflow);
    public static IEnumerator RunOnFatalHooks(BattleUnit killer, BattleUnit target, float overflow) => RunFor(killer, "onFatal", target, overflow);

    public static IEnumerator RunActionExecutedHooks(ActionInstance action) => RunFor(action.caster, "onActionExecuted", action);
    public static IEnumerator RunOnPreExecuteHooks(ActionInstance action) => RunFor(action.caster, "onPreExecute", action);
    public static IEnumerator RunOnActionSelectHooks(BattleUnit unit, ActionInstance action) => RunFor(unit, "onActionSelect", action);

    public static IEnumerator RunOnAllyActionHooks(BattleUnit observer, BattleUnit actor, ActionInstance action) =>
        RunFor(observer, "onAllyAction", actor, action);

    public static IEnumerator RunOnAllyDeathHooks(BattleUnit observer, BattleUnit dead) => RunFor(observer, "onAllyDeath", dead);

    public static IEnumerator RunOnReceiveHealHooks(BattleUnit unit, BattleUnit healer, float amount) => RunFor(unit, "onReceiveHeal", healer, amount);

    public static IEnumerator RunOnGiveHealHooks(BattleUnit healer, BattleUnit target, float amount, float overheal) =>
        RunFor(healer, "onGiveHeal", target, amount, overheal);

    public static IEnumerator RunOnInterruptHooks(BattleUnit interrupter, BattleUnit victim, ActionInstance action) =>
        RunFor(interrupter, "onInterrupt", victim, action);

    public static IEnumerator RunOnInterruptedHooks(BattleUnit victim, BattleUnit interrupter, ActionInstance action) =>
        RunFor(victim, "onInterrupted", interrupter, action);

    public static IEnumerator RunOnDefendHooks(BattleUnit unit, bool isDefending) => RunFor(unit, "onDefend", isDefending);
    public static IEnumerator RunOnRowChangeHooks(BattleUnit unit, int fromRow, int toRow) => RunFor(unit, "onRowChange", fromRow, toRow);

    /// <summary>The applier's passives hear that it landed a status: fn(passive, applier, target, status).</summary>
    public static IEnumerator RunOnStatusBattleApplyHooks(BattleUnit applier, BattleUnit target, StatusInstance status) =>
        RunFor(applier, "onBattleApplyStatus", target, status);

    /// <summary>
    /// The target's passives may refuse a status about to land: fn(passive, applier, target, status)
    /// returning true cancels it. onCancel is called once with whether any passive cancelled.
    /// </summary>
    public static IEnumerator RunOnBattleApplyOtherStatusHooks(BattleUnit applier, BattleUnit target, StatusInstance status, Action<bool> onCancel)
    {
        bool cancel = false;
        yield return RunEach(target.member, "onBattleApplyOtherStatus", r => cancel |= r.CastToBool(), applier, target, status);
        onCancel(cancel);
    }

    /// <summary>Outgoing damage, changed by the attacker's passives; onResult is called once.</summary>
    public static IEnumerator RunOnCalculateDamageDealtHooks(BattleUnit attacker, BattleUnit target, int damage, bool isPhysical, Action<int> onResult) =>
        ChainDamage(attacker?.member, "onCalculateDamageDealt", attacker, target, damage, isPhysical, onResult);

    /// <summary>Incoming damage, changed by the target's passives; onResult is called once.</summary>
    public static IEnumerator RunOnCalculateDamageHooks(BattleUnit attacker, BattleUnit target, int damage, bool isPhysical, Action<int> onResult) =>
        ChainDamage(target?.member, "onCalculateDamage", attacker, target, damage, isPhysical, onResult);

    /// <summary>fn(passive, attacker, target, damage, isPhysical) -> number; each passive gets the damage the previous one left.</summary>
    private static IEnumerator ChainDamage(BaseMember member, string hook, BattleUnit attacker, BattleUnit target, int damage, bool isPhysical, Action<int> onResult)
    {
        foreach (var passive in PassivesOf(member, hook))
        {
            var header = passive.GetHeader();
            yield return LuaEnvironment.Run(header.Table.Get(hook), header.Script,
                r => { if (r.Type == DataType.Number) damage = (int)r.Number; }, passive, attacker, target, damage, isPhysical);
        }
        onResult(damage);
    }

    public static IEnumerator RunModifyTargeting(BattleUnit unit, ActionInstance action) => RunFor(unit, "modifyTargeting", action);

    /// <summary>
    /// fn(passive, source, targets, action, modified): both lists arrive as Lua tables the hook edits
    /// in place; filling modified replaces the action's targets.
    /// </summary>
    public static IEnumerator RunModifyTargets(BattleUnit source, List<BattleUnitLua> targets, ActionInstance action, List<BattleUnitLua> modified)
    {
        foreach (var passive in PassivesOf(source.member, "modifyTargets"))
        {
            var header = passive.GetHeader();
            yield return LuaEnvironment.RunTargetsHook(header.Table.Get("modifyTargets"), header.Script, passive, source, targets, action, modified);
        }
    }

    /// <summary>Party passives hear of a recruit: fn(passive, recruit).</summary>
    public static IEnumerator RunOnRecruitHooks(PartyMember recruit)
    {
        foreach (var member in ExpeditionState.Instance.party.PartyMembers.ToList())
            yield return RunEach(member, "onRecruit", null, recruit);
    }

    /// <summary>Party passives hear a room was cleared: fn(passive, roomIndex).</summary>
    public static IEnumerator RunOnRoomClearedHooks(int roomIndex)
    {
        foreach (var member in ExpeditionState.Instance.party.PartyMembers.ToList())
            yield return RunEach(member, "onRoomCleared", null, roomIndex);
    }
}
