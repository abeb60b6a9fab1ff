/*
 * Runs per-enemy Lua hooks registered on an enemy's EnemyMember, using that enemy's own script
 * rather than the shared core script. RunHook is the common path: it filters out non-enemies and
 * unregistered or non-function hooks, wraps engine objects for Lua and drives the call through
 * LuaExecutor. ModifyChargeTime instead calls its hook directly, so it can return a value to its
 * caller at once.
 */
using MoonSharp.Interpreter;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class LuaEnemyHooks
{
    /// <summary>
    /// Converts engine objects to their Lua wrapper types. Anything else, including values that are
    /// already wrappers, numbers, booleans, strings and null, is returned as it is.
    /// </summary>
    private static object WrapForLua(object obj)
    {
        switch (obj)
        {
            case BattleUnit unit:     return new BattleUnitLua(unit);
            case ActionInstance ac:   return new ActionLua(ac);
            case StatusInstance st:   return new StatusLua(st);
            case PassiveInstance pa:  return new PassiveLua(pa);
            default:                  return obj;
        }
    }

    public static IEnumerator RunHook(BattleUnit unit, string hookName, params object[] rawArgs)
    {
        // Only BattleEnemy units carry hooks; for any other unit the coroutine ends without
        // running anything.
        if (!(unit is BattleEnemy enemy)) yield break;
        
        EnemyMember member = enemy.enemyMember;
        if (!member.IsHookRegistered(hookName)) yield break;
        
        DynValue func = member.GetHookFunction(hookName);
        if (func.Type != DataType.Function) yield break;

        var script = member.enemyHeader.Script;
        
        DynValue[] luaArgs = rawArgs
            .Select(a => DynValue.FromObject(script, WrapForLua(a)))
            .ToArray();

        yield return LuaExecutor.Instance.RunLua(func, script, null, null, luaArgs);
    }

    /// <summary>
    /// onHit runs on the caster's hooks, while onHitTaken below runs on the target's. Both pass the
    /// units already as wrappers, which WrapForLua leaves unchanged.
    /// </summary>
    public static IEnumerator RunOnHitHooks(BattleUnit caster, BattleUnit target, int damage,
                                            bool isCrit, ActionInstance action)
    {
        yield return RunHook(caster, "onHit",
            new BattleUnitLua(caster), new BattleUnitLua(target),
            damage, isCrit, action != null ? new ActionLua(action) : null
        );
    }

    public static IEnumerator RunOnHitTakenHooks(BattleUnit caster, BattleUnit target, int damage,
                                                 bool isCrit, ActionInstance action, string hitType)
    {
        yield return RunHook(target, "onHitTaken",
            new BattleUnitLua(caster), new BattleUnitLua(target),
            damage, isCrit, action != null ? new ActionLua(action) : null, hitType
        );
    }

    /// Synchronous
    public static float ModifyChargeTime(ActionInstance action, ActionLua actionLua, float chargeTime)
    {
        // Every early exit and every failure returns the charge time unchanged, while a number
        // from the hook replaces it: a hook returning 0.5 for an input of 2.0 gives 0.5.
        if (!(action.caster is BattleEnemy enemy)) return chargeTime;
        EnemyMember member = enemy.enemyMember;
        if (member == null || !member.IsHookRegistered("modifyChargeTime"))
            return chargeTime;

        DynValue func = member.GetHookFunction("modifyChargeTime");
        if (func.Type != DataType.Function) return chargeTime;

        var script = member.enemyHeader.Script;
        try
        {
            DynValue result = script.Call(func,
                DynValue.FromObject(script, BattleUnitLua.For(enemy)),
                DynValue.FromObject(script, actionLua),
                DynValue.NewNumber(chargeTime));
            if (result.Type == DataType.Number)
                chargeTime = (float)result.Number;
        }
        catch (ScriptRuntimeException e)
        {
            // Only Lua runtime errors are caught and logged with the enemy ID; any other exception
            // propagates to the caller.
            Debug.LogError($"[LuaEnemyHooks] modifyChargeTime error in '{member.EnemyID}': {e.DecoratedMessage}");
        }
        return chargeTime;
    }
}
