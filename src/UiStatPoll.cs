using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The stats the battle HUD polls every frame (bars, turn list entries), read once per frame: a
/// value goes through the Lua combat rules or the stat stack on its first read in a frame and is
/// served from the frame's cache after that, however many widgets ask.
/// </summary>
public static class UiStatPoll
{
    static int cachedFrame = -1;
    static readonly Dictionary<(string, object, object), float> Cache = new Dictionary<(string, object, object), float>();

    public static float MaxHp(BattleUnit unit) => Read("maxhp", unit, null, () => unit.MaxHP);

    public static float MaxMp(BattlePlayer player) => Read("maxmp", player, null, () => player.MaxMP);

    public static float Speed(BattleUnit unit) => Read("speed", unit, null, () => LuaCombatRules.GetSpeedForUnit(unit));

    public static float ChargeTime(ActionInstance action) => Read("chargetime", action, null, () => LuaCombatRules.GetChargeTime(action));

    public static float ChargeSpeed(BattleUnit unit, ActionInstance action) =>
        Read("chargespeed", unit, action, () => LuaCombatRules.GetChargeSpeedForUnit(unit, action));

    static float Read(string stat, object a, object b, Func<float> compute)
    {
        if (Time.frameCount != cachedFrame)
        {
            Cache.Clear();
            cachedFrame = Time.frameCount;
        }
        var key = (stat, a, b);
        if (!Cache.TryGetValue(key, out float value)) Cache[key] = value = compute();
        return value;
    }
}
