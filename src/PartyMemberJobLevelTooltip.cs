using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using TMPro;

public class PartyMemberJobLevelTooltip : PartyMemberTooltipBase
{
    // Show the JP still needed to reach the next job level, counting only the JP
    // earned since the current job level was reached. Negative values are clamped to zero.
    protected override string GetTooltipText()
    {
        PartyMember member = entry?.partyMember;
        var currentJob = member?.currentJob;
        if (currentJob == null)
            return "";

        // JP is treated as a running total, so progress is the amount earned past this level's
        // threshold.
        int thisLevelJp = LuaLevelingRules.GetJpForLevel(member, currentJob.jobLevel);
        int nextLevelJp = LuaLevelingRules.GetJpForNextLevel(member, currentJob.jobLevel);
        // For example, with 120 JP held, 100 needed to reach this level and 50 for the next, 50 -
        // (120 - 100) = 30 JP remain.
        int jpNeeded = nextLevelJp - (currentJob.jobPoints - thisLevelJp);
        if (jpNeeded < 0) jpNeeded = 0;

        return $"{jpNeeded} JP to next job level";
    }
}
