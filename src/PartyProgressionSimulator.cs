using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds a party as it would stand after clearing a number of map floors, for checks that need a
/// grown party without playing the floors: each floor pays the average EXP and JP of its normal
/// fights, shared out and levelled up as a won battle does. Jobs not given are drawn from the run's
/// Job stream, so a seed repeats the party.
/// </summary>
public static class PartyProgressionSimulator
{
    public static Party CreatePartyThroughFloor(int floor, int size = 4, IList<string> jobIds = null)
    {
        List<string> jobs = jobIds?.ToList() ?? GameDatabase.Instance.GetAll<JobJson>().Select(j => j.id).ToList();
        var party = new Party();
        for (int i = 0; i < size; i++)
        {
            string jobId = jobIds != null ? jobs[i % jobs.Count] : jobs[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, jobs.Count)];
            PartyMember member = PartyMemberGenerator.CreatePartyMemberWithDefaultStats(jobId);
            member.InitializeStats();
            InnatePassiveUtils.GrantInnatePassives(member);
            member.Position.Column = i;
            party.PartyMembers.Add(member);
        }

        for (int f = 0; f < floor; f++)
        {
            (int exp, int jp) = FloorReward(f);
            foreach (var (member, gain) in LuaLevelingRules.DistributeExp(exp, party.PartyMembers))
                GainExp(member, gain);
            foreach (var (member, gain) in LuaLevelingRules.DistributeJp(jp, party.PartyMembers))
                GainJp(member, gain);
        }

        // Everyone starts the checks rested.
        foreach (PartyMember member in party.PartyMembers)
        {
            member.CurrHP = Mathf.FloorToInt(member.GetFinalStat("maxhp"));
            member.CurrMP = Mathf.FloorToInt(member.GetFinalStat("maxmp"));
        }
        return party;
    }

    /// <summary>The average reward of the floor's normal fights, at the game's EXP and JP rates.</summary>
    private static (int exp, int jp) FloorReward(int floor)
    {
        List<FormationHeader> fights = FormationPools.NormalFormationsForFloor(floor)
            .Select(id => GameDatabase.Instance.GetFormation(id)).Where(f => f != null).ToList();
        if (fights.Count == 0)
            return (0, 0);

        float exp = 0f, jp = 0f;
        foreach (FormationHeader fight in fights)
        {
            List<EnemyHeader> enemies = fight.Json.enemySlots
                .Select(s => GameDatabase.Instance.GetEnemy(s.enemyId)).Where(e => e != null).ToList();
            exp += fight.Json.exp ?? enemies.Sum(e => e.Json.exp);
            jp += fight.Json.jp ?? enemies.Sum(e => e.Json.jp);
        }
        var leveling = MasterSettings.Instance.gameBalance.Leveling;
        return (Mathf.FloorToInt(exp / fights.Count * leveling.expRate), Mathf.FloorToInt(jp / fights.Count * leveling.jpRate));
    }

    private static void GainExp(PartyMember member, int gain)
    {
        member.Exp += LuaPassiveHooks.ModifyXpGain(member, gain);
        int level = member.Level;
        while (LuaLevelingRules.GetExpForLevel(member, level + 1) <= member.Exp)
        {
            level++;
            LuaLevelingRules.OnLevelUp(member, level);
            LuaPassiveHooks.RunOnLevelUpHooks(member, level);
        }
        member.Level = level;
    }

    private static void GainJp(PartyMember member, int gain)
    {
        member.currentJob.jobPoints += LuaPassiveHooks.ModifyJpGain(member, gain);
        int level = member.currentJob.jobLevel;
        while (LuaLevelingRules.GetJpForLevel(member, level + 1) <= member.currentJob.jobPoints)
        {
            level++;
            LuaLevelingRules.OnJobLevelUp(member, level);
        }
        member.currentJob.jobLevel = level;
    }
}
