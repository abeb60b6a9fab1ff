/*
 * Routes a named hook event and its loosely typed argument array to four Lua hook stages. For each
 * stage it checks the argument count and each argument's runtime type, then calls into
 * LuaCoreHooks, LuaStatusHooks, LuaPassiveHooks or LuaEnemyHooks. Run builds one iterator that
 * walks the stages in a fixed order; each stage is a switch on the hook name that skips the call
 * when the count or a type does not match, so one call can reach some stages and not others. The
 * other public methods are request-and-reply pipelines: each starts a hook with a callback, waits
 * with WaitUntil until the callback has stored its result in a local, then hands the combined
 * value to onComplete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Central dispatcher for Lua hook events. Routes hook calls from C# scripts
/// to the appropriate Lua hook systems (core hooks → status hooks → passive hooks → enemy hooks).
/// </summary>
public static class LuaHookDispatcher
{
    /// <summary>
    /// Dispatch a Lua hook event by name. Runs core hooks, status hooks, passive hooks and enemy hooks in turn.
    /// </summary>
    public static IEnumerator Run(string hookName, params object[] args)
    {
        // Returns the InlineCoroutine.Run wrapper around the stage iterator; because RunStages is
        // an iterator method, no argument is checked and no hook runs until the returned
        // enumerator is first advanced.
        return InlineCoroutine.Run(RunStages(hookName, args));
    }

    /// <summary>
    /// Every stage receives the same hookName and the same args array, so a caller that wants one
    /// event to reach several stages must pass arguments in the shape each of those stages checks
    /// for; a stage whose checks fail ends without yielding anything and the next stage still runs.
    /// </summary>
    private static IEnumerator RunStages(string hookName, object[] args)
    {
        // Each stage's enumerator is yielded up rather than iterated here, so stepping into it is
        // left to whatever consumes this iterator, here through InlineCoroutine.Run.
        yield return RunCoreHooks(hookName, args);
        yield return RunStatusHook(hookName, args);
        yield return RunPassiveHook(hookName, args);
        yield return RunEnemyHook(hookName, args);
    }

    /// <summary>
    /// Core stage: cases that take units, actions or statuses build new BattleUnitLua, ActionLua
    /// and StatusLua wrappers before calling LuaCoreHooks, while the party cases pass their
    /// PartyMember unwrapped to LuaPartyHooks.
    /// </summary>
    private static IEnumerator RunCoreHooks(string hookName, object[] args)
    {
        // Names with no case here, such as onHitTaken, onStatusExpire or modifyTargets, fall out
        // of the switch and this stage ends without yielding or logging.
        switch (hookName)
        {
            case "onHit":
                // Core onHit takes exactly four arguments (attacker, target, int damage, bool
                // isPhysical), while the onHit cases of the status, passive and enemy stages
                // demand six, so a single call reaches the core hook only when its array has
                // length four and the other three only when it has length six.
                if (args.Length != 4) break;
                if (args[0] is not BattleUnit onHitAttacker) break;
                if (args[1] is not BattleUnit onHitTarget) break;
                // The type pattern matches only a boxed int: a damage passed as a long, short or
                // float, or a null, fails the check and the case breaks without calling the hook.
                if (args[2] is not int onHitDamage) break;
                if (args[3] is not bool onHitIsPhysical) break;
                // Wrappers are built fresh for every dispatch, so the Lua side gets new
                // BattleUnitLua objects around the same units on each call.
                yield return LuaCoreHooks.OnHit(
                    new BattleUnitLua(onHitAttacker), new BattleUnitLua(onHitTarget),
                    onHitDamage, onHitIsPhysical);
                break;
            case "onCrit":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onCritAttacker) break;
                if (args[1] is not BattleUnit onCritTarget) break;
                if (args[2] is not int onCritDamage) break;
                yield return LuaCoreHooks.OnCrit(
                    new BattleUnitLua(onCritAttacker), new BattleUnitLua(onCritTarget),
                    onCritDamage);
                break;
            case "onMiss":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit onMissAttacker) break;
                if (args[1] is not BattleUnit onMissTarget) break;
                yield return LuaCoreHooks.OnMiss(
                    new BattleUnitLua(onMissAttacker), new BattleUnitLua(onMissTarget));
                break;
            case "onDodge":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit onDodgeAttacker) break;
                if (args[1] is not BattleUnit onDodgeTarget) break;
                yield return LuaCoreHooks.OnDodge(
                    new BattleUnitLua(onDodgeAttacker), new BattleUnitLua(onDodgeTarget));
                break;
            case "onImmunity":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onImmunityAttacker) break;
                if (args[1] is not BattleUnit onImmunityTarget) break;
                // Unlike the passive, enemy and status onImmunity cases, the third argument is
                // optional here: anything that is not a StatusInstance, including null, becomes a
                // null StatusLua and the hook still runs, though the length must still be exactly
                // three.
                StatusLua onImmunityStatus = args[2] is StatusInstance impl ? new StatusLua(impl) : null;
                yield return LuaCoreHooks.OnImmunity(
                    new BattleUnitLua(onImmunityAttacker),
                    new BattleUnitLua(onImmunityTarget),
                    onImmunityStatus);
                break;
            case "onTurnStart":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit onTurnStartUnit) break;
                yield return LuaCoreHooks.OnTurnStart(new BattleUnitLua(onTurnStartUnit));
                break;
            case "onTurnEnd":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit onTurnEndUnit) break;
                yield return LuaCoreHooks.OnTurnEnd(new BattleUnitLua(onTurnEndUnit));
                break;
            case "onDeath":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit onDeathUnit) break;
                yield return LuaCoreHooks.OnDeath(new BattleUnitLua(onDeathUnit));
                break;
            case "onKill":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onKillKiller) break;
                if (args[1] is not BattleUnit onKillTarget) break;
                if (args[2] is not int onKillDamage) break;
                yield return LuaCoreHooks.OnKill(
                    new BattleUnitLua(onKillKiller), new BattleUnitLua(onKillTarget),
                    onKillDamage);
                break;
            case "onFatal":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onFatalKiller) break;
                if (args[1] is not BattleUnit onFatalTarget) break;
                if (args[2] is not int onFatalDamage) break;
                yield return LuaCoreHooks.OnFatal(
                    new BattleUnitLua(onFatalKiller), new BattleUnitLua(onFatalTarget),
                    onFatalDamage);
                break;
            case "onActionSelect":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit onActionSelectUnit) break;
                // Core onActionSelect requires a non-null ActionInstance and wraps it in
                // ActionLua, unlike onAllyHitTaken below, which tolerates a missing action.
                if (args[1] is not ActionInstance onActionSelectAct) break;
                yield return LuaCoreHooks.OnActionSelect(
                    new BattleUnitLua(onActionSelectUnit), new ActionLua(onActionSelectAct));
                break;
            case "onAllyAction":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onAllyActionAlly) break;
                if (args[1] is not BattleUnit onAllyActionOwner) break;
                if (args[2] is not ActionInstance onAllyActionAct) break;
                yield return LuaCoreHooks.OnAllyAction(
                    new BattleUnitLua(onAllyActionAlly), new BattleUnitLua(onAllyActionOwner),
                    new ActionLua(onAllyActionAct));
                break;
            case "onAllyDeath":
                // onAllyDeath checks a minimum length, so a third argument, the killer that the
                // enemy stage reads, is allowed here and simply ignored.
                if (args.Length < 2) break;
                if (args[0] is not BattleUnit allyDeathDead) break;
                if (args[1] is not BattleUnit allyDeathOwner) break;
                yield return LuaCoreHooks.OnAllyDeath(
                    new BattleUnitLua(allyDeathDead), new BattleUnitLua(allyDeathOwner));
                break;
            case "onAllyHitTaken":
                // The six slots are ally, owner, int damage, bool isPhysical, optional action and
                // string source; the action in slot 4 is read with as, so a missing or wrongly
                // typed action becomes null instead of breaking the case.
                if (args.Length != 6) break;
                if (args[0] is not BattleUnit onAllyHitTakenAlly) break;
                if (args[1] is not BattleUnit onAllyHitTakenOwner) break;
                if (args[2] is not int onAllyHitTakenDamage) break;
                if (args[3] is not bool onAllyHitTakenIsPhysical) break;
                // The source in slot 5 must be a non-null string; a null source skips the hook
                // even though a null action would not.
                if (args[5] is not string onAllyHitTakenSource) break;
                ActionInstance onAllyHitTakenAct = args[4] as ActionInstance;
                // ActionLua is built only for a non-null action, so the Lua side gets nil rather
                // than a wrapper around null.
                yield return LuaCoreHooks.OnAllyHitTaken(
                    new BattleUnitLua(onAllyHitTakenAlly), new BattleUnitLua(onAllyHitTakenOwner),
                    onAllyHitTakenDamage, onAllyHitTakenIsPhysical,
                    onAllyHitTakenAct != null ? new ActionLua(onAllyHitTakenAct) : null,
                    onAllyHitTakenSource);
                break;
            case "onReceiveHeal":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onReceiveHealUnit) break;
                if (args[1] is not BattleUnit onReceiveHealSrc) break;
                // The core heal amount must be a boxed float; an int amount passes the enemy and
                // status onReceiveHeal checks, which convert with Convert.ToSingle, but breaks
                // here and in the passive stage. The source in slot 1 must be a BattleUnit here,
                // whereas the passive and status stages also accept null.
                if (args[2] is not float onReceiveHealAmount) break;
                yield return LuaCoreHooks.OnReceiveHeal(
                    new BattleUnitLua(onReceiveHealUnit), new BattleUnitLua(onReceiveHealSrc),
                    onReceiveHealAmount);
                break;
            case "onInterrupt":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onInterruptAct) break;
                if (args[1] is not BattleUnit onInterruptVic) break;
                // onInterrupt and onInterrupted share the same three-slot shape of actor, victim
                // and action; only the hook that is called differs.
                if (args[2] is not ActionInstance onInterruptAction) break;
                yield return LuaCoreHooks.OnInterrupt(
                    new BattleUnitLua(onInterruptAct), new BattleUnitLua(onInterruptVic),
                    new ActionLua(onInterruptAction));
                break;
            case "onInterrupted":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onInterruptedAct) break;
                if (args[1] is not BattleUnit onInterruptedVic) break;
                if (args[2] is not ActionInstance onInterruptedAction) break;
                yield return LuaCoreHooks.OnInterrupted(
                    new BattleUnitLua(onInterruptedAct), new BattleUnitLua(onInterruptedVic),
                    new ActionLua(onInterruptedAction));
                break;
            case "onDefend":
                if (args.Length < 2) break;
                if (args[0] is not BattleUnit onDefendUnit) break;
                if (args[1] is not bool onDefendState) break;
                // onDefend also checks a minimum length, so any arguments after the unit and the
                // bool are ignored.
                yield return LuaCoreHooks.OnDefend(new BattleUnitLua(onDefendUnit), onDefendState);
                break;
            case "onRowChange":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onRowChangeUnit) break;
                // Both rows are plain boxed ints and keep their from-then-to order from slots 1
                // and 2.
                if (args[1] is not int onRowChangeFromRow) break;
                if (args[2] is not int onRowChangeToRow) break;
                yield return LuaCoreHooks.OnRowChange(
                    new BattleUnitLua(onRowChangeUnit), onRowChangeFromRow, onRowChangeToRow);
                break;
            case "onFloorStart":
                if (args.Length < 3) break;
                // foorsFloor, altStep and maxLvl must all be boxed ints and are passed in that
                // order; further arguments are ignored because the length check is a minimum of
                // three.
                if (args[0] is not int foorsFloor) break;
                if (args[1] is not int altStep) break;
                if (args[2] is not int maxLvl) break;
                yield return LuaCoreHooks.OnFloorStart(foorsFloor, altStep, maxLvl);
                break;
            case "onAllEnemiesDead":
                if (args.Length < 2) break;
                if (args[0] is not int onAeDFloor) break;
                if (args[1] is not int onAeDRoom) break;
                // Only the core stage has a case for onFloorStart and onAllEnemiesDead; the status
                // and enemy stages ignore these names and the passive stage's default branch
                // handles them.
                yield return LuaCoreHooks.OnAllEnemiesDead(onAeDFloor, onAeDRoom);
                break;
            case "onRoomCleared":
                if (args.Length != 1) break;
                // onRoomCleared takes exactly one int here and in the passive stage, whereas
                // onAllEnemiesDead above takes floor and room with a minimum of two.
                if (args[0] is not int onRoomClearedFloor) break;
                yield return LuaCoreHooks.OnRoomCleared(onRoomClearedFloor);
                break;
            case "onBattleEnd":
                if (args.Length != 1) break;
                if (args[0] is not bool onBattleEndVictory) break;
                yield return LuaCoreHooks.OnBattleEnd(onBattleEndVictory);
                break;
            case "onRecruit":
                if (args.Length != 1) break;
                if (args[0] is not PartyMember onRecMem) break;
                // onRecruit and onJobUnlock go to LuaPartyHooks with the raw PartyMember rather
                // than a Lua wrapper; passive onRecruit later receives the same member object.
                yield return LuaPartyHooks.OnRecruit(onRecMem);
                break;
            case "onJobUnlock":
                // The checks are written as one combined condition rather than a chain of breaks,
                // with the same effect: any mismatch skips the call. Only the core stage has a
                // case for onJobUnlock.
                if (args.Length == 2 && args[0] is PartyMember onJobUnlockMem &&
                    args[1] is string onJobUnlockId)
                    yield return LuaPartyHooks.OnJobUnlock(onJobUnlockMem, onJobUnlockId);
                break;
        }
    }

    /// <summary>
    /// Passive stage: calls LuaPassiveHooks with the raw BattleUnit, ActionInstance and
    /// StatusInstance objects, except modifyTargets, whose lists already hold BattleUnitLua
    /// wrappers.
    /// </summary>
    private static IEnumerator RunPassiveHook(string hookName, object[] args)
    {
        switch (hookName)
        {
            // onBattleApplyStatus is handled here and in the status stage with the same
            // three-argument shape, so one call with caster, target and StatusInstance reaches
            // both, the status hooks first.
            case "onBattleApplyStatus":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onBASCaster) break;
                if (args[1] is not BattleUnit onBASTarget) break;
                if (args[2] is not StatusInstance onBASInst) break;
                yield return LuaPassiveHooks.RunOnStatusBattleApplyHooks(onBASCaster, onBASTarget, onBASInst);
                break;
            case "onBattleStart":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit onBattleStartUnit) break;
                // onBattleStart is keyed by one unit here and in the status stage, while
                // onBattleEnd takes only the victory bool in every stage that handles it.
                yield return LuaPassiveHooks.RunBattleStartHooks(onBattleStartUnit);
                break;
            case "onBattleEnd":
                if (args.Length != 1) break;
                if (args[0] is not bool onBattleEndVictory) break;
                yield return LuaPassiveHooks.RunBattleEndHooks(onBattleEndVictory);
                break;
            case "onHit":
                // Passive onHit is the only onHit case that forwards slot 5, read with as string,
                // so a missing or non-string source arrives as null rather than skipping the hook;
                // the status and enemy onHit cases ignore that slot.
                if (args.Length != 6) break;
                if (args[0] is not BattleUnit ppHitAttacker) break;
                if (args[1] is not BattleUnit ppHitTarget) break;
                if (args[2] is not int ppHitDamage) break;
                if (args[3] is not bool ppHitIsPhysical) break;
                ActionInstance ppHitAction = args[4] as ActionInstance;
                yield return LuaPassiveHooks.RunOnHitHooks(ppHitAttacker, ppHitTarget,
                    ppHitDamage, ppHitIsPhysical, ppHitAction, args[5] as string);
                break;
            case "onHitTaken":
                if (args.Length != 6) break;
                if (args[0] is not BattleUnit victim) break;
                if (args[1] is not BattleUnit attacker) break;
                if (args[2] is not int damage) break;
                if (args[3] is not bool isPhysical) break;
                // onHitTaken, in contrast, requires slot 5 to be a non-null string. Source is
                // passed before action, in the same order as the status stage and the reverse of
                // the enemy stage.
                if (args[5] is not string source) break;
                ActionInstance action = args[4] as ActionInstance;
                yield return LuaPassiveHooks.RunOnHitTakenHooks(victim, attacker, damage, isPhysical, source, action);
                break;
            case "onCrit":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit ppCritAttacker) break;
                if (args[1] is not BattleUnit ppCritTarget) break;
                if (args[2] is not int ppCritDamage) break;
                yield return LuaPassiveHooks.RunOnCritHooks(
                    ppCritAttacker, ppCritTarget, ppCritDamage);
                break;
            case "onMiss":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit ppMissAttacker) break;
                if (args[1] is not BattleUnit ppMissTarget) break;
                yield return LuaPassiveHooks.RunOnMissHooks(ppMissAttacker, ppMissTarget);
                break;
            case "onDodge":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit ppDodgeAttacker) break;
                if (args[1] is not BattleUnit ppDodgeTarget) break;
                yield return LuaPassiveHooks.RunOnDodgeHooks(
                    ppDodgeAttacker, ppDodgeTarget);
                break;
            case "onImmunity":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit ppImmAttacker) break;
                if (args[1] is not BattleUnit ppImmTarget) break;
                // Passive onImmunity requires a real StatusInstance, so the null status that the
                // core stage tolerates makes this case break.
                if (args[2] is not StatusInstance ppImmStatus) break;
                yield return LuaPassiveHooks.RunOnImmunityHooks(
                    ppImmAttacker, ppImmTarget, ppImmStatus);
                break;
            case "onTurnStart":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit ppTurnStartUnit) break;
                yield return LuaPassiveHooks.RunTurnStartHooks(ppTurnStartUnit);
                break;
            case "onTurnEnd":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit ppTurnEndUnit) break;
                yield return LuaPassiveHooks.RunTurnEndHooks(ppTurnEndUnit);
                break;
            case "onDeath":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit ppDeathUnit) break;
                yield return LuaPassiveHooks.RunOnDeathHooks(ppDeathUnit);
                break;
            case "onKill":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit ppKillKiller) break;
                if (args[1] is not BattleUnit ppKillTarget) break;
                // The damage may be a boxed int, as the core stage needs, or a float. Both are
                // widened to float.
                if (args[2] is not int && args[2] is not float) break;
                // For example a boxed int 45 becomes 45f and a boxed float 12.5f stays 12.5f; a
                // boxed double or long fails the check above and never reaches this conversion.
                float ppKillDamage = Convert.ToSingle(args[2]);
                yield return LuaPassiveHooks.RunOnKillHooks(ppKillKiller, ppKillTarget, ppKillDamage);
                break;
            case "onFatal":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit ppFatalKiller) break;
                if (args[1] is not BattleUnit ppFatalTarget) break;
                // This has the same int-or-float rule as onKill.
                if (args[2] is not int && args[2] is not float) break;
                float ppFatalDamage = Convert.ToSingle(args[2]);
                yield return LuaPassiveHooks.RunOnFatalHooks(ppFatalKiller, ppFatalTarget, ppFatalDamage);
                break;
            case "onActionExecuted":
                if (args.Length != 1) break;
                if (args[0] is not ActionInstance ppActExecAction) break;
                // onActionExecuted and onPreExecute carry only the ActionInstance; the core and
                // enemy stages have no case for them.
                yield return LuaPassiveHooks.RunActionExecutedHooks(ppActExecAction);
                break;
            case "onPreExecute":
                if (args.Length != 1) break;
                if (args[0] is not ActionInstance ppPreExecAction) break;
                yield return LuaPassiveHooks.RunOnPreExecuteHooks(ppPreExecAction);
                break;
            case "onActionSelect":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit ppActSelectUnit) break;
                if (args[1] is not ActionInstance ppActSelectAction) break;
                yield return LuaPassiveHooks.RunOnActionSelectHooks(ppActSelectUnit, ppActSelectAction);
                break;
            case "onAllyAction":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit ppAllyActAlly) break;
                if (args[1] is not BattleUnit ppAllyActOwner) break;
                if (args[2] is not ActionInstance ppAllyActAction) break;
                yield return LuaPassiveHooks.RunOnAllyActionHooks(ppAllyActAlly, ppAllyActOwner, ppAllyActAction);
                break;
            case "onAllyDeath":
                if (args.Length < 2) break;
                if (args[0] is not BattleUnit ppAllyDeadUnit) break;
                if (args[1] is not BattleUnit ppAllyDeadOwner) break;
                yield return LuaPassiveHooks.RunOnAllyDeathHooks(ppAllyDeadUnit, ppAllyDeadOwner);
                break;
            case "onAllyHitTaken":
                if (args.Length != 6) break;
                if (args[0] is not BattleUnit ppAllyHitAlly) break;
                if (args[1] is not BattleUnit ppAllyHitOwner) break;
                if (args[2] is not int ppAllyHitDamage) break;
                if (args[3] is not bool ppAllyHitIsPhysical) break;
                if (args[5] is not string ppAllyHitSource) break;
                // As in the core case, a missing action in slot 4 arrives as null; the passive
                // runner is given source before action.
                ActionInstance ppAllyHitAct = args[4] as ActionInstance;
                yield return LuaPassiveHooks.RunOnAllyHitTakenHooks(ppAllyHitAlly, ppAllyHitOwner,
                    ppAllyHitDamage, ppAllyHitIsPhysical, ppAllyHitSource, ppAllyHitAct);
                break;
            case "onReceiveHeal":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit ppRecHealUnit) break;
                // A null source in slot 1 is allowed: the check breaks only on a non-null value of
                // the wrong type, and the as cast in the call then passes null through.
                if (args[1] != null && args[1] is not BattleUnit) break;
                // The amount must still be a boxed float here, unlike the status stage's
                // int-or-float check.
                if (args[2] is not float ppRecHealAmount) break;
                yield return LuaPassiveHooks.RunOnReceiveHealHooks(ppRecHealUnit, args[1] as BattleUnit, ppRecHealAmount);
                break;
            case "modifyTargets":
                if (args.Length != 4) break;
                if (args[0] is not BattleUnit ppMtSource) break;
                // Both lists must be exactly List<BattleUnitLua>; the same list instances are
                // handed on, not copies, so any change made to them is seen by the caller that
                // owns args, and the status stage's modifyTargets case received those same
                // instances earlier in the sequence.
                if (args[1] is not List<BattleUnitLua> ppMtTargets) break;
                if (args[2] is not ActionInstance ppMtAction) break;
                if (args[3] is not List<BattleUnitLua> ppMtCandidates) break;
                yield return LuaPassiveHooks.RunModifyTargets(
                    ppMtSource,
                    ppMtTargets,
                    ppMtAction,
                    ppMtCandidates);
                break;
            case "modifyTargeting":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit ppMTargetingSource) break;
                if (args[1] is not ActionInstance ppMTargetingAction) break;
                yield return LuaPassiveHooks.RunModifyTargeting(
                    ppMTargetingSource,
                    ppMTargetingAction);
                break;
            case "onInterrupt":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit ppInterruptAct) break;
                if (args[1] is not BattleUnit ppInterruptVic) break;
                if (args[2] is not ActionInstance ppInterruptAction) break;
                yield return LuaPassiveHooks.RunOnInterruptHooks(ppInterruptAct, ppInterruptVic, ppInterruptAction);
                break;
            case "onInterrupted":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit ppIntAct) break;
                if (args[1] is not BattleUnit ppIntVic) break;
                if (args[2] is not ActionInstance ppIntAction) break;
                yield return LuaPassiveHooks.RunOnInterruptedHooks(ppIntAct, ppIntVic, ppIntAction);
                break;
            case "onDefend":
                if (args.Length < 2) break;
                if (args[0] is not BattleUnit ppDefendUnit) break;
                if (args[1] is not bool ppDefendState) break;
                yield return LuaPassiveHooks.RunOnDefendHooks(ppDefendUnit, ppDefendState);
                break;
            case "onRowChange":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit ppRowChangeUnit) break;
                if (args[1] is not int ppRowChangeFromRow) break;
                if (args[2] is not int ppRowChangeToRow) break;
                yield return LuaPassiveHooks.RunOnRowChangeHooks(ppRowChangeUnit, ppRowChangeFromRow, ppRowChangeToRow);
                break;
            case "onGiveHeal":
                // onGiveHeal takes at least four arguments: healer, target, applied amount and
                // overheal, each amount accepted as a boxed int or float.
                if (args.Length < 4) break;
                if (args[0] is not BattleUnit ppGiveHealUnit) break;
                if (args[1] is not BattleUnit ppGiveHealTarget) break;
                if (args[2] is not int && args[2] is not float) break;
                if (args[3] is not int && args[3] is not float) break;
                // Ints are widened here, so an applied heal of 30 and an overheal of 5 reach the
                // runner as 30f and 5f.
                float giveHealAmount = Convert.ToSingle(args[2]);
                float giveHealOverHeal = Convert.ToSingle(args[3]);
                yield return LuaPassiveHooks.RunOnGiveHealHooks(ppGiveHealUnit, ppGiveHealTarget, giveHealAmount, giveHealOverHeal);
                break;
            case "onRecruit":
                if (args.Length != 1) break;
                if (args[0] is not PartyMember ppRecMem) break;
                yield return LuaPassiveHooks.RunOnRecruitHooks(ppRecMem);
                break;
            case "onRoomCleared":
                if (args.Length != 1) break;
                if (args[0] is not int onRoomClearedFloor) break;
                yield return LuaPassiveHooks.RunOnRoomClearedHooks(onRoomClearedFloor);
                break;
            // Every name without a passive case reaches this default, including names that only
            // the other stages handle, such as onFloorStart, onStatusExpire, onApplierTurn or
            // onShouldSkipInput, so dispatching one of those also logs this warning even when
            // another stage handled it.
            default:
                Debug.LogWarning($"[LuaHookDispatcher] Unrecognized passive hook: {hookName}");
                break;
        }
    }

    /// <summary>
    /// Enemy stage: most cases go through LuaEnemyHooks.RunHook, passing one BattleUnit first, then
    /// the hook name and already wrapped Lua arguments; onHit and onHitTaken use dedicated runners
    /// that take the raw objects.
    /// </summary>
    private static IEnumerator RunEnemyHook(string hookName, object[] args)
    {
        switch (hookName)
        {
            case "onHit":
                if (args.Length != 6) break;
                if (args[0] is not BattleUnit onHitAttacker) break;
                if (args[1] is not BattleUnit onHitTarget) break;
                if (args[2] is not int onHitDamage) break;
                if (args[3] is not bool onHitIsPhysical) break;
                ActionInstance action = args[4] as ActionInstance;
                // Enemy onHit passes the action but not the source in slot 5, which this case
                // never checks.
                yield return LuaEnemyHooks.RunOnHitHooks(
                    onHitAttacker, onHitTarget, onHitDamage, onHitIsPhysical, action);
                break;
            case "onHitTaken":
                if (args.Length != 6) break;
                if (args[0] is not BattleUnit onHitTakenVictim) break;
                if (args[1] is not BattleUnit onHitTakenAtt) break;
                if (args[2] is not int onHitTakenDamage) break;
                if (args[3] is not bool onHitTakenIsPhysical) break;
                if (args[5] is not string onHitTakenSource) break;
                ActionInstance hitTakenAction = args[4] as ActionInstance;
                yield return LuaEnemyHooks.RunOnHitTakenHooks(
                    onHitTakenVictim, onHitTakenAtt, onHitTakenDamage, onHitTakenIsPhysical,
                    hitTakenAction, onHitTakenSource);
                break;
            case "onCrit":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onCritAtt) break;
                if (args[1] is not BattleUnit onCritTarget) break;
                if (args[2] is not int onCritDamage) break;
                // The unit passed first to RunHook differs by case: the attacker for onCrit,
                // onMiss and onDodge, the killer for onKill and onFatal, the dead ally for
                // onAllyDeath, the receiver for onReceiveHeal and the healer for onGiveHeal.
                yield return LuaEnemyHooks.RunHook(
                    onCritAtt, "onCrit",
                    new BattleUnitLua(onCritAtt), new BattleUnitLua(onCritTarget), onCritDamage);
                break;
            case "onMiss":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit onMissAtt) break;
                if (args[1] is not BattleUnit onMissTarget) break;
                yield return LuaEnemyHooks.RunHook(
                    onMissAtt, "onMiss",
                    new BattleUnitLua(onMissAtt), new BattleUnitLua(onMissTarget));
                break;
            case "onDodge":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit onDodgeAtt) break;
                if (args[1] is not BattleUnit onDodgeTarget) break;
                yield return LuaEnemyHooks.RunHook(
                    onDodgeAtt, "onDodge",
                    new BattleUnitLua(onDodgeAtt), new BattleUnitLua(onDodgeTarget));
                break;
            case "onImmunity":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onImmunityAtt) break;
                if (args[1] is not BattleUnit onImmunityTarget) break;
                if (args[2] is not StatusInstance onImmunityStatus) break;
                yield return LuaEnemyHooks.RunHook(
                    onImmunityAtt, "onImmunity",
                    new BattleUnitLua(onImmunityAtt),
                    new BattleUnitLua(onImmunityTarget),
                    new StatusLua(onImmunityStatus));
                break;
            case "onTurnStart":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit onTurnStartUnit) break;
                yield return LuaEnemyHooks.RunHook(
                    onTurnStartUnit, "onTurnStart",
                    new BattleUnitLua(onTurnStartUnit));
                break;
            case "onTurnEnd":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit onTurnEndUnit) break;
                yield return LuaEnemyHooks.RunHook(
                    onTurnEndUnit, "onTurnEnd",
                    new BattleUnitLua(onTurnEndUnit));
                break;
            case "onDeath":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit onDeathUnit) break;
                yield return LuaEnemyHooks.RunHook(
                    onDeathUnit, "onDeath",
                    new BattleUnitLua(onDeathUnit));
                break;
            case "onKill":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onKillKiller) break;
                if (args[1] is not BattleUnit onKillTarget) break;
                // Enemy onKill and onFatal widen the damage to float as the passive stage does,
                // while onCrit above still requires a boxed int.
                if (args[2] is not int && args[2] is not float) break;
                float onKillDamage = Convert.ToSingle(args[2]);
                yield return LuaEnemyHooks.RunHook(
                    onKillKiller, "onKill",
                    new BattleUnitLua(onKillKiller), new BattleUnitLua(onKillTarget), onKillDamage);
                break;
            case "onFatal":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onFatalKiller) break;
                if (args[1] is not BattleUnit onFatalTarget) break;
                if (args[2] is not int && args[2] is not float) break;
                float onFatalDamage = Convert.ToSingle(args[2]);
                yield return LuaEnemyHooks.RunHook(
                    onFatalKiller, "onFatal",
                    new BattleUnitLua(onFatalKiller), new BattleUnitLua(onFatalTarget), onFatalDamage);
                break;
            case "onActionSelect":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit onActionSelectUnit) break;
                if (args[1] is not ActionInstance onActionSelectAct) break;
                yield return LuaEnemyHooks.RunHook(
                    onActionSelectUnit, "onActionSelect",
                    new BattleUnitLua(onActionSelectUnit), new ActionLua(onActionSelectAct));
                break;
            case "onAllyAction":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onAllyActionAlly) break;
                if (args[1] is not BattleUnit onAllyActionOwner) break;
                if (args[2] is not ActionInstance onAllyActionAct) break;
                yield return LuaEnemyHooks.RunHook(
                    onAllyActionAlly, "onAllyAction",
                    new BattleUnitLua(onAllyActionAlly), new BattleUnitLua(onAllyActionOwner),
                    new ActionLua(onAllyActionAct));
                break;
            case "onAllyDeath":
                if (args.Length < 2) break;
                if (args[0] is not BattleUnit allyDeathDead) break;
                if (args[1] is not BattleUnit allyDeathOwner) break;
                // Only this stage reads an optional third slot: the killer is taken when present
                // and of type BattleUnit, otherwise null, and it goes through BattleUnitLua.For
                // instead of the constructor used for the other two units.
                BattleUnit allyDeathKiller = args.Length >= 3 ? args[2] as BattleUnit : null;
                yield return LuaEnemyHooks.RunHook(
                    allyDeathDead, "onAllyDeath",
                    new BattleUnitLua(allyDeathDead), new BattleUnitLua(allyDeathOwner),
                    BattleUnitLua.For(allyDeathKiller));
                break;
            case "onAllyHitTaken":
                if (args.Length != 6) break;
                if (args[0] is not BattleUnit onAllyHitTakenAlly) break;
                if (args[1] is not BattleUnit onAllyHitTakenOwner) break;
                if (args[2] is not int onAllyHitTakenDamage) break;
                if (args[3] is not bool onAllyHitTakenIsPhysical) break;
                if (args[5] is not string onAllyHitTakenSource) break;
                ActionInstance onAllyHitTakenAct = args[4] as ActionInstance;
                yield return LuaEnemyHooks.RunHook(
                    onAllyHitTakenAlly, "onAllyHitTaken",
                    new BattleUnitLua(onAllyHitTakenAlly), new BattleUnitLua(onAllyHitTakenOwner),
                    onAllyHitTakenDamage, onAllyHitTakenIsPhysical,
                    onAllyHitTakenAct != null ? new ActionLua(onAllyHitTakenAct) : null,
                    onAllyHitTakenSource);
                break;
            case "onReceiveHeal":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onReceiveHealUnit) break;
                if (args[1] is not BattleUnit onReceiveHealSrc) break;
                // Enemy onReceiveHeal requires a non-null BattleUnit source like the core stage,
                // but accepts the amount as an int or a float like the status stage.
                if (args[2] is not int && args[2] is not float) break;
                float onReceiveHealAmount = Convert.ToSingle(args[2]);
                yield return LuaEnemyHooks.RunHook(
                    onReceiveHealUnit, "onReceiveHeal",
                    new BattleUnitLua(onReceiveHealUnit), new BattleUnitLua(onReceiveHealSrc),
                    onReceiveHealAmount);
                break;
            case "onGiveHeal":
                if (args.Length < 4) break;
                if (args[0] is not BattleUnit onGiveHealUnit) break;
                if (args[1] is not BattleUnit onGiveHealTarget) break;
                if (args[2] is not int && args[2] is not float) break;
                if (args[3] is not int && args[3] is not float) break;
                float onGiveHealAmount = Convert.ToSingle(args[2]);
                float onGiveHealOver = Convert.ToSingle(args[3]);
                yield return LuaEnemyHooks.RunHook(
                    onGiveHealUnit, "onGiveHeal",
                    new BattleUnitLua(onGiveHealUnit), new BattleUnitLua(onGiveHealTarget),
                    onGiveHealAmount, onGiveHealOver);
                break;
            case "onInterrupt":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onInterruptAct) break;
                if (args[1] is not BattleUnit onInterruptVic) break;
                if (args[2] is not ActionInstance onInterruptAction) break;
                yield return LuaEnemyHooks.RunHook(
                    onInterruptAct, "onInterrupt",
                    new BattleUnitLua(onInterruptAct), new BattleUnitLua(onInterruptVic),
                    new ActionLua(onInterruptAction));
                break;
            case "onInterrupted":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onInterruptedAct) break;
                if (args[1] is not BattleUnit onInterruptedVic) break;
                if (args[2] is not ActionInstance onInterruptedAction) break;
                yield return LuaEnemyHooks.RunHook(
                    onInterruptedAct, "onInterrupted",
                    new BattleUnitLua(onInterruptedAct), new BattleUnitLua(onInterruptedVic),
                    new ActionLua(onInterruptedAction));
                break;
            case "onDefend":
                if (args.Length < 2) break;
                if (args[0] is not BattleUnit onDefendUnit) break;
                if (args[1] is not bool onDefendState) break;
                yield return LuaEnemyHooks.RunHook(
                    onDefendUnit, "onDefend",
                    new BattleUnitLua(onDefendUnit), onDefendState);
                break;
            case "onRowChange":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit onRowChangeUnit) break;
                if (args[1] is not int onRowChangeFromRow) break;
                if (args[2] is not int onRowChangeToRow) break;
                yield return LuaEnemyHooks.RunHook(
                    onRowChangeUnit, "onRowChange",
                    new BattleUnitLua(onRowChangeUnit), onRowChangeFromRow, onRowChangeToRow);
                break;
            case "onBattleEnd":
                if (args.Length != 1) break;
                if (args[0] is not bool battleEndOnEnemyVictory) break;
                // The enemy onBattleEnd hook is run once for each entry of
                // BattleController.Instance.enemyUnits, one after another, each given only the
                // victory flag; the list is read when this case is reached, after the core, status
                // and passive onBattleEnd cases have been yielded.
                foreach (var enemy in BattleController.Instance.enemyUnits)
                    yield return LuaEnemyHooks.RunHook(
                        enemy, "onBattleEnd",
                        battleEndOnEnemyVictory);
                break;
        }
    }

    /// <summary>
    /// Status stage: runs second, after the core stage. It has no case for onDodge, onAllyDeath or
    /// onAllyHitTaken, and its last two cases also yield a result value back to whatever consumes
    /// the enumerator.
    /// </summary>
    private static IEnumerator RunStatusHook(string hookName, object[] args)
    {
        switch (hookName)
        {
            case "onBattleApplyStatus":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit caster) break;
                if (args[1] is not BattleUnit target) break;
                if (args[2] is not StatusInstance statusInst) break;
                yield return LuaStatusHooks.RunOnBattleApplyStatusHooks(caster, target, statusInst);
                break;
            case "onBattleApplyOtherStatus":
                if (args.Length != 4) break;
                if (args[0] is not BattleUnit bAoSCaster) break;
                if (args[1] is not BattleUnit bAoSTarget) break;
                if (args[2] is not StatusInstance bAoSInst) break;
                // The fourth argument is an Action<bool> callback handed straight to the status
                // hooks; BeforeApplyStatus calls the same runner, but here the result goes only to
                // the caller's callback, and the passive stage has no case for this name.
                if (args[3] is not Action<bool> bAoSCb) break;
                yield return LuaStatusHooks.RunOnBattleApplyOtherStatusHooks(bAoSCaster, bAoSTarget, bAoSInst, bAoSCb);
                break;
            case "onStatusExpire":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit eUnit) break;
                if (args[1] is not StatusInstance eInst) break;
                // onStatusExpire takes the unit and the expiring StatusInstance; no other stage
                // has a case for it.
                yield return LuaStatusHooks.RunOnStatusExpireHooks(eUnit, eInst);
                break;
            case "onBattleStart":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit bcUnit) break;
                yield return LuaStatusHooks.RunOnBattleStartHooks(bcUnit);
                break;
            case "onBattleEnd":
                if (args.Length != 1) break;
                if (args[0] is not bool endVictory) break;
                yield return LuaStatusHooks.RunOnBattleEndHooks(endVictory);
                break;
            case "onTurnStart":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit bdUnit) break;
                yield return LuaStatusHooks.RunOnTurnStartHooks(bdUnit);
                break;
            case "onTurnEnd":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit beUnit) break;
                yield return LuaStatusHooks.RunOnTurnEndHooks(beUnit);
                break;
            case "onApplierTurn":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit bfUnit) break;
                // onApplierTurn is likewise handled only by this stage, with a single BattleUnit.
                yield return LuaStatusHooks.RunOnApplierTurnHooks(bfUnit);
                break;
            case "onDeath":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit bgUnit) break;
                yield return LuaStatusHooks.RunOnDeathHooks(bgUnit);
                break;
            case "onKill":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit bhKiller) break;
                if (args[1] is not BattleUnit bhTarget) break;
                // Like the enemy stage, this accepts either int or float for this slot.
                if (args[2] is not int && args[2] is not float) break;
                float bhAmount = Convert.ToSingle(args[2]);
                yield return LuaStatusHooks.RunOnKillHooks(bhKiller, bhTarget, bhAmount);
                break;
            case "onFatal":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit fKiller) break;
                if (args[1] is not BattleUnit fTarget) break;
                if (args[2] is not int && args[2] is not float) break;
                float fAmount = Convert.ToSingle(args[2]);
                yield return LuaStatusHooks.RunOnFatalHooks(fKiller, fTarget, fAmount);
                break;
            case "onActionExecuted":
                if (args.Length != 1) break;
                if (args[0] is not ActionInstance aeAction) break;
                yield return LuaStatusHooks.RunOnActionExecutedHooks(aeAction);
                break;
            case "onPreExecute":
                if (args.Length != 1) break;
                if (args[0] is not ActionInstance peAction) break;
                yield return LuaStatusHooks.RunOnPreExecuteHooks(peAction);
                break;
            case "onActionSelect":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit saUnit) break;
                if (args[1] is not ActionInstance saAction) break;
                yield return LuaStatusHooks.RunOnActionSelectHooks(saUnit, saAction);
                break;
            case "onAllyAction":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit aaAlly) break;
                if (args[1] is not BattleUnit aaOwner) break;
                if (args[2] is not ActionInstance aaAction) break;
                yield return LuaStatusHooks.RunOnAllyActionHooks(aaAlly, aaOwner, aaAction);
                break;
            case "onReceiveHeal":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit rUnit) break;
                // Same null-tolerant source rule as the passive stage, but the amount may be an
                // int or a float, so a heal of 25 reaches the runner as 25f.
                if (args[1] != null && args[1] is not BattleUnit) break;
                if (args[2] is not int && args[2] is not float) break;
                float rAmount = Convert.ToSingle(args[2]);
                yield return LuaStatusHooks.RunOnReceiveHealHooks(rUnit, args[1] as BattleUnit, rAmount);
                break;
            case "onGiveHeal":
                if (args.Length < 4) break;
                if (args[0] is not BattleUnit gUnit) break;
                if (args[1] is not BattleUnit gTarget) break;
                if (args[2] is not int && args[2] is not float) break;
                if (args[3] is not int && args[3] is not float) break;
                float gApplied = Convert.ToSingle(args[2]);
                float gOver = Convert.ToSingle(args[3]);
                yield return LuaStatusHooks.RunOnGiveHealHooks(gUnit, gTarget, gApplied, gOver);
                break;
            case "onHit":
                if (args.Length != 6) break;
                if (args[0] is not BattleUnit hAttacker) break;
                if (args[1] is not BattleUnit hTarget) break;
                if (args[2] is not int hDamage) break;
                if (args[3] is not bool hIsPhysical) break;
                ActionInstance hAction = args[4] as ActionInstance;
                // Status onHit forwards the action, which may be null, but neither checks nor
                // forwards the source in slot 5.
                yield return LuaStatusHooks.RunOnHitHooks(hAttacker, hTarget, hDamage, hIsPhysical, hAction);
                break;
            case "onHitTaken":
                if (args.Length != 6) break;
                if (args[0] is not BattleUnit hVictim) break;
                if (args[1] is not BattleUnit hAtt) break;
                if (args[2] is not int hTakenDamage) break;
                if (args[3] is not bool hTakenPhysical) break;
                if (args[5] is not string hSource) break;
                ActionInstance hTakenAction = args[4] as ActionInstance;
                yield return LuaStatusHooks.RunOnHitTakenHooks(
                    hVictim,
                    hAtt,
                    hTakenDamage,
                    hTakenPhysical,
                    hSource,
                    hTakenAction);
                break;
            case "onCrit":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit cAttacker) break;
                if (args[1] is not BattleUnit cTarget) break;
                if (args[2] is not int cDamage) break;
                // Status onCrit keeps the boxed-int rule, while onKill and onFatal above accept an
                // int or a float.
                yield return LuaStatusHooks.RunOnCritHooks(cAttacker, cTarget, cDamage);
                break;
            case "onMiss":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit mAttacker) break;
                if (args[1] is not BattleUnit mTarget) break;
                yield return LuaStatusHooks.RunOnMissHooks(mAttacker, mTarget);
                break;
            case "onImmunity":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit iAttacker) break;
                if (args[1] is not BattleUnit iTarget) break;
                if (args[2] is not StatusInstance iStatus) break;
                yield return LuaStatusHooks.RunOnImmunityHooks(iAttacker, iTarget, iStatus);
                break;
            case "onInterrupt":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit iAct) break;
                if (args[1] is not BattleUnit iVic) break;
                if (args[2] is not ActionInstance iAction) break;
                yield return LuaStatusHooks.RunOnInterruptHooks(iAct, iVic, iAction);
                break;
            case "onInterrupted":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit iAct2) break;
                if (args[1] is not BattleUnit iVic2) break;
                if (args[2] is not ActionInstance iAction2) break;
                yield return LuaStatusHooks.RunOnInterruptedHooks(iAct2, iVic2, iAction2);
                break;
            case "onDefend":
                if (args.Length < 2) break;
                if (args[0] is not BattleUnit iUnit) break;
                if (args[1] is not bool iState) break;
                yield return LuaStatusHooks.RunOnDefendHooks(iUnit, iState);
                break;
            case "onRowChange":
                if (args.Length != 3) break;
                if (args[0] is not BattleUnit iUnit3) break;
                if (args[1] is not int iFromRow) break;
                if (args[2] is not int iToRow) break;
                yield return LuaStatusHooks.RunOnRowChangeHooks(iUnit3, iFromRow, iToRow);
                break;
            case "modifyTargeting":
                if (args.Length != 2) break;
                if (args[0] is not BattleUnit tUnit3) break;
                if (args[1] is not ActionInstance tActionTarg) break;
                // modifyTargeting and modifyTargets run here before the passive stage's cases of
                // the same name, with the same argument array.
                yield return LuaStatusHooks.RunModifyTargeting(
                    tUnit3,
                    tActionTarg);
                break;
            case "modifyTargets":
                if (args.Length != 4) break;
                if (args[0] is not BattleUnit tSource) break;
                if (args[1] is not List<BattleUnitLua> tTargets) break;
                if (args[2] is not ActionInstance tAction) break;
                if (args[3] is not List<BattleUnitLua> tCandidates) break;
                yield return LuaStatusHooks.RunModifyTargets(
                    tSource,
                    tTargets,
                    tAction,
                    tCandidates);
                break;
            case "onShouldSkipInput":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit siUnit) break;
                {
                    // skipResult starts false, so if no status hook reports true, false is what
                    // gets yielded.
                    bool skipResult = false;
                    // Results are OR-ed, so a single status asking to skip is enough to skip, and
                    // a later false never clears it, as in ShouldSkipInputSteps.
                    yield return LuaStatusHooks.RunOnShouldSkipInputHooks(siUnit, result => skipResult |= result);
                    // The result leaves as a yielded value rather than through a callback: a
                    // MoonSharp yield request wrapping one boolean. It is built only when the
                    // iterator resumes past the hook runner, so it reads skipResult as it stands
                    // then.
                    yield return MoonSharp.Interpreter.DynValue.NewYieldReq(new[]{MoonSharp.Interpreter.DynValue.NewBoolean(skipResult)});
                }
                break;
            case "whatAnimationShouldIBe":
                if (args.Length != 1) break;
                if (args[0] is not BattleUnit waUnit) break;
                {
                    // Each callback call assigns waAnimResult, so a later answer replaces an
                    // earlier one rather than combining with it.
                    string waAnimResult = null;
                    yield return LuaStatusHooks.RunWhatAnimationShouldIBeHooks(waUnit, result => waAnimResult = result);
                    // A null answer is yielded as MoonSharp Nil rather than as a string, so the
                    // consumer can tell no override from an empty name.
                    yield return MoonSharp.Interpreter.DynValue.NewYieldReq(new[]{waAnimResult != null ? MoonSharp.Interpreter.DynValue.NewString(waAnimResult) : MoonSharp.Interpreter.DynValue.Nil});
                }
                break;
        }
    }

    /// <summary>
    /// Run the outgoing damage modifier pipeline: core hooks → passive and status dealt-damage hooks → status and passive calculate-damage hooks.
    /// </summary>
    public static IEnumerator CalculateDamage(BattleUnitLua casterLua, BattleUnitLua targetLua,
        int rawDamage, bool isPhysical, Action<int> onComplete)
    {
        // The running total and callbacks live in CalculateDamageSteps; the int passed to
        // onComplete is the value left after all five steps.
        return InlineCoroutine.Run(CalculateDamageSteps(casterLua, targetLua, rawDamage, isPhysical, onComplete));
    }

    private static IEnumerator CalculateDamageSteps(BattleUnitLua casterLua, BattleUnitLua targetLua,
        int rawDamage, bool isPhysical, Action<int> onComplete)
    {
        // damage is a local shared by the five step callbacks: each callback overwrites it and the
        // next step starts from the updated value, so every step sees the result of the one
        // before.
        int damage = rawDamage;

        bool luaDone = false;
        // Each step follows the same pattern: a fresh flag, a call whose callback stores the new
        // damage and sets the flag, and a WaitUntil on that flag, so the pipeline does not move on
        // until the callback has run, however many frames that takes.
        yield return LuaCoreHooks.OnCalculateDamage(casterLua, targetLua, damage, isPhysical, newDmg => { damage = newDmg; luaDone = true; });
        // If the callback already fired while the hook enumerator was being run, the flag is
        // already true and the wait ends at its first check.
        yield return new UnityEngine.WaitUntil(() => luaDone);

        bool passiveModDone = false;
        // This step and the later ones pass casterLua.Source and targetLua.Source; the core step
        // above receives the Lua wrappers themselves.
        yield return LuaPassiveHooks.RunOnCalculateDamageDealtHooks(casterLua.Source, targetLua.Source, damage, isPhysical, newDmg => { damage = newDmg; passiveModDone = true; });
        yield return new UnityEngine.WaitUntil(() => passiveModDone);

        bool statusModDone = false;
        yield return LuaStatusHooks.RunOnCalculateDamageDealtHooks(casterLua.Source, targetLua.Source, damage, isPhysical, newDmg => { damage = newDmg; statusModDone = true; });
        yield return new UnityEngine.WaitUntil(() => statusModDone);

        bool statusCalcDone = false;
        yield return LuaStatusHooks.RunOnCalculateDamageHooks(casterLua.Source, targetLua.Source, damage, isPhysical, newDmg => { damage = newDmg; statusCalcDone = true; });
        yield return new UnityEngine.WaitUntil(() => statusCalcDone);

        bool passiveCalcDone = false;
        yield return LuaPassiveHooks.RunOnCalculateDamageHooks(casterLua.Source, targetLua.Source, damage, isPhysical, newDmg => { damage = newDmg; passiveCalcDone = true; });
        yield return new UnityEngine.WaitUntil(() => passiveCalcDone);

        // Tracing with rawDamage 100: if the core hook reports 120, the passive dealt hooks start
        // from 120; if they report 132 and no later step changes it, onComplete receives 132. A
        // step that reports back its input leaves damage as it was.
        onComplete(damage);
    }

    /// <summary>
    /// Run before-hit hooks and return the collected BeforeHitModifiers.
    /// </summary>
    public static IEnumerator BeforeHit(BattleUnitLua casterLua, BattleUnitLua targetLua,
        bool ignoreDefense, float critBonus, Action<LuaStatusHooks.BeforeHitModifiers> onComplete)
    {
        // Like the other public entry points, this returns the InlineCoroutine.Run wrapper around
        // a private Steps iterator, so nothing runs until the returned enumerator is advanced.
        return InlineCoroutine.Run(BeforeHitSteps(casterLua, targetLua, ignoreDefense, critBonus, onComplete));
    }

    private static IEnumerator BeforeHitSteps(BattleUnitLua casterLua, BattleUnitLua targetLua,
        bool ignoreDefense, float critBonus, Action<LuaStatusHooks.BeforeHitModifiers> onComplete)
    {
        // mods starts as the struct's default value and is replaced when the callback runs; the
        // wait below holds onComplete back until then.
        LuaStatusHooks.BeforeHitModifiers mods = default(LuaStatusHooks.BeforeHitModifiers);
        bool done = false;
        // ignoreDefense and critBonus go into the status runner unchanged; the only output this
        // method passes on is the modifiers struct given to onComplete.
        yield return LuaStatusHooks.RunBeforeHitHooks(casterLua.Source, targetLua.Source,
            ignoreDefense, critBonus, m => { mods = m; done = true; });
        yield return new UnityEngine.WaitUntil(() => done);
        onComplete(mods);
    }

    /// <summary>
    /// Run before-apply-status hooks and return whether the status should be canceled.
    /// </summary>
    public static IEnumerator BeforeApplyStatus(BattleUnitLua casterLua, BattleUnitLua targetLua,
        StatusInstance inst, Action<bool> onComplete)
    {
        return InlineCoroutine.Run(BeforeApplyStatusSteps(casterLua, targetLua, inst, onComplete));
    }

    private static IEnumerator BeforeApplyStatusSteps(BattleUnitLua casterLua, BattleUnitLua targetLua,
        StatusInstance inst, Action<bool> onComplete)
    {
        bool cancel = false;
        bool done = false;
        // The status result is assigned, not OR-ed, so cancel holds what the status callback
        // reported.
        yield return LuaStatusHooks.RunOnBattleApplyOtherStatusHooks(casterLua.Source, targetLua.Source, inst, r => { cancel = r; done = true; });
        yield return new UnityEngine.WaitUntil(() => done);
        bool passiveCancel = false;
        bool passiveDone = false;
        // The passive hooks run even when the status hooks have already asked to cancel, so both
        // sides see the attempted status.
        yield return LuaPassiveHooks.RunOnBattleApplyOtherStatusHooks(casterLua.Source, targetLua.Source, inst, r => { passiveCancel = r; passiveDone = true; });
        yield return new UnityEngine.WaitUntil(() => passiveDone);
        // Either side asking to cancel wins: status false with passive true gives true, status
        // true with passive false also gives true, and only both false lets the status through.
        cancel |= passiveCancel;
        onComplete(cancel);
    }

    /// <summary>
    /// Run shouldSkipInput hooks and return whether the unit's turn should be skipped.
    /// </summary>
    public static IEnumerator ShouldSkipInput(BattleUnit unit, Action<bool> onComplete)
    {
        return InlineCoroutine.Run(ShouldSkipInputSteps(unit, onComplete));
    }

    private static IEnumerator ShouldSkipInputSteps(BattleUnit unit, Action<bool> onComplete)
    {
        // skip starts false, so with no hook reporting true, onComplete receives false.
        bool skip = false;
        bool done = false;
        // Results are OR-ed, as in the onShouldSkipInput case, so a later false never clears a skip.
        yield return LuaStatusHooks.RunOnShouldSkipInputHooks(unit, result => { skip |= result; done = true; });
        yield return new UnityEngine.WaitUntil(() => done);
        onComplete(skip);
    }

    /// <summary>
    /// Run whatAnimationShouldIBe hooks and return the animation name (or null if no override).
    /// </summary>
    public static IEnumerator WhatAnimationShouldIBe(BattleUnit unit, Action<string> onComplete)
    {
        return InlineCoroutine.Run(WhatAnimationShouldIBeSteps(unit, onComplete));
    }

    private static IEnumerator WhatAnimationShouldIBeSteps(BattleUnit unit, Action<string> onComplete)
    {
        // Unlike the skip pipeline, the result is assigned, not combined, so a second callback
        // call would replace the first answer.
        string anim = null;
        bool done = false;
        yield return LuaStatusHooks.RunWhatAnimationShouldIBeHooks(unit, result => { anim = result; done = true; });
        yield return new UnityEngine.WaitUntil(() => done);
        onComplete(anim);
    }

    /// <summary>
    /// Runs a hook on the executor from the next frame on, so a crit's hook and sound fire after
    /// the hit that raised them has resolved rather than in the middle of it.
    /// </summary>
    public static void Defer(Func<IEnumerator> hook)
    {
        // The hook is not started here: Deferred is handed to LuaExecutor.Instance, and Defer
        // returns at once without waiting for it.
        LuaExecutor.Instance.Run(Deferred(hook));
    }

    private static IEnumerator Deferred(Func<IEnumerator> hook)
    {
        yield return null;
        // hook is invoked only after the first yield, so the enumerator it returns is created, and
        // any values it captures are read, when execution resumes rather than when Defer was
        // called.
        yield return hook();
    }
}
