using UnityEngine;

/// <summary>
/// Makes new heroes: a name, backstory and personality drawn from the expedition's streams, a job,
/// and every base stat at its minimum (stat points raise them).
/// </summary>
public static class PartyMemberGenerator
{
    /// <summary>
    /// A level-1 hero with the given job (job level 1, no JP), base stats at their minimums and full
    /// HP/MP. Learned sigils and innate passives are left to the caller.
    /// </summary>
    public static PartyMember CreatePartyMemberWithDefaultStats(string jobId)
    {
        var member = new PartyMember();
        bool female = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Name, 0, 2) == 1;
        member.Name = NameManager.Instance.GetUniqueName(female);
        member.Backstory = BackstoryManager.Instance?.GetRandomBackstory()?.text;

        var personality = PersonalityManager.Instance?.GetRandomPersonality();
        if (personality != null)
            member.SetPersonality(personality.Id);

        member.UnlockJob(jobId, fireHook: false);
        member.currentJob = member.AvailableJobs[0];

        foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
            member.SetBaseStat(stat.id, stat.min);

        member.InitializeStats();
        FillHPAndMP(member);
        return member;
    }

    /// <summary>
    /// A recruit caught up with the run: the Exp and JP the expedition has awarded so far (each
    /// level-up and job level-up runs its rules), one random sigil of its job per job level, its
    /// innate passives, and full HP/MP. Null when the job is unknown.
    /// </summary>
    public static PartyMember CreateRecruitAtCurrentProgress(string jobId)
    {
        JobJson job = GameDatabase.Instance.GetJob(jobId);
        if (job == null) return null;

        var member = CreatePartyMemberWithDefaultStats(jobId);
        var state = ExpeditionState.Instance;

        member.Exp = state.TotalExpAwarded;
        int level = LuaLevelingRules.GetLvlForExp(member, member.Exp);
        while (member.Level < level)
        {
            member.Level++;
            LuaLevelingRules.OnLevelUp(member, member.Level);
        }

        member.currentJob.jobPoints = state.TotalJpAwarded;
        int jobLevel = LuaLevelingRules.GetJlvlForJp(member, member.currentJob.jobPoints);
        while (member.currentJob.jobLevel < jobLevel)
        {
            member.currentJob.jobLevel++;
            LuaLevelingRules.OnJobLevelUp(member, member.currentJob.jobLevel);
        }

        foreach (var sigil in job.GetRandomSigils(member, member.currentJob.jobLevel))
        {
            if (GameDatabase.Instance.GetPassive(sigil) != null)
                member.LearnPassive(sigil);
            else
                member.LearnActive(sigil);
        }

        InnatePassiveUtils.GrantInnatePassives(member);
        FillHPAndMP(member);
        return member;
    }

    /// <summary>Current HP/MP set to the final maxima, rounded down as the hero's are.</summary>
    private static void FillHPAndMP(PartyMember member)
    {
        member.CurrHP = Mathf.FloorToInt(member.GetFinalStat("maxhp"));
        member.CurrMP = Mathf.FloorToInt(member.GetFinalStat("maxmp"));
    }
}
