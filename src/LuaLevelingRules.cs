using System.Collections.Generic;
using MoonSharp.Interpreter;

/// <summary>
/// Levels and job levels as the rules script defines them. Exp and JP are running totals; the
/// script gives the total needed to reach each level, and the rest is derived from those
/// thresholds here.
/// </summary>
public static class LuaLevelingRules
{
    private static int CallInt(string rule, params object[] args)
    {
        DynValue result = LuaEnvironment.CallCore(rule, args);
        return result.Type == DataType.Number ? (int)result.Number : 0;
    }

    /// <summary>Total Exp needed to reach level.</summary>
    // Lua rule called by name: core.getExpForLevel(member, level) -> number
    public static int GetExpForLevel(PartyMember member, int level) => CallInt("getExpForLevel", member, level);

    /// <summary>Exp between level and the next one (the width of that level's bar).</summary>
    public static int GetExpForNextLevel(PartyMember member, int level) =>
        GetExpForLevel(member, level + 1) - GetExpForLevel(member, level);

    /// <summary>The level a total of exp reaches, counting from level 1.</summary>
    public static int GetLvlForExp(PartyMember member, int exp)
    {
        int level = 1;
        while (GetExpForLevel(member, level + 1) <= exp)
            level++;
        return level;
    }

    /// <summary>Total JP needed to reach a job level.</summary>
    // Lua rule called by name: core.getJpForLevel(member, jobLevel) -> number
    public static int GetJpForLevel(PartyMember member, int jobLevel) => CallInt("getJpForLevel", member, jobLevel);

    public static int GetJpForNextLevel(PartyMember member, int jobLevel) =>
        GetJpForLevel(member, jobLevel + 1) - GetJpForLevel(member, jobLevel);

    /// <summary>The job level a total of jp reaches, counting from job level 1.</summary>
    public static int GetJlvlForJp(PartyMember member, int jp)
    {
        int jobLevel = 1;
        while (GetJpForLevel(member, jobLevel + 1) <= jp)
            jobLevel++;
        return jobLevel;
    }

    /// <summary>The rules for reaching a level (stat points and the like).</summary>
    // Lua rule called by name: core.onLevelUp(member, level)
    public static void OnLevelUp(PartyMember member, int level) => LuaEnvironment.CallCore("onLevelUp", member, level);

    // Lua rule called by name: core.onJobLevelUp(member, jobLevel)
    public static void OnJobLevelUp(PartyMember member, int jobLevel) => LuaEnvironment.CallCore("onJobLevelUp", member, jobLevel);

    /// <summary>Each member's share of a battle's Exp.</summary>
    // Lua rule called by name: core.getExpShare(member, total, partySize) -> number
    public static List<(PartyMember member, int xpAwarded)> DistributeExp(int total, List<PartyMember> party)
    {
        var result = new List<(PartyMember member, int xpAwarded)>();
        foreach (var member in party)
            result.Add((member, Share("getExpShare", member, total, party.Count)));
        return result;
    }

    /// <summary>Each member's share of a battle's JP.</summary>
    // Lua rule called by name: core.getJpShare(member, total, partySize) -> number
    public static List<(PartyMember member, int jpAwarded)> DistributeJp(int total, List<PartyMember> party)
    {
        var result = new List<(PartyMember member, int jpAwarded)>();
        foreach (var member in party)
            result.Add((member, Share("getJpShare", member, total, party.Count)));
        return result;
    }

    /// <summary>Without a share rule every member receives the whole award.</summary>
    private static int Share(string rule, PartyMember member, int total, int partySize)
    {
        DynValue result = LuaEnvironment.CallCore(rule, member, total, partySize);
        return result.Type == DataType.Number ? (int)result.Number : total;
    }
}
