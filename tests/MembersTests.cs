using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Party members, levelling and statuses through the game's own classes on the shipped data and
/// rules script (Data/System/core.lua): the hero Bootstrap makes, Exp and JP thresholds, recruits,
/// stat points, a preview copy, and a status landing, counting down and wearing off through its hooks.
/// </summary>
public class MembersTests
{
    /// <summary>The persistent objects the game keeps alive: the Lua runner, the content and the run.</summary>
    private static void StartGame()
    {
        Engine.Reset();
        TutorialTips.ForceEnabled = false;
        var persistent = new GameObject("PersistentData");
        persistent.AddComponent<LuaExecutor>();
        persistent.AddComponent<GameDatabase>();
        persistent.AddComponent<ExpeditionState>().ResetRunState();
    }

    /// <summary>Runs a game coroutine on the Lua runner until it ends.</summary>
    private static void RunToEnd(IEnumerator routine)
    {
        bool done = false;
        LuaExecutor.Instance.StartCoroutine(Then(routine, () => done = true));
        Assert.True(Engine.RunUntil(() => done, 600), "the coroutine did not finish");
    }

    private static IEnumerator Then(IEnumerator routine, Action after)
    {
        yield return routine;
        after();
    }

    private static bool SkipsInput(BattleUnit unit)
    {
        bool skip = false;
        RunToEnd(LuaHookDispatcher.ShouldSkipInput(unit, r => skip = r));
        return skip;
    }

    [Fact]
    public void BootstrapMakesTheHero()
    {
        // A new run, begun as the title screen begins it, in the scenes the start puts in place.
        TestStart.Fresh("members");
        RunLauncher.BeginRun(true, "hero");
        Assert.True(Engine.RunUntil(HarnessFlows.MapReady, 3000), "the map did not come up");

        PartyMember hero = ExpeditionState.Instance.party.PartyMembers.Single();
        JobJson job = hero.currentJob.GetHeader();

        // Five JP short of job level 3 is job level 2 (a job level costs more than 5 JP).
        Assert.Equal(LuaLevelingRules.GetJpForLevel(hero, 3) - 5, hero.currentJob.jobPoints);
        Assert.Equal(2, hero.currentJob.jobLevel);

        // One starting sigil, drawn from the hero's job.
        var learned = hero.GetAllLearnedPassives().Select(p => p.passiveId)
            .Concat(hero.GetAllLearnedActions().Select(a => a.actionId)).ToList();
        Assert.Single(learned);
        Assert.Contains(learned[0], job.actives.Concat(job.passives));

        // The innate passives the rules name are held as permanent (not learned) passives.
        var innate = LuaEnvironment.CallCore("getInnatePassives", hero).Table.Values.Select(v => v.String).OrderBy(id => id);
        Assert.Equal(innate, hero.GetPermanentPassiveInstances().Select(p => p.passiveId).OrderBy(id => id));

        // Full HP and MP, the final maxima rounded down.
        Assert.True(hero.CurrHP >= 1);
        Assert.Equal(Mathf.FloorToInt(hero.GetFinalStat("maxhp")), hero.CurrHP);
        Assert.Equal(Mathf.FloorToInt(hero.GetFinalStat("maxmp")), hero.CurrMP);
    }

    [Fact]
    public void LevelsAndJobLevelsAreThresholdsOnExpAndJp()
    {
        StartGame();
        PartyMember member = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("fighter");

        int level3 = LuaLevelingRules.GetExpForLevel(member, 3);
        Assert.Equal(3, LuaLevelingRules.GetLvlForExp(member, level3));
        Assert.Equal(2, LuaLevelingRules.GetLvlForExp(member, level3 - 1));
        Assert.Equal(LuaLevelingRules.GetExpForLevel(member, 4) - level3, LuaLevelingRules.GetExpForNextLevel(member, 3));

        int jobLevel2 = LuaLevelingRules.GetJpForLevel(member, 2);
        Assert.Equal(2, LuaLevelingRules.GetJlvlForJp(member, jobLevel2));
        Assert.Equal(1, LuaLevelingRules.GetJlvlForJp(member, jobLevel2 - 1));

        // A level-up from a script tops Exp up to the new level's threshold.
        new PartyMemberLua(member).levelUp();
        Assert.Equal(2, member.Level);
        Assert.Equal(LuaLevelingRules.GetExpForLevel(member, 2), member.Exp);
    }

