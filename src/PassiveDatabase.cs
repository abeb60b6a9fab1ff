/*
 * Loads passive assets and turns passives into stat modifiers. For a member it gathers the active
 * passives and, for non-enemies only, appends the expedition's key item run effects. It calls each
 * passive's onCalculateStat Lua function with a unit proxy, the stat id and a passive proxy. Each
 * numeric entry in the returned table becomes a StatModifier tagged "passive:" plus the passive
 * id. The two public overloads differ only in whether a battle unit proxy stands in for the member
 * proxy.
 */
using MoonSharp.Interpreter;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class PassiveDatabase : LuaAssetDatabase<PassiveJson, PassiveHeader>
{
    public override string RootPath => "StreamingAssets/Data/Passives";
    protected override string Scope => "passive";

    protected override PassiveHeader CreateHeader(PassiveJson json, Script script, Table table) =>
        new(json, script, table);

    // Yields passives in priority order (unit-owned passives first, key item effects last)
    private static IEnumerable<PassiveInstance> WithKeyItemRunEffects(BaseMember member)
    {
        IEnumerable<PassiveInstance> passives = member.GetAllActivePassives();
        // Enemies never receive key item run effects.
        if (member.IsEnemy()) return passives;

        IEnumerable<PassiveInstance> keyItemEffects = ExpeditionState.Instance?.GetActiveKeyItemRunEffects();
        return keyItemEffects != null
            ? passives.Concat(keyItemEffects)
            : passives;
    }

    // Member-level passives only
    public static List<StatModifier> GetDynamicStatModifiers(BaseMember member, string statId)
    {
        return GetDynamicStatModifiers(
            passives: WithKeyItemRunEffects(member),
            statId: statId,
            partyMember: member,
            battleUnit: null);
    }

    // Includes BattleUnit-level passives
    public static List<StatModifier> GetDynamicStatModifiers(
        BaseMember member,
        string statId,
        BattleUnit unit)
    {
        return GetDynamicStatModifiers(
            passives: WithKeyItemRunEffects(member),
            statId: statId,
            partyMember: member,
            battleUnit: unit);
    }

    private static UnitMemberLua CreateUnitMemberLua(BaseMember member)
    {
        if (member is PartyMember pm) return new PartyMemberLua(pm);
        if (member is EnemyMember em) return new EnemyMemberLua(em);
        return new UnitMemberLua(member);
    }

    // One function, handles both cases
    private static List<StatModifier> GetDynamicStatModifiers(
        IEnumerable<PassiveInstance> passives,
        string statId,
        BaseMember partyMember,
        BattleUnit battleUnit)
    {
        List<StatModifier> modifiers = new();

        foreach (PassiveInstance passive in passives)
        {
            PassiveHeader header = passive.GetHeader();
            if (header == null) continue;

            DynValue luaFunc = header.Table?.Get("onCalculateStat");
            if (luaFunc == null || luaFunc.Type != DataType.Function) continue;

            // Pick the right proxy
            UnitMemberLua memberLua = CreateUnitMemberLua(partyMember);
            // A battle unit, when given, replaces the member proxy; the cast follows IsEnemy, so
            // IsEnemy must match the unit's actual type or the cast throws.
            object unitLua = battleUnit != null
                ? battleUnit.IsEnemy
                    ? (object)new BattleEnemyLua((BattleEnemy)battleUnit)
                    : new BattlePlayerLua((BattlePlayer)battleUnit)
                : memberLua;

            // There is no catch here, so a Lua error ends the whole collection and reaches the
            // caller.
            DynValue result = header.Script.Call(luaFunc,
                unitLua,
                statId,
                new PassiveLua(passive));

            if (result.Type != DataType.Table) continue;

            foreach (TablePair pair in result.Table.Pairs)
            {
                if (pair.Key.Type != DataType.String) continue;
                string modifierType = pair.Key.String;

                // The value is parsed from its string form with invariant culture; entries that do
                // not parse are skipped.
                if (!float.TryParse(pair.Value.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float value)) continue;

                // The match is case-sensitive and any key other than "flat" or "multiplier"
                // becomes Percent, so {flat = 5, bonus = 10} gives Flat 5 and Percent 10.
                StatModifierType type = modifierType == "flat"
                    ? StatModifierType.Flat
                    : StatModifierType.Percent;

                if (modifierType == "multiplier")
                    type = StatModifierType.Multiplier;

                modifiers.Add(new StatModifier(
                    statId,
                    value,
                    type,
                    $"passive:{passive.passiveId}"));
            }
        }

        return modifiers;
    }
}
