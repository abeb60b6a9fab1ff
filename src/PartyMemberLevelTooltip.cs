using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using TMPro;

public class PartyMemberLevelTooltip : PartyMemberTooltipBase
{
    // Show the EXP still needed to reach the next level, counting only the EXP
    // earned since the current level was reached. Negative values are clamped to zero.
    protected override string GetTooltipText()
    {
        PartyMember member = entry?.partyMember;
        if (member == null)
            return "";

        // EXP is treated as a running total, and only the part earned past this level's threshold
        // counts toward the next level.
        int thisLevelExp = LuaLevelingRules.GetExpForLevel(member, member.Level);
        int nextLevelExp = LuaLevelingRules.GetExpForNextLevel(member, member.Level);
        // For example, with Exp 250, 200 for this level and 80 for the next, 80 - 50 = 30 EXP
        // remain.
        int expNeeded = nextLevelExp - (member.Exp - thisLevelExp);
        if (expNeeded < 0) expNeeded = 0;

        return $"{expNeeded} EXP to next level";
    }
}
