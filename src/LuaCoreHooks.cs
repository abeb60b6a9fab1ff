/*
 * Forwards battle and dungeon events to optional handler functions on the global core table of the
 * shared core script, as coroutines the caller must drive. Each public method wraps its arguments
 * as Lua values and passes them, in a fixed order, to the handler named after the event. Most go
 * through SafeCall, which quietly skips handlers the script never defined. ModifyTargets and
 * OnCalculateDamage look their handlers up themselves because they also carry results back to C#,
 * through an output list or a callback. Every call ends up in LuaExecutor.RunLua, which runs the
 * handler as a Lua coroutine and logs script errors instead of throwing them.
 */
using System;
using MoonSharp.Interpreter;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class LuaCoreHooks
{
    /// <summary>
    /// Looks the handler up by name on the core table at every event, so a handler defined or
    /// replaced later by the script is picked up on the next call. It relies on the global core
    /// holding a table; a missing field comes back as nil.
    /// </summary>
    private static DynValue GetHook(string name)
    {
        return LuaEnvironment.Instance.CoreScript.Globals
            .Get("core").Table.Get(name);
    }

    /// <summary>
    /// Any non-function value, such as nil for an undefined handler, ends the coroutine without
    /// error. No completion callback is passed, so whatever the handler returns is discarded and
    /// only its side effects in Lua count.
    /// </summary>
    private static IEnumerator SafeCall(string hookName, params DynValue[] args)
    {
        var fn = GetHook(hookName);
        if (fn.Type != DataType.Function)
            yield break;
        var core = LuaEnvironment.Instance.CoreScript;
        yield return LuaExecutor.Instance.RunLua(fn, core, null, null, args);
    }

    public static IEnumerator OnHit(BattleUnitLua caster, BattleUnitLua target, int damage, bool isCrit)
    {
        yield return SafeCall("onHit",
            UserData.Create(caster),
            UserData.Create(target),
            DynValue.NewNumber(damage),
            DynValue.NewBoolean(isCrit));
    }

    public static IEnumerator OnMiss(BattleUnitLua caster, BattleUnitLua target)
    {
        yield return SafeCall("onMiss",
            UserData.Create(caster),
            UserData.Create(target));
    }

    public static IEnumerator OnDodge(BattleUnitLua dodger, BattleUnitLua attacker)
    {
        yield return SafeCall("onDodge",
            UserData.Create(dodger),
            UserData.Create(attacker));
    }

    public static IEnumerator OnImmunity(BattleUnitLua target, BattleUnitLua applier, StatusLua status)
    {
        // A null status is handed to Lua as nil explicitly instead of being wrapped, so the
        // handler can test its third argument against nil.
        DynValue statusArg = status != null ? UserData.Create(status) : DynValue.Nil;
        yield return SafeCall("onImmunity",
            UserData.Create(target),
            UserData.Create(applier),
            statusArg);
    }

    public static IEnumerator OnCrit(BattleUnitLua caster, BattleUnitLua target, int damage)
    {
        yield return SafeCall("onCrit",
            UserData.Create(caster),
            UserData.Create(target),
            DynValue.NewNumber(damage));
    }

    public static IEnumerator OnDeath(BattleUnitLua unit)
    {
        yield return SafeCall("onDeath",
            UserData.Create(unit));
    }

    public static IEnumerator OnKill(BattleUnitLua killer, BattleUnitLua target, int overflow)
    {
        yield return SafeCall("onKill",
            UserData.Create(killer),
            UserData.Create(target),
            DynValue.NewNumber(overflow));
    }

    public static IEnumerator OnFatal(BattleUnitLua killer, BattleUnitLua target, int overflow)
    {
        yield return SafeCall("onFatal",
            UserData.Create(killer),
            UserData.Create(target),
            DynValue.NewNumber(overflow));
    }

    public static IEnumerator OnTurnStart(BattleUnitLua unit)
    {
        yield return SafeCall("onTurnStart",
            UserData.Create(unit));
    }

    public static IEnumerator OnTurnEnd(BattleUnitLua unit)
    {
        yield return SafeCall("onTurnEnd",
            UserData.Create(unit));
    }

    public static IEnumerator OnActionSelect(BattleUnitLua unit, ActionLua action)
    {
        // As with the status above, a missing action reaches Lua as nil; the same pattern repeats
        // in every hook that carries an action.
        DynValue actionArg = action != null ? UserData.Create(action) : DynValue.Nil;
        yield return SafeCall("onActionSelect",
            UserData.Create(unit),
            actionArg);
    }

    public static IEnumerator OnAllyAction(BattleUnitLua unit, BattleUnitLua ally, ActionLua action)
    {
        DynValue actionArg = action != null ? UserData.Create(action) : DynValue.Nil;
        yield return SafeCall("onAllyAction",
            UserData.Create(unit),
            UserData.Create(ally),
            actionArg);
    }

    public static IEnumerator OnAllyDeath(BattleUnitLua observer, BattleUnitLua dead)
    {
        yield return SafeCall("onAllyDeath",
            UserData.Create(observer),
            UserData.Create(dead));
    }

    public static IEnumerator OnAllyHitTaken(BattleUnitLua observer, BattleUnitLua ally, int damage, bool isCrit, ActionLua action, string hitType)
    {
        DynValue actionArg = action != null ? UserData.Create(action) : DynValue.Nil;
        yield return SafeCall("onAllyHitTaken",
            UserData.Create(observer),
            UserData.Create(ally),
            DynValue.NewNumber(damage),
            DynValue.NewBoolean(isCrit),
            actionArg,
            DynValue.NewString(hitType));
    }

    /// <summary>
    /// The heal amount keeps its fraction here, unlike the integer damage values passed by the hit
    /// hooks.
    /// </summary>
    public static IEnumerator OnReceiveHeal(BattleUnitLua unit, BattleUnitLua healer, float amount)
    {
        yield return SafeCall("onReceiveHeal",
            UserData.Create(unit),
            UserData.Create(healer),
            DynValue.NewNumber(amount));
    }

    public static IEnumerator OnInterrupt(BattleUnitLua interrupter, BattleUnitLua interrupted, ActionLua action)
    {
        DynValue actionArg = action != null ? UserData.Create(action) : DynValue.Nil;
        yield return SafeCall("onInterrupt",
            UserData.Create(interrupter),
            UserData.Create(interrupted),
            actionArg);
    }

    public static IEnumerator OnInterrupted(BattleUnitLua interrupted, BattleUnitLua interrupter, ActionLua action)
    {
        DynValue actionArg = action != null ? UserData.Create(action) : DynValue.Nil;
        yield return SafeCall("onInterrupted",
            UserData.Create(interrupted),
            UserData.Create(interrupter),
            actionArg);
    }

    /// <summary>
    /// Lets the Lua modifyTargets handler rewrite a target list, with the result delivered through
    /// modifiedTargetsOut, which the caller supplies and owns. The handler receives the caster, a
    /// fresh Lua array of the original targets, the flags and the output list, the last two
    /// converted by DynValue.FromObject.
    /// </summary>
    public static IEnumerator ModifyTargets(BattleUnitLua caster, List<BattleUnitLua> originalTargets, Table flags, List<BattleUnitLua> modifiedTargetsOut)
    {
        var fn = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get("modifyTargets");
        // With no handler defined, the method returns before touching modifiedTargetsOut, so the
        // caller's list keeps whatever it already held.
        if (fn.Type != DataType.Function)
            yield break;
        
        var core = LuaEnvironment.Instance.CoreScript;
        var luaCaster = UserData.Create(caster);
        
        
        // Create Lua table from original targets
        var luaOriginals = DynValue.NewTable(core);
        // Append adds at the end of the array part, so the originals land at Lua indices 1 to n in
        // list order; an empty list gives an empty table.
        foreach (var target in originalTargets)
        {
            luaOriginals.Table.Append(UserData.Create(target));
        }
        
        var luaFlags = DynValue.FromObject(core, flags);
        var luaOut = DynValue.FromObject(core, modifiedTargetsOut);
        
        yield return LuaExecutor.Instance.RunLua(fn, core, null, null, luaCaster, luaOriginals, luaFlags, luaOut);
        
        // Copy back what Lua placed in the output table
        var fromOut = luaOut.ToObject<List<BattleUnitLua>>();
        // When the converted output is non-null, the list is cleared and refilled from it, so it
        // then matches what Lua left in the output value.
        if (fromOut != null)
        {
            modifiedTargetsOut.Clear();
            modifiedTargetsOut.AddRange(fromOut);
        }
        
        // Read back the modified targets directly from the table
        var modified = luaOriginals.ToObject<List<BattleUnitLua>>();
        if (modified != null && modified.Count > 0)
            modifiedTargetsOut.AddRange(modified);
    }

    public static IEnumerator OnCalculateDamage(BattleUnitLua caster, BattleUnitLua target, int rawDamage, bool isPhysical, Action<int> onResult)
    {
        // Asks the Lua calculateDamageTaken handler for the final damage and reports it through
        // onResult, which is called exactly once on every path.
        var damageFn = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get("calculateDamageTaken");
        
        if (damageFn.Type != DataType.Function)
        {
            // Without a handler the raw damage passes through unchanged, and the caller receives
            // it synchronously before this coroutine ends.
            onResult(rawDamage);
            yield break;
        }

        DynValue casterArg = UserData.Create(caster);
        DynValue targetArg = UserData.Create(target);
        DynValue rawArg = DynValue.NewNumber(rawDamage);
        DynValue physArg = DynValue.NewBoolean(isPhysical);

        yield return LuaExecutor.Instance.RunLua(damageFn, LuaEnvironment.Instance.CoreScript, (r) =>
        {
            // RunLua completes with nil after a script error, and any non-number return is treated
            // the same way, so both fall back to rawDamage. A number is truncated toward zero by
            // the int cast: 12.9 becomes 12 and -0.5 becomes 0.
            int finalDamage = (r.Type == DataType.Number) ? (int)r.Number : rawDamage;
            onResult(finalDamage);
        }, null, casterArg, targetArg, rawArg, physArg);
    }

    public static IEnumerator OnDefend(BattleUnitLua unit, bool isDefending)
    {
        yield return SafeCall("onDefend",
            UserData.Create(unit),
            DynValue.NewBoolean(isDefending));
    }

    public static IEnumerator OnRowChange(BattleUnitLua unit, int fromRow, int toRow)
    {
        yield return SafeCall("onRowChange",
            UserData.Create(unit),
            DynValue.NewNumber(fromRow),
            DynValue.NewNumber(toRow));
    }

    /// <summary>
    /// Floor and room events carry no units, only Lua numbers in the order shown.
    /// </summary>
    public static IEnumerator OnFloorStart(int floor, int width, int height)
    {
        yield return SafeCall("onFloorStart",
            DynValue.NewNumber(floor),
            DynValue.NewNumber(width),
            DynValue.NewNumber(height));
    }

    public static IEnumerator OnAllEnemiesDead(int width, int height)
    {
        yield return SafeCall("onAllEnemiesDead",
            DynValue.NewNumber(width),
            DynValue.NewNumber(height));
    }

        public static IEnumerator OnRoomCleared(int roomIndex)
        {
            yield return SafeCall("onRoomCleared",
                DynValue.NewNumber(roomIndex));
        }

        public static IEnumerator OnBattleEnd(bool victory)
        {
            yield return SafeCall("onBattleEnd",
                DynValue.NewBoolean(victory));
        }
}
