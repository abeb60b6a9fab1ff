using System;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Combat rules read from Lua: stat formulas, crowd-control scaling and crits from the rules script
/// (core), and each action's charge time, cost, cast check and default targeting from the action's
/// own table. Speeds and stat ranges come from the stat definitions.
/// </summary>
public static class LuaCombatRules
{
    /// <summary>
    /// Base value of a stat before modifiers. A base stat is the member's stored value. A derived
    /// stat of an enemy is the value set on it; a party member's comes from
    /// core.evaluateStat(member, stat), or the stat's default when the script gives no number.
    /// </summary>
    public static float EvaluateStat(BaseMember member, string stat)
    {
        stat = stat.ToLowerInvariant();
        if (GameDatabase.Instance.GetCoreStat(stat) != null) return member.GetBaseStat(stat);
        if (member.IsEnemy()) return member.GetDerivedStat(stat);

        // Lua rule called by name: core.evaluateStat(member, statId) -> number
        DynValue result = LuaEnvironment.CallCore("evaluateStat", member, stat);
        if (result.Type == DataType.Number) return (float)result.Number;
        return GameDatabase.Instance.DerivedStatDb.Get(stat)?.defaultValue ?? 0f;
    }

    /// <summary>A battle unit's base value is its member's; battle modifiers are added on top by the unit.</summary>
    public static float EvaluateStat(BattleUnit unit, string stat) => EvaluateStat(unit.member, stat);

    /// <summary>Clamps to the stat's defined [min, max]; a stat with no definition is left as is.</summary>
    public static float ClampToStatRange(string stat, float value)
    {
        var core = GameDatabase.Instance.GetCoreStat(stat);
        if (core != null) return Mathf.Clamp(value, core.min, core.max);
        var derived = GameDatabase.Instance.DerivedStatDb.Get(stat);
        return derived != null ? Mathf.Clamp(value, derived.min, derived.max) : value;
    }

    /// <summary>
    /// Diminishing returns for crowd control: core.scaleCrowdControl(member, statusId, turns, resist)
    /// returns the turns that land and the resistance to store for next time. Without the rule the
    /// turns land unchanged.
    /// </summary>
    public static (float resist, int appliedTurns) ApplyCrowdControlScaling(BaseMember member, string statusId, int turns, float resist)
    {
        // Lua rule called by name: core.scaleCrowdControl(member, statusId, turns, resist) -> appliedTurns, newResist
        DynValue result = LuaEnvironment.CallCore("scaleCrowdControl", member, statusId, turns, resist);
        if (result.Type == DataType.Tuple && result.Tuple.Length >= 2)
            return ((float)result.Tuple[1].Number, (int)result.Tuple[0].Number);
        if (result.Type == DataType.Number)
            return (resist, (int)result.Number);
        return (resist, turns);
    }

    /// <summary>Whether a heal (or other check) crits: core.checkCrit(caster, target); never without the rule.</summary>
    public static bool CheckCrit(BattleUnitLua caster, BattleUnitLua target)
    {
        // Lua rule called by name: core.checkCrit(caster, target) -> bool
        return LuaEnvironment.CallCore("checkCrit", caster, target).CastToBool();
    }

    /// <summary>The action's onCanCast(action); an action without one can always be cast.</summary>
    public static bool EvaluateCanCast(BattlePlayer player, ActionInstance action)
    {
        DynValue fn = action.OnCanCast;
        if (fn == null || fn.Type != DataType.Function) return true;
        return LuaEnvironment.Call(fn, fn.Function.OwnerScript, action).CastToBool();
    }

    /// <summary>The action's getChargeTime(action), in turns of charging; 0 (instant) without one.</summary>
    public static float GetBaseChargeTime(ActionInstance action)
    {
        DynValue value = Resolve(action, action.GetChargeTime);
        return value.Type == DataType.Number ? (float)value.Number : 0f;
    }

    /// <summary>The base charge time as the caster's enemy script modifies it.</summary>
    public static float GetChargeTime(ActionInstance action)
    {
        float chargeTime = GetBaseChargeTime(action);
        return action.caster is BattleEnemy ? LuaEnemyHooks.ModifyChargeTime(action, new ActionLua(action), chargeTime) : chargeTime;
    }

    public static bool IsActionInstant(ActionInstance action) => GetChargeTime(action) <= 0f;

    /// <summary>Readiness gained per tick: the unit's final "speed".</summary>
    public static float GetSpeedForUnit(BattleUnit unit) => unit.GetFinalStat("speed");

    /// <summary>Charge gained per tick: the spell or combat-art charge speed for the action's type.</summary>
    public static float GetChargeSpeedForUnit(BattleUnit unit, ActionInstance action) =>
        unit.GetFinalStat(action.Type == ActionType.Spell ? "spellchargespeed" : "combatartchargespeed");

    /// <summary>The action table's "cost" (a number, or a function of the action); 0 without one.</summary>
    public static float GetCost(ActionInstance action)
    {
        DynValue value = Resolve(action, Field(action, "cost"));
        return value.Type == DataType.Number ? (float)value.Number : 0f;
    }

    /// <summary>The action table's "costType" ("mp" or "hp", or a function giving one); MP without one.</summary>
    public static ResourceType GetCostType(ActionInstance action)
    {
        DynValue value = Resolve(action, Field(action, "costType"));
        return value.Type == DataType.String && Enum.TryParse(value.String, true, out ResourceType type) ? type : ResourceType.MP;
    }

    /// <summary>The action table's "defaultTargeting" rule name, or null to keep the action's own.</summary>
    public static TargetingRule? GetDefaultTargeting(ActionInstance action)
    {
        DynValue value = Resolve(action, Field(action, "defaultTargeting"));
        return value.Type == DataType.String && Enum.TryParse(value.String, true, out TargetingRule rule) ? rule : null;
    }

    private static DynValue Field(ActionInstance action, string key)
    {
        Table table = action.Source is ActionHeader a ? a.Table : (action.Source as ConsumableHeader)?.Table;
        return table?.Get(key) ?? DynValue.Nil;
    }

    /// <summary>A function is called with the action; any other value is used as it is.</summary>
    private static DynValue Resolve(ActionInstance action, DynValue value)
    {
        if (value == null) return DynValue.Nil;
        return value.Type == DataType.Function ? LuaEnvironment.Call(value, value.Function.OwnerScript, action) : value;
    }
}
