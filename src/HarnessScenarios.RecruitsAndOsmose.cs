/*
 * Two harness scenarios drive the game through real runs and check the results with ctx.Check. The
 * first starts a run and unlocks an extra job. It then starts a second new run, and then a
 * Continue from an edited save slot, checking the unlocked-job list after each. Next it opens a
 * recruit node, reads the screen's private preview members by reflection, and calls the private
 * candidate generator twenty more times. The second builds a floor-9 party with set mana and loads
 * the mindleech_nest fight, where a per-frame watcher on the battle controller snapshots party MP
 * until a Mindleech's barrier grows while the scenario defends every player turn. After each wait,
 * a scenario stops once ctx.Passed is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Map;

public static partial class HarnessScenarios
{
    #region Recruits are checked against what the party knows

    [HarnessScenario("recruit.never-repeats",
        "A recruit offer is two different new jobs, shows only jobs the player does not already have, and never repeats a name")]
    static IEnumerator RecruitNeverRepeats(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        var state = ExpeditionState.Instance;
        // Ids are lowercased and deduplicated, so allJobs.Count counts distinct ids.
        var allJobs = GameDatabase.Instance.GetAll<JobJson>()
            .Select(j => j.id.ToLowerInvariant()).Distinct().ToList();
        // The leader's starting job is the one job a fresh run is expected to leave unlocked.
        var leaderJob = state.party.PartyMembers[0].currentJob.jobId;
        ctx.Notes.Add($"leader starts as {leaderJob}; {allJobs.Count} jobs");

        // A job unlocked in this run must not carry over into the next new run.
        var otherJob = allJobs.First(j => j != leaderJob);
        state.UnlockJobForAll(otherJob);
        // The old tracker is kept so the wait below only passes for a different tracker that has
        // finished building its layout.
        var tracker = MapPlayerTracker.Instance;
        RunLauncher.BeginRun(true, Seed, 0);
        yield return ctx.WaitUntil(() => MapPlayerTracker.Instance != null
            && MapPlayerTracker.Instance != tracker && MapPlayerTracker.Instance.LayoutBuilt,
            60f, "a second new run reaches the map");
        if (!ctx.Passed) yield break;

        yield return CloseFieldMenu(ctx);

        // ExpeditionState.Instance is read again because the new run may have replaced the
        // instance captured before it.
        state = ExpeditionState.Instance;
        // SequenceEqual needs exactly one entry, the leader's job, so otherJob carried over from
        // the first run fails this.
        ctx.Check(state.GloballyUnlockedJobs.SequenceEqual(new[] { leaderJob }),
            $"the new run's unlocked jobs are just the leader's ({leaderJob})",
            string.Join(", ", state.GloballyUnlockedJobs));

        state.UnlockJobForAll("monk");
        state.UnlockJobForAll("priest");
        // owned is every job id any party member can take after these unlocks, which is the set
        // Continue is expected to keep.
        var owned = new HashSet<string>(state.party.PartyMembers
            .SelectMany(m => m.AvailableJobs).Select(j => j.jobId));

        // What Continue writes out and reads back, here claiming every job in the game.
        RunSaveService.Save();
        var slot = RunSaveService.Load();
        // The loaded slot is overwritten to list every job, so a Continue that restored the list
        // as saved would fail the check below.
        slot.GloballyUnlockedJobs = new List<string>(allJobs);

        tracker = MapPlayerTracker.Instance;
        RunLauncher.ContinueRun(slot);
        yield return ctx.WaitUntil(() => MapPlayerTracker.Instance != null
            && MapPlayerTracker.Instance != tracker && MapPlayerTracker.Instance.LayoutBuilt,
            60f, "Continue reaches the map");
        if (!ctx.Passed) yield break;

        state = ExpeditionState.Instance;
        tracker = MapPlayerTracker.Instance;
        // Compared as sets, so order and duplicates in GloballyUnlockedJobs do not matter.
        ctx.Check(state.GloballyUnlockedJobs.ToHashSet().SetEquals(owned),
            $"Continue drops the jobs nobody knows (party knows {string.Join(", ", owned.OrderBy(j => j))})",
            string.Join(", ", state.GloballyUnlockedJobs));

        // The recruit node with the smallest y, then the smallest x, is taken, so the same node is
        // picked each time on one map.
        var node = MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == NodeType.Recruit)
            .OrderBy(n => n.Node.point.y).ThenBy(n => n.Node.point.x).FirstOrDefault();
        if (!ctx.Check(node != null, "the map has a recruit node")) yield break;

        // Standing on the node again opens its offer.
        tracker.ReenterNode(node.Node.point);
        // scene is assigned inside the wait's predicate and serves only to end the wait.
        RecruitSlayMenuController scene = null;
        yield return ctx.WaitUntil(() =>
            (scene = UnityEngine.Object.FindAnyObjectByType<RecruitSlayMenuController>()) != null,
            30f, "the recruit screen opens");
        if (!ctx.Passed) yield break;

        // Opening the menu is one step; the two offers latch a frame later.
        yield return ctx.Wait(1f);

        // previewMember is a private instance field read on every recruit controller found;
        // controllers with no member or no current job are dropped, so a missing preview shows up
        // as fewer than two offers.
        var previewField = typeof(RecruitSlayMenuController).GetField(
            "previewMember", BindingFlags.NonPublic | BindingFlags.Instance);
        var offers = UnityEngine.Object.FindObjectsByType<RecruitSlayMenuController>(FindObjectsSortMode.None)
            .Select(c => previewField.GetValue(c) as PartyMember)
            .Where(m => m?.currentJob != null)
            .ToList();
        var offeredJobs = offers.Select(m => m.currentJob.jobId).ToList();
        // Passes only with exactly two offers, on two distinct jobs, neither of them in owned.
        ctx.Check(offeredJobs.Count == 2 && offeredJobs.Distinct().Count() == 2
                  && offeredJobs.All(j => !owned.Contains(j)),
            "the recruit screen offers two different new jobs",
            string.Join(", ", offeredJobs));
        // Any repeated name makes the distinct count smaller than offers.Count.
        ctx.Check(offers.Select(m => m.Name).Distinct().Count() == offers.Count,
            "the two recruits have different names", string.Join(", ", offers.Select(m => m.Name)));
        yield return ctx.Screenshot("recruit_offers");

        // The recruit screen picks its candidates itself, twenty times over, and checks
        // every pair against the same two rules.
        var roll = typeof(SlayRecruitSceneController).GetMethod(
            "GenerateCandidates", BindingFlags.Static | BindingFlags.NonPublic);
        var offeredJobs2 = new List<string>();
        var clashes = new List<string>();
        for (var i = 0; i < 20; i++)
        {
            // GenerateCandidates is static, so it is invoked with a null target and 2 as its
            // argument, and its result is cast to List<PartyMember>.
            var pair = (List<PartyMember>)roll.Invoke(null, new object[] { 2 });
            offeredJobs2.AddRange(pair.Select(m => m.currentJob.jobId));
            // Names are compared only when the roll returned exactly two members.
            if (pair.Count == 2 && pair[0].Name == pair[1].Name)
                clashes.Add(pair[0].Name);
        }
        // 40 is 20 rolls times two, so a roll that returned fewer than two members also fails
        // this; the detail lists each job id with its count.
        ctx.Check(offeredJobs2.Count == 40 && offeredJobs2.All(j => !owned.Contains(j)),
            "20 more pairs offer only new jobs",
            string.Join(", ", offeredJobs2.GroupBy(j => j).OrderBy(g => g.Key)
                .Select(g => $"{g.Key} x{g.Count()}")));
        ctx.Check(clashes.Count == 0, "no pair shares a name", string.Join(", ", clashes));

        // With every job unlocked, the offer still holds two different jobs.
        state.UnlockAllJobsForAll();
        // owned was built before this unlock, so only the two-different-jobs rule is checked here.
        var exhausted = (List<PartyMember>)roll.Invoke(null, new object[] { 2 });
        ctx.Check(exhausted.Count == 2 && exhausted[0].currentJob.jobId != exhausted[1].currentJob.jobId,
            "with every job unlocked it still offers two different jobs",
            string.Join(", ", exhausted.Select(m => m.currentJob.jobId)));
    }

    #endregion

    #region Mindleech's Osmose

    [HarnessScenario("mindleech.osmose",
        "A nest of Mindleeches opens in Mana Hunger; one of them drinks the party's mana as a round begins")]
    static IEnumerator Osmose(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Enemy turns are set to resolve instantly for the rest of this fight.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(9, 4, null);
        var party = state.party.PartyMembers;
        foreach (var member in party)
        {
            // Setting heart to 20 and filling HP supports the later check that the whole party is
            // still alive when the Osmose lands.
            member.SetBaseStat("heart", 20f);
            member.CurrHP = member.GetFinalStat("maxhp");
        }
        // Each member starts the fight with a different amount of mana for the Osmose to drain.
        party[0].SetBaseStat("lungs", 20f);
        // Member 0 holds its full max MP and is the hoarder checked below: with member 1 losing 10
        // and the others nothing, a total of at least 135 needs floor(before − 40) ≥ 125, so
        // member 0 must hold at least 165 MP just before the Osmose.
        party[0].CurrMP = party[0].GetFinalStat("maxmp");
        party[1].SetBaseStat("lungs", 10f);
        // 50 MP should drop to 40, a loss of 10.
        party[1].CurrMP = 50f;
        for (var i = 2; i < party.Count; i++)
            party[i].CurrMP = Mathf.Min(30f, party[i].GetFinalStat("maxmp"));
        ctx.Log("party MP going in: " + string.Join(", ", party.Select(m =>
            $"{m.Name} {m.CurrMP}/{m.GetFinalStat("maxmp")}")));

        state.currentFormation = "mindleech_nest";
        BootstrapSettings.DisableBootstraps = true;
        // The old controller is kept so the wait only passes for the new battle's controller once
        // its statuses are applied.
        var previous = BattleController.Instance;
        BattleSceneLoader.LoadBattle();
        yield return ctx.WaitUntil(() =>
            BattleSceneLoader.Instance != null && BattleController.Instance != previous
            && BattleController.Instance.FinishedApplyingStatuses,
            60f, "the Mindleech Nest fight starts");
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var leeches = bc.enemyUnits.Where(e => e.enemyMember?.EnemyID == "mindleech")
            .Cast<BattleUnit>().ToList();
        ctx.Check(leeches.Count == 2, "two Mindleeches", string.Join(",", bc.enemyUnits.Select(e => e.enemyMember?.EnemyID)));
        ctx.Check(leeches.All(ManaHunger), "every Mindleech shows its Mana Hunger rule");

        var party2 = bc.playerUnits.Cast<BattleUnit>().ToList();
        // The mana each member had just before the Osmose landed.
        Dictionary<BattleUnit, float> found = null;
        // lastSeen starts at each member's MP on entering the fight, and barriers holds each
        // Mindleech's starting barrier.
        var lastSeen = party2.ToDictionary(p => p, p => (float)p.CurrMP);
        var barriers = leeches.ToDictionary(l => l, l => (float)l.barrier);
        BattleUnit feeder = null;

        // Records the party's mana every frame until a Mindleech's barrier grows, then
        // keeps the readings from just before that Osmose.
        IEnumerator WatchForOsmose()
        {
            // Growth is checked before lastSeen is refreshed, so found copies the previous frame's
            // readings, from before the drain; the 0.5 margin means a tiny change in barrier does
            // not count.
            while (feeder == null)
            {
                foreach (var l in leeches)
                    if (feeder == null && l.barrier > barriers[l] + 0.5f) feeder = l;
                if (feeder != null)
                {
                    found = new Dictionary<BattleUnit, float>(lastSeen);
                    yield break;
                }
                foreach (var p in party2) lastSeen[p] = p.CurrMP;
                yield return null;
            }
        }

        // Run on the battle controller, so it polls alongside the scenario's own steps; it ends
        // once a feeder is found.
        bc.StartCoroutine(WatchForOsmose());

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // Both still null means no barrier had grown by the time the first player turn came.
        ctx.Check(feeder == null && found == null, "the party gets a turn before the first Osmose lands",
            string.Join(", ", leeches.Select(l =>
                $"{l.UnitName} charging {l.PendingCharge?.member?.actionId ?? "nothing"}, barrier {l.barrier}")));
        yield return ctx.Screenshot("nest");

        // Defend through every player turn until a Mindleech gains a barrier.
        var deadline = Time.realtimeSinceStartup + 120f;
        while (feeder == null && !HarnessFlows.BattleOver())
        {
            if (Time.realtimeSinceStartup > deadline)
            {
                ctx.Check(false, "an Osmose lands", "no Mindleech gained a barrier in 120s");
                yield break;
            }
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.3f);
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                if (!ctx.Passed) yield break;
                // DEF either asks for a target, which Confirm then accepts, or ends the turn at
                // once, in which case the loop just continues.
                yield return ctx.WaitUntil(() => bc.IsTargetSelecting || !HarnessFlows.IsPlayerTurn(),
                    5f, "DEF takes the turn");
                if (!bc.IsTargetSelecting) continue;
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            }
            else yield return null;
        }
        if (!ctx.Check(feeder != null && found != null, "an Osmose lands and drinks",
            $"battle over {HarnessFlows.BattleOver()}")) yield break;

        // Each living member keeps at most 40 MP of what it had before the Osmose.
        ctx.Check(party2.All(p => p.IsAlive()), "the whole party is alive for it",
            string.Join(", ", party2.Select(p => $"{p.UnitName} {p.CurrHP}/{p.MaxHP}")));
        var drained = 0f;
        foreach (var p in party2.Where(p => p.IsAlive()))
        {
            var before = found[p];
            // Each living member keeps at most 40 MP: 50 gives floor(10) = 10 taken and leaves 40,
            // while 30 gives max(0, −10) = 0 and leaves 30.
            var taken = Mathf.Max(0, Mathf.Floor(before - 40f));
            drained += taken;
            ctx.Check(Mathf.Approximately(p.CurrMP, before - taken),
                $"{p.UnitName}: {before} MP -> {before - taken}", $"now {p.CurrMP}");
        }
        // The feeder's barrier grows by what it drank, up to its max HP.
        var expected = Mathf.Min(feeder.MaxHP, barriers[feeder] + drained);
        ctx.Check(drained >= 135f,
            "the hoarder's surplus was drunk", $"{drained} MP in all");
        ctx.Check(Mathf.Approximately(feeder.barrier, expected), $"{feeder.UnitName}'s barrier is what it drank",
            $"barrier {feeder.barrier}, expected {expected} (max HP {feeder.MaxHP})");
        yield return ctx.Screenshot("after_osmose");
    }

    #endregion
}
