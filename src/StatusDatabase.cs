/*
 * Loads status assets and collects stat modifiers from every status on a member through each
 * status's onCalculateStat Lua function, tagging each one "status:" plus the status id. Unlike the
 * passive path, Lua runtime errors are caught per status, values must be Lua numbers, keys match
 * case-insensitively, and unknown keys are ignored.
 */
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatusDatabase : LuaAssetDatabase<StatusJson, StatusHeader>
{
    public override string RootPath => "StreamingAssets/Data/Statuses";
    protected override string Scope => "status";

    protected override StatusHeader CreateHeader(StatusJson json, Script script, Table table) =>
        new(json, script, table);

    public static List<StatModifier> GetStatusDynamicStatModifiers(BaseMember member, string statId)
    {
        List<StatModifier> modifiers = new List<StatModifier>();

        foreach (StatusInstance status in member.AllStatuses.Values)
        {
            StatusHeader header = status.Header;
            if (header == null) continue;

            DynValue luaFunc = header.Table?.Get("onCalculateStat");
            if (luaFunc == null || luaFunc.Type != DataType.Function) continue;

            Script script = header.Script;

            // The plain member proxy is always used, never a party-specific, enemy-specific or
            // battle unit proxy.
            DynValue unitArg = DynValue.FromObject(script, new UnitMemberLua(member));
            DynValue statArg = DynValue.NewString(statId);
            DynValue statusArg = DynValue.FromObject(script, new StatusLua(status));

            DynValue result;
            try
            {
                result = script.Call(luaFunc, unitArg, statArg, statusArg);
            }
            catch (ScriptRuntimeException ex)
            {
                // Only Lua runtime errors are caught; the failing status is skipped and the others
                // still contribute.
                Debug.LogError($"[GetStatusDynamicStatModifiers] Lua error in onCalculateStat for status '{header.Id}': {ex.Message}");
                continue;
            }

            if (result.Type != DataType.Table) continue;

            foreach (TablePair pair in result.Table.Pairs)
            {
                if (pair.Key.Type != DataType.String) continue;
                string modifierType = pair.Key.String;

                // A string value such as "5" is skipped here, even though the passive path would
                // parse it.
                if (pair.Value.Type != DataType.Number) continue;
                float value = (float)pair.Value.Number;

                StatModifierType type;
                // For example, {Flat = 2, PERCENT = 10, foo = 1} gives Flat 2 and Percent 10, and
                // foo is dropped.
                if (modifierType.Equals("flat", StringComparison.OrdinalIgnoreCase))
                    type = StatModifierType.Flat;
                else if (modifierType.Equals("percent", StringComparison.OrdinalIgnoreCase))
                    type = StatModifierType.Percent;
                else if (modifierType.Equals("multiplier", StringComparison.OrdinalIgnoreCase))
                    type = StatModifierType.Multiplier;
                else continue;

                modifiers.Add(new StatModifier(statId, value, type, $"status:{header.Id}"));
            }
        }

        return modifiers;
    }
}