    [Fact]
    public void ARecruitCatchesUpWithTheRun()
    {
        StartGame();
        PartyMember fresh = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("fighter");
        ExpeditionState.Instance.TotalExpAwarded = LuaLevelingRules.GetExpForLevel(fresh, 3);
        ExpeditionState.Instance.TotalJpAwarded = LuaLevelingRules.GetJpForLevel(fresh, 2);

        PartyMember recruit = PartyMemberGenerator.CreateRecruitAtCurrentProgress("fighter");

        Assert.Equal(3, recruit.Level);
        Assert.Equal(2, recruit.currentJob.jobLevel);
        // One sigil of the job per job level; the fighter has exactly two.
        Assert.Equal(2, recruit.GetAllLearnedPassives().Count() + recruit.GetAllLearnedActions().Count());
        // The two level-ups ran the level rules (stat points).
        Assert.True(recruit.UnspentStatPoints > fresh.UnspentStatPoints);
        Assert.Null(PartyMemberGenerator.CreateRecruitAtCurrentProgress("no_such_job"));
    }

    [Fact]
    public void StatPointsRaiseBaseStatsUpToTheirMaximum()
    {
        StartGame();
        PartyMember member = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("fighter");
        CoreStatJson heart = GameDatabase.Instance.GetCoreStat("heart");

        Assert.False(member.SpendStatPoint("heart"));

        member.UnspentStatPoints = 2;
        float before = member.GetBaseStat("heart");
        Assert.True(member.SpendStatPoint("heart"));
        Assert.Equal(before + 1, member.GetBaseStat("heart"));
        Assert.Equal(1, member.StatPointInvestments["heart"]);
        Assert.False(member.SpendStatPoint("maxhp"));

        member.SetBaseStat("heart", heart.max);
        Assert.False(member.SpendStatPoint("heart"));
        Assert.Equal(1, member.UnspentStatPoints);
    }

    [Fact]
    public void ToughRaisesMaxHpByAFifthWhereTheDecimalMarkIsAComma()
    {
        StartGame();
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            PartyMember member = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("monk");
            float plain = member.GetFinalStat("maxhp");
            member.LearnPassive("tough");
            Assert.Equal(plain * 1.2f, member.GetFinalStat("maxhp"), 3);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void APreviewCopyLeavesTheMemberUntouched()
    {
        StartGame();
        PartyMember member = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("fighter");
        member.UnspentStatPoints = 1;
        float heart = member.GetBaseStat("heart");

        var preview = new PartyMember();
        member.CopyTo(preview);
        preview.SpendStatPoint("heart");
        preview.currentJob.jobPoints += 50;

        Assert.Equal(heart + 1, preview.GetBaseStat("heart"));
        Assert.Equal(heart, member.GetBaseStat("heart"));
        Assert.Equal(1, member.UnspentStatPoints);
        Assert.Equal(0, member.currentJob.jobPoints);
        Assert.All(preview.GetAllActivePassives(), p => Assert.Same(preview, p.Owner));
    }

    [Fact]
    public void SleepSkipsItsHoldersTurnsUntilItWearsOff()
    {
        StartGame();
        PartyMember sleeper = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("fighter");
        PartyMember other = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("mage");
        var unit = new BattlePlayer(sleeper);
        var otherUnit = new BattlePlayer(other);

        RunToEnd(sleeper.BattleApplyStatus(new StatusInstance(GameDatabase.Instance.GetStatus("sleep")), unit, otherUnit));
        StatusInstance sleep = sleeper.AllStatuses["sleep"];
        int turns = sleep.RemainingTurns.Value;
        Assert.True(turns > 0);
        Assert.Contains(sleep, otherUnit.SentStatuses);

        // Another unit's turn end does not wear it down.
        RunToEnd(LuaHookDispatcher.Run("onTurnEnd", otherUnit));
        Assert.Equal(turns, sleep.RemainingTurns);

        for (int turn = 1; turn <= turns; turn++)
        {
            Assert.True(SkipsInput(unit));
            Assert.False(SkipsInput(otherUnit));
            RunToEnd(LuaHookDispatcher.Run("onTurnEnd", unit));
        }

        Assert.False(sleeper.HasStatus("sleep"));
        Assert.False(sleeper.AllStatuses.ContainsKey("sleep"));
        Assert.DoesNotContain(sleep, otherUnit.SentStatuses);
        Assert.False(SkipsInput(unit));
    }
}
