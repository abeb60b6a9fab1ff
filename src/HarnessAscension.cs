/*
 * Drives a live game through an ascension run as a coroutine test: it presses bound keys, changes
 * singleton state directly, then reads on-screen text and unit stats and records each rule with
 * ctx.Check. Scenario goes through the picker, a run at Ascension 10, a hallway fight, a rest
 * site, an elite fight, the act 3 boss and the twin finale to the victory screen. WinFight,
 * AttackOnce, FinishVictory and AdvanceLevelUps move battles and reward screens forward by setting
 * HP, killing units and confirming prompts. EliteStats is separate: it generates maps under
 * several elite territory settings, compares averages against Ascension 0, and then restores the
 * shared settings and run state it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// Ascension checks that walk the game and read what the game shows: the picker's selectable range,
/// the act 1 map, the Pack Leader and Rallied in a hallway fight, Back Attack row swaps, Wounded after
/// a KO and its mending at a rest, the elite fight's Champion trait, and the act 3 boss's Last Stand
/// before the second final boss. EliteStats measures how many elites the generated maps hold.
/// </summary>
public static partial class HarnessAscension
{
    /// <summary>
    /// Each phase depends on state left by the one before it: the wizard added before the hallway
    /// fight is the unit knocked out, checked for Wounded and healed at the rest, and the act is
    /// forced to 3 before the boss. Most waits are followed by a ctx.Passed test, so the first
    /// failed wait ends the scenario.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
                                   60f, "title screen loads");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        // Switches the UI to keyboard mode before any key is sent, because every menu from here on
        // is driven through ctx.Press.
        CursorModeService.RequestKeyboardMode(true);

        // The picker opens on the highest unlocked level; Up steps down; Cancel closes the picker and
        // goes back to the title screen.
        AscensionPicker.ForceSelectableMax = 10;
        UnityEngine.Object.FindAnyObjectByType<StartScreen>().StartSlayMapRun();
        yield return ctx.WaitUntil(() => AscensionPicker.IsOpen, 5f, "NEW RUN opens the ascension picker");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        ctx.Check(PickerHeader() == "ASCENSION 10",
                  "the picker opens on the highest unlocked level", PickerHeader());
        yield return ctx.Screenshot("picker_a10");

        // Three Up presses step 10 → 9 → 8 → 7, which is the level the next check expects.
        for (int i = 0; i < 3; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp, settle: 3);
        }
        yield return ctx.Wait(0.3f);
        ctx.Check(PickerHeader() == "ASCENSION 7",
                  "Up moves to a lower level and its layers show", PickerHeader());
        yield return ctx.Screenshot("picker_a7");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, settle: 3);
        yield return ctx.WaitUntil(() => !AscensionPicker.IsOpen, 3f, "Cancel closes the picker");
        if (!ctx.Passed) yield break;
        ctx.Check(UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
                  "the title screen is still there after Cancel");
        yield return ctx.Wait(0.3f);

        // Confirm is pressed here without any navigation, so the run starts on whatever level the
        // picker opens on. The checks below expect that level to be 10.
        UnityEngine.Object.FindAnyObjectByType<StartScreen>().StartSlayMapRun();
        yield return ctx.WaitUntil(() => AscensionPicker.IsOpen, 5f, "the picker opens again");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "Confirm on Ascension 10 starts the run");
        if (!ctx.Passed) yield break;
        AscensionPicker.ForceSelectableMax = null;
        // The field menu may open when the map arrives. Up to 8 Cancel presses close it, and the
        // loop stops as soon as the menu reports closed.
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 10f, "opening field menu", verbose: false);
        yield return ctx.Wait(0.5f);
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, settle: 3);
            yield return ctx.Wait(0.4f);
        }

        // On ascension 10 the floor box reads A10.
        ExpeditionState state = ExpeditionState.Instance;
        ctx.Log("seed " + state.seed);
        ctx.Check(state.AscensionLevel == 10, "the run is at Ascension 10", state.AscensionLevel.ToString());
        // Each step is null-conditional, so floorText stays null if the counter or its text is
        // missing, and the check then fails with a null detail.
        string floorText = UnityEngine.Object.FindAnyObjectByType<FloorCounterUI>()?
                                              .GetComponentInChildren<TMP_Text>()?.text;
        ctx.Check(floorText != null && floorText.StartsWith("A10 - Floor"),
                  "the floor box reads A10", floorText);
        // The elite count is only logged here; the elite rules are checked in EliteStats.
        int eliteNodes = Map.MapView.Instance.MapNodes
                                .Count(n => n.Node.nodeType == Map.NodeType.EliteEnemy);
        ctx.Log($"elite nodes on the act 1 map: {eliteNodes}");
        yield return ctx.Screenshot("map");

        // Add a wizard and note every member's row before the fight.
        PartyMember wizard = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("wizard");
        state.AddPartyMember(wizard);
        float wizardMaxHP = wizard.GetFinalStat("maxhp");
        // Rows are keyed by PartyMember and captured before the formation starts. The Back Attack
        // check later looks up each BattlePlayer's member in this map.
        var rowsBefore = state.party.PartyMembers.ToDictionary(m => m, m => m.Position.Row);
        yield return HarnessFlows.EnterFormation(ctx, "four_soldiers_two_bulldogs");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        BattleController bc = BattleController.Instance;
        ctx.Check(Ascension.EncounterKind() == "normal", "a hallway fight reads as normal", Ascension.EncounterKind());
        var foes = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
        var leaders = foes.Where(e => e.member.HasStatus("asc_pack_leader")).ToList();
        ctx.Check(leaders.Count == 1, "exactly one Pack Leader", string.Join(", ", leaders.Select(l => l.UnitName)));
        BattleEnemy leader = leaders.FirstOrDefault();
        if (leader != null)
        {
            // The toughest enemy is judged by final max HP. Mathf.Approximately is used because
            // the stats are floats.
            float strongest = foes.Max(e => e.GetFinalStat("maxhp"));
            ctx.Check(Mathf.Approximately(leader.GetFinalStat("maxhp"), strongest), "the leader is the toughest",
                      $"{leader.UnitName} {leader.GetFinalStat("maxhp")} of {strongest}");
            var followers = foes.Where(e => e != leader).ToList();
            ctx.Check(followers.All(e => e.member.HasStatus("asc_rallied")), "every other enemy is Rallied");
            BattleEnemy follower = followers.FirstOrDefault();
            if (follower != null)
                ctx.Check(Mathf.Approximately(follower.GetFinalStat("incomingphysicaldamagepercent"), 0.75f),
                          "Rallied takes 25% less physical damage (on the stat, so previews see it)",
                          follower.GetFinalStat("incomingphysicaldamagepercent").ToString());
        }
        // FuryTurns returns -1 when there is no asc_fury status, so an enemy without Fury fails
        // the lower bound of 1.
        ctx.Check(foes.All(e => FuryTurns(e) >= 1 && FuryTurns(e) <= 7),
                  "every enemy has a Fury count of at most 7",
                  string.Join(", ", foes.Select(e => $"{e.UnitName} {FuryTurns(e)}")));

        // At A10 an enemy has its full max HP; read at A0 the same enemy has 85% of it and deals 90%
        // damage. Minions are skipped.
        foreach (BattleEnemy unit in foes.OfType<BattleEnemy>())
        {
            // The key is matched case-insensitively. When no key matches, the default pair's value
            // of zero is skipped by the next check.
            var baseHP = unit.enemyMember.enemyHeader.Json.derivedStats
                             .FirstOrDefault(kv => kv.Key.ToLowerInvariant() == "maxhp");
            float baseMax = baseHP.Value;
            // Only the first enemy with a positive base max HP that isn't a minion is tested; the
            // loop breaks after it.
            if (baseMax <= 0 || unit.member.HasStatus("minion")) continue;
            // The 0.6 tolerance absorbs HP rounding.
            ctx.Check(Mathf.Abs(unit.GetFinalStat("maxhp") - baseMax) < 0.6f, $"at A10 {unit.UnitName} has its full max HP",
                      $"{unit.GetFinalStat("maxhp")} vs {baseMax}");
            float mid = unit.GetFinalStat("outgoingphysicaldamagepercent");
            // GetFinalStat reads the ascension level live, so the same unit is read at 0 and then
            // restored to 10. Example: a base of 200 max HP should read 170 at A0, and an outgoing
            // multiplier of 1.0 should read 0.9.
            state.AscensionLevel = 0;
            float lower = unit.GetFinalStat("maxhp");
            float normal = unit.GetFinalStat("outgoingphysicaldamagepercent");
            state.AscensionLevel = 10;
            ctx.Check(Mathf.Abs(lower - baseMax * 0.85f) < 0.6f, "at A0 the same enemy has 85% max HP",
                      $"{lower} vs {baseMax}");
            ctx.Check(Mathf.Abs(normal - mid * 0.9f) < 0.001f, "and deals 90% damage", $"{normal} vs {mid}");
            break;
        }

        // A Back Attack swaps every row.
        var players = bc.playerUnits.ToList();
        // Counts the player units whose row differs from before the fight. A Back Attack should
        // flip all of them; a normal start flips none.
        int swapped = players.Count(p => p.Position.Row != rowsBefore[p.partyMember]);
        ctx.Check(swapped == 0 || swapped == players.Count, "Back Attack swaps every row or none",
                  $"{swapped} of {players.Count} swapped");
        ctx.Log(swapped > 0 ? "this fight was a Back Attack" : "this fight was not a Back Attack");
        yield return ctx.Screenshot("hallway");

        // The leader goes down, after which Rallied comes off; the wizard is knocked out on a turn
        // that isn't his own.
        bool AnyRallied() => bc.enemyUnits.Any(e => e.IsAlive() && e.member.HasStatus("asc_rallied"));
        if (leader != null)
        {
            bc.KillUnit(leader);
            // Gives the death time to be processed before turns are counted.
            yield return ctx.Wait(2f);
        }
        BattlePlayer wizardUnit = bc.playerUnits.FirstOrDefault(p => p.partyMember == wizard);
        // Up to 14 party turns. On each turn the wizard is killed only while it isn't his own
        // turn, living players are healed to full so nobody else falls, and the loop stops once no
        // Rallied remains and the wizard is down. Otherwise an attack moves play on to enemy
        // turns, where Rallied is expected to come off.
        for (int turn = 0; turn < 14; turn++)
        {
            yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || HarnessFlows.IsPlayerTurn(),
                                       120f, "a party turn");
            if (!ctx.Passed || HarnessFlows.BattleOver()) break;
            // Killing him on another unit's turn tests that a KO outside his own action still
            // counts toward Wounded.
            if (wizardUnit != null && wizardUnit.IsAlive() && bc.currentUnit != wizardUnit)
                bc.KillUnit(wizardUnit);
            foreach (BattlePlayer p in bc.playerUnits.Where(p => p.IsAlive()))
                p.CurrHP = p.MaxHP;
            if (!AnyRallied()
                && (wizardUnit == null || !wizardUnit.IsAlive()))
                break;
            yield return AttackOnce(ctx);
            if (!ctx.Passed) yield break;
        }
        ctx.Check(!AnyRallied(),
                  "with the leader gone, Rallied comes off at each enemy's turn");
        ctx.Check(wizardUnit != null && !wizardUnit.IsAlive(), "the wizard is knocked out");
        // WinFight ends the battle, and FinishVictory gets back to the map, where Wounded is
        // applied.
        yield return WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        // Wounded: the member who fell has 75% max HP and shows it among the permanent passives; the
        // member who stood is not Wounded.
        ctx.Check(Ascension.IsWounded(wizard), "the member who fell is Wounded");
        // Compared against max HP read before the fight. Example: 120 before means 90 ±0.6 now.
        ctx.Check(Mathf.Abs(wizard.GetFinalStat("maxhp") - wizardMaxHP * 0.75f) < 0.6f, "Wounded: -25% max HP",
                  $"{wizard.GetFinalStat("maxhp")} of {wizardMaxHP}");
        ctx.Check(wizard.GetPermanentPassiveInstances().Any(p => p.passiveId == "asc_wounded"),
                  "Wounded shows among the Permanent Passives");
        // The check expects party index 0 to be a member who never fell, since every living player
        // was healed each turn.
        PartyMember steady = state.party.PartyMembers[0];
        ctx.Check(!Ascension.IsWounded(steady), "the member who stood is not Wounded");

        // The rest site: it offers an HP rest, an MP rest and job changes; the HP rest mends the wound,
        // and the visit ends after it.
        Map.MapPlayerTracker restTracker = Map.MapPlayerTracker.Instance;
        // The map is locked while the event runs. The callback given to Show unlocks it, and that
        // unlock is waited on later as the sign that the visit ended.
        restTracker.Locked = true;
        EventScreenController.Show("rest_site", () => restTracker.Locked = false);
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null &&
                                         EventScreenController.Instance.IsTakingInput,
                                   10f, "the rest site opens");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        // All visible texts are joined into one string so Contains can look for each option
        // anywhere on the screen.
        string bodyOptions = string.Join(" | ", EventTexts());
        ctx.Log("rest site: " + bodyOptions);
        ctx.Check(bodyOptions.Contains("Rest for HP (+25%)") && bodyOptions.Contains("Rest for MP (+25%)")
                  && bodyOptions.Contains("Change jobs"),
                  "Hard Ground offers an HP rest, an MP rest and job changes, separately", bodyOptions);
        yield return ctx.Screenshot("rest_site");
        // Confirm with no navigation takes the focused row. The next check expects that row to be
        // the HP rest.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
        yield return ctx.WaitUntil(() => EventScreenController.Instance.IsTakingInput, 10f, "the rest's result shows");
        yield return ctx.Wait(0.4f);
        ctx.Check(!Ascension.IsWounded(wizard), "an HP rest mends the wound");
        // The second Confirm dismisses the result, after which the event object should deactivate.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
        yield return ctx.WaitUntil(() => !EventScreenController.Instance.gameObject.activeInHierarchy, 10f,
                                   "Hard Ground: after resting, the visit is over");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !restTracker.Locked, 5f, "the map unlocks after the rest");
        yield return ctx.Wait(0.5f);

        // Elite fight: elite encounter, exactly one Champion trait, at most 9 Fury.
        yield return HarnessFlows.EnterFormation(ctx, "storm_eagle");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);
        // Fetched again because each fight has its own controller; the earlier reference belongs
        // to the finished fight.
        bc = BattleController.Instance;
        BattleEnemy eagle = bc.enemyUnits.FirstOrDefault(e => e.IsAlive());
        ctx.Log($"elite fight: formation '{state.currentFormation}', kind {Ascension.EncounterKind()}, " +
                $"IsElite {FormationPools.IsEliteFormation(state.currentFormation)}, eagle statuses " +
                $"{string.Join(",", eagle?.member.AllStatuses.Values.Select(s => $"{s.Header.Json.id}:{s.RemainingTurns}") ?? new string[0])}");
        ctx.Check(Ascension.EncounterKind() == "elite", "an elite fight reads as elite", Ascension.EncounterKind());
        // Keeps the Champion trait ids the eagle has; exactly one is expected.
        var traits = ChampionTraits.Where(t => eagle != null && eagle.member.HasStatus(t)).ToList();
        ctx.Check(traits.Count == 1, "the elite has exactly one Champion trait", string.Join(", ", traits));
        ctx.Check(eagle != null && FuryTurns(eagle) >= 1 && FuryTurns(eagle) <= 9,
                  "the elite's Fury count is at most 9", eagle == null ? "no eagle" : FuryTurns(eagle).ToString());
        ctx.Check(eagle != null && !eagle.member.HasStatus("asc_pack_leader"), "elites have no Pack Leader");
        yield return ctx.Screenshot("elite");

        yield return WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        // The finale: act 3's boss has Last Stand, a Champion trait and at most 12 Fury.
        state.CurrentAct = 3;
        string firstBossId = Map.MapView.Instance.Map.bossFormationId;
        // Called again below with the same input to confirm the second boss is chosen the same way
        // every time.
        string bossId = Ascension.TwinFinaleBossId(firstBossId);
        var actBossRoster = FormationPools.CurrentActBossRoster();
        ctx.Check(!string.IsNullOrEmpty(bossId) && bossId != firstBossId && actBossRoster.Contains(bossId),
                  "the second final boss is another act 3 boss", $"{firstBossId} -> {bossId}");
        ctx.Check(Ascension.TwinFinaleBossId(firstBossId) == bossId, "and the same one every time (keyed by seed)");
        // Put the boss node on the path before the fight.
        Map.Map finaleMap = Map.MapView.Instance.Map;
        // If the map has no boss node, the path is left unchanged.
        Map.Node bossNode = finaleMap.GetBossNode();
        if (bossNode != null) finaleMap.path.Add(bossNode.point);
        yield return HarnessFlows.EnterFormation(ctx, "shredder");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);
        bc = BattleController.Instance;
        BattleEnemy boss = bc.enemyUnits.FirstOrDefault(e => e.IsAlive() && e.member.HasStatus("asc_last_stand"));
        ctx.Check(boss != null, "the boss shows Last Stand");
        if (boss != null)
        {
            ctx.Check(ChampionTraits.Count(t => boss.member.HasStatus(t)) == 1,
                      "Ascended Bosses: the boss has a Champion trait");
            ctx.Check(FuryTurns(boss) >= 1 && FuryTurns(boss) <= 12, "the boss's Fury count is at most 12",
                      FuryTurns(boss).ToString());
            yield return ctx.Screenshot("boss");
            // Bring it to just above half HP, attack, and wait for Last Stand to go off.
            for (int turn = 0; turn < 5 && boss.member.HasStatus("asc_last_stand") && boss.IsAlive(); turn++)
            {
                yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || HarnessFlows.IsPlayerTurn(),
                                           120f, "a party turn");
                if (!ctx.Passed || HarnessFlows.BattleOver() || !boss.member.HasStatus("asc_last_stand")) break;
                foreach (BattlePlayer p in bc.playerUnits.Where(p => p.IsAlive()))
                    p.CurrHP = p.MaxHP;
                // Example: max HP 301 gives floor(150.5) + 2 = 152, just above half, so one hit
                // takes it below half. The barrier is cleared so the hit lands on HP, and so a
                // barrier found afterwards must come from Last Stand.
                boss.CurrHP = Mathf.Floor(boss.GetFinalStat("maxhp") * 0.5f) + 2f;
                boss.barrier = 0f;
                yield return AttackOnce(ctx);
                if (!ctx.Passed) yield break;
                // realtimeSinceStartup is not scaled by Time.timeScale, so the 6-second window is
                // real time.
                float stopsAt = Time.realtimeSinceStartup + 6f;
                while (boss.member.HasStatus("asc_last_stand") && Time.realtimeSinceStartup < stopsAt)
                    yield return null;
            }
            ctx.Check(!boss.member.HasStatus("asc_last_stand"), "Last Stand goes off and its marker comes off");
            ctx.Check(boss.barrier > 0f, "Last Stand raised a barrier", boss.barrier.ToString());
            yield return ctx.Screenshot("last_stand");
        }
        yield return WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
                                   30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
        // FinishVictory is not used here because the map should not come back; the Twin Finale
        // screen should appear instead.
        yield return AdvanceLevelUps(ctx, BattleController.Instance != null ? BattleController.Instance.fieldMenu : null);
        // The Twin Finale screen comes up in place of the victory screen; confirming it starts the
        // second final boss.
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null &&
                                         EventScreenController.Instance.IsTakingInput,
                                   30f, "the Twin Finale screen comes up instead of the victory screen");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        // Stage 1 with no pending act clear means the run is between the two final bosses.
        ctx.Check(state.TwinFinaleStage == 1 && !state.PendingActClear, "the finale stage is recorded");
        string finale = string.Join(" | ", EventTexts());
        ctx.Log("twin finale: " + finale);
        yield return ctx.Screenshot("twin_finale");
        ctx.Check(!GameOverWindow.IsShowing, "no victory yet");

        // Kept so the wait can tell the new fight's controller apart from the one that just ended.
        BattleController before = BattleController.Instance;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
        yield return ctx.WaitUntil(() => BattleController.Instance != null &&
                                         BattleController.Instance != before &&
                                         BattleController.Instance.battleInProgress,
                                   60f, "the second final boss fight starts");
        if (!ctx.Passed) yield break;
        // currentFormation should match the id TwinFinaleBossId chose from the seed.
        ctx.Check(state.currentFormation == bossId, "it is the second boss", state.currentFormation);
        yield return ctx.Wait(1f);
        yield return ctx.Screenshot("second_boss");
        yield return WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
                                   30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
        FieldMenu menu2 = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        yield return AdvanceLevelUps(ctx, menu2);
        // This time the game-over window is expected to be the victory screen; the subtitle check
        // below confirms it.
        yield return ctx.WaitUntil(() => GameOverWindow.IsShowing, 30f,
                                   "the second boss down, the run is won");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        // Text objects are found by object name across the whole scene; the "Act" filter separates
        // this subtitle from others with the same name.
        string subtitle = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                                   .FirstOrDefault(t => t.name == "Subtitle" && t.text.Contains("Act"))?.text;
        ctx.Check(subtitle != null && subtitle.StartsWith("Ascension 10"), "the victory screen names the ascension",
                  subtitle);
        // The expected name comes from the formation data. A null anywhere leaves bossName empty,
        // and the check fails.
        string bossName = GameDatabase.Instance.GetFormation(bossId)?.Json?.displayName;
        string shown = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                                .FirstOrDefault(t => t.name == "Boss")?.text;
        ctx.Check(!string.IsNullOrEmpty(bossName) && shown == bossName, "FINAL FOE is the second boss",
                  $"{shown} vs {bossName}");
        yield return ctx.Screenshot("victory");
    }

    /// <summary>
    /// Wins the current fight: each party turn heals the party, removes all enemies but one, leaves that
    /// one at 1 HP and attacks it. Checks that the fight ends in a win.
    /// </summary>
    static IEnumerator WinFight(HarnessContext ctx)
    {
        // The controller is read once, so this helper only serves the fight that is running when
        // it starts.
        BattleController bc = BattleController.Instance;
        for (int turn = 1; turn <= 10; turn++)
        {
            // Each turn waits for a party turn or the end of the fight; ended() also counts the
            // victory screen as an end.
            yield return ctx.WaitUntil(() => ended() || HarnessFlows.IsPlayerTurn(),
                                       120f, $"party turn {turn} (or the fight ends)");
            if (!ctx.Passed || ended()) break;
            foreach (BattlePlayer p in bc.playerUnits.Where(p => p.IsAlive()))
                p.CurrHP = p.MaxHP;
            var living = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
            // The first living enemy is kept as the target, and all others are killed outright.
            foreach (BattleEnemy extra in living.Skip(1))
                bc.KillUnit(extra);
            if (living.Count > 0)
            {
                // 1 HP and no barrier let a single basic attack finish the fight.
                living[0].CurrHP = 1f;
                living[0].barrier = 0f;
            }
            // Gives the kills and the state changes time to settle before checking whose turn it
            // is.
            yield return ctx.Wait(1.5f);
            if (!ended() && HarnessFlows.IsPlayerTurn())
            {
                int logFrom = BattleLog.Entries.Count;
                yield return AttackOnce(ctx);
                if (!ctx.Passed) yield break;
                yield return ctx.Wait(0.5f);
                // From the third turn on, a fight that hasn't ended is logged with its last enemy
                // and up to 8 new log lines.
                if (turn >= 3)
                {
                    BattleEnemy last = living.FirstOrDefault();
                    ctx.Log($"win turn {turn}: {bc.currentUnit?.UnitName} acted; last enemy {last?.UnitName} " +
                            $"hp {last?.CurrHP} alive {last?.IsAlive()} " +
                            $"row {last?.Position.Row} col {last?.Position.Column}; log: " +
                            string.Join(" / ", BattleLog.Entries.Skip(logFrom).Take(8).Select(e => e.Text)));
                }
            }
        }
        // Either outcome ends the wait; the check that follows tells a win from a loss.
        yield return ctx.WaitUntil(() => GameOverWindow.IsShowing ||
                                         (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing),
                                   30f, "the fight ends");
        ctx.Check(!GameOverWindow.IsShowing, "the fight is won, not lost");
    }

    /// <summary>
    /// Generates 300 maps per act at Ascension 0 and at each variant of the elite territory settings
    /// (RJ_ELITE_VARIANTS, "multiplier:layer shift:extra elites" separated by ';', else the shipped
    /// settings) and checks that Ascension 1 has at least 20% more elites.
    /// </summary>
    public static IEnumerator EliteStats(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, "elite-stats");
        if (!ctx.Passed) yield break;
        ExpeditionState state = ExpeditionState.Instance;
        // The act and level are restored at the end, because every run below overwrites them.
        int savedAct = state.CurrentAct;
        int savedLevel = state.AscensionLevel;
        Ascension.EliteTerritorySettings territory = Ascension.EliteTerritory;
        (float, int, int) shipped = (territory.chanceMultiplier, territory.minLayerShift, territory.extraElitesPerMap);
        // Example: "1.5:-2:1;2:0:0" gives (1.5,-2,1) and (2,0,0). Entries that don't split into
        // three parts are dropped. The float is parsed with the invariant culture; a non-numeric
        // part throws FormatException.
        List<(float, int, int)> variants = (Environment.GetEnvironmentVariable("RJ_ELITE_VARIANTS") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Split(':', StringSplitOptions.None))
            .Where(p => p.Length == 3)
            .Select(p => (float.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1]), int.Parse(p[2])))
            .ToList();
        if (variants.Count == 0) variants.Add(shipped);

        for (int act = 1; act <= 3; act++)
        {
            // Act 1's config file has no act suffix; acts 2 and 3 use slaymap_config_act2/3.
            string path = act == 1 ? "Settings/slaymap_config.json" : $"Settings/slaymap_config_act{act}.json";
            Map.MapConfig config = Map.MapConfigJsonLoader.LoadFromStreamingAssets(path);
            // Check returns its result, so an act whose config fails to load is skipped.
            if (!ctx.Check(config != null, $"act {act} config loads", path)) continue;
            state.CurrentAct = act;
            // A0 always runs first with the shipped settings. Every variant runs at level 1 and is
            // compared against it.
            var runs = new List<(string label, int level, (float, int, int) settings)> { ("A0", 0, shipped) };
            // Example: (1.5,-2,1) is labeled "A1 x1.5/-2/+1". The "+0;-0;0" format signs the layer
            // shift, and zero prints as 0.
            runs.AddRange(variants.Select(v => ($"A1 x{v.Item1}/{v.Item2:+0;-0;0}/+{v.Item3}", 1, v)));
            // Keyed by label, so two identical variants share a label, and the later result
            // overwrites the earlier one.
            var results = new Dictionary<string, (float onMap, float mostOnRoute, float randomRoute)>();
            foreach (var run in runs)
            {
                state.AscensionLevel = run.level;
                territory.chanceMultiplier = run.settings.Item1;
                territory.minLayerShift = run.settings.Item2;
                territory.extraElitesPerMap = run.settings.Item3;
                float onMap = 0f, mostOnRoute = 0f, randomRoute = 0f, firstLayer = 0f;
                for (int i = 0; i < 300; i++)
                {
                    // The seed depends only on i, so every run sees the same 300 seeds, and only
                    // the settings differ.
                    Map.Map map = Map.MapManager.GenerateForRun(config, $"elite-stats-{i}", act);
                    var counts = CountElites(map);
                    onMap += counts.total;
                    mostOnRoute += counts.most;
                    randomRoute += AverageWalkElites(map, i);
                    // The lowest layer holding an elite, or 16 when the map has none.
                    firstLayer += map.nodes.Where(n => n.nodeType == Map.NodeType.EliteEnemy)
                                           .Select(n => n.point.y).DefaultIfEmpty(16).Min();
                }
                results[run.label] = (onMap / 300f, mostOnRoute / 300f, randomRoute / 300f);
                ctx.Log($"act {act} {run.label}: elites on map {onMap / 300f:F2}, most on a route {mostOnRoute / 300f:F2}, " +
                        $"random route {randomRoute / 300f:F2}, first elite layer {firstLayer / 300f:F1}");
                // Yields a frame between runs so one batch of 300 maps doesn't hold up the game
                // for the whole act.
                yield return null;
            }
            var baseline = results["A0"];
            foreach (var run in runs.Skip(1))
            {
                var result = results[run.label];
                // Both the map average and the random-route average must reach 1.2 times the
                // baseline. Example: a baseline of 2.5 needs 3.0. The most-on-a-route figure is
                // only logged.
                ctx.Check(result.onMap >= baseline.onMap * 1.2f && result.randomRoute >= baseline.randomRoute * 1.2f,
                          $"act {act}: {run.label} has at least 20% more elites than Ascension 0",
                          $"map {baseline.onMap:F2} -> {result.onMap:F2}, random route {baseline.randomRoute:F2} -> {result.randomRoute:F2}");
            }
        }
        territory.chanceMultiplier = shipped.Item1;
        territory.minLayerShift = shipped.Item2;
        territory.extraElitesPerMap = shipped.Item3;
        state.CurrentAct = savedAct;
        state.AscensionLevel = savedLevel;
    }

    /// <summary>The average number of elites met on 40 random walks from the first layer.</summary>
    static float AverageWalkElites(Map.Map map, int seed)
    {
        // Nodes are indexed by grid point so outgoing points can be resolved to nodes.
        var byPoint = map.nodes.ToDictionary(n => n.point);
        var starts = map.nodes.Where(n => n.point.y == 0).ToList();
        if (starts.Count == 0) return 0f;
        // The seed is derived from the map index, so the walks are repeatable for the same map.
        var random = new System.Random(seed * 7919 + 17);
        int elites = 0;
        for (int walk = 0; walk < 40; walk++)
        {
            // Each walk starts on a random first-layer node and then takes a random outgoing edge
            // whose point exists on the map.
            Map.Node node = starts[random.Next(starts.Count)];
            // The step cap of 64 bounds each walk; the walk also ends at a node with no onward
            // edge.
            for (int step = 0; node != null && step < 64; step++)
            {
                if (node.nodeType == Map.NodeType.EliteEnemy) elites++;
                var next = node.outgoing.Where(byPoint.ContainsKey).ToList();
                node = next.Count == 0 ? null : byPoint[next[random.Next(next.Count)]];
            }
        }
        // Example: 80 elites met over the 40 walks gives 2.0.
        return elites / 40f;
    }

    /// <summary>The elites on the map, the most on any route and the fewest on any route.</summary>
    static (int total, int most, int fewest) CountElites(Map.Map map)
    {
        Dictionary<Vector2Int, Map.Node> byPoint = map.nodes.ToDictionary(n => n.point);
        // The memo is shared by all start nodes, so a route suffix reached from several starts is
        // computed once.
        var memo = new Dictionary<Vector2Int, (int, int)>();
        int total = map.nodes.Count(n => n.nodeType == Map.NodeType.EliteEnemy);
        var routes = map.nodes.Where(n => n.point.y == 0)
                              .Select(n => RouteElites(n, byPoint, memo))
                              .ToList();
        // A map with no first-layer nodes reports no routes, so most and fewest are both 0.
        if (routes.Count == 0) return (total, 0, 0);
        return (total, routes.Max(r => r.Item1), routes.Min(r => r.Item2));
    }

    /// <summary>The most and the fewest elites on any route from <paramref name="node"/> to the end,
    /// the node included, remembered per point.</summary>
    static (int, int) RouteElites(Map.Node node, Dictionary<Vector2Int, Map.Node> byPoint, Dictionary<Vector2Int, (int, int)> memo)
    {
        if (memo.TryGetValue(node.point, out var known)) return known;
        int here = node.nodeType == Map.NodeType.EliteEnemy ? 1 : 0;
        // Only edges to points that exist on the map are followed.
        var onward = node.outgoing.Where(byPoint.ContainsKey).Select(p => RouteElites(byPoint[p], byPoint, memo)).ToList();
        // Example: an elite node whose children give (2,0) and (1,1) yields (3,1). A node with no
        // onward edges counts only itself.
        var result = onward.Count == 0 ? (here, here) : (here + onward.Max(r => r.Item1), here + onward.Min(r => r.Item2));
        memo[node.point] = result;
        return result;
    }

    /// <summary>The picker's header text, or null when the picker isn't up.</summary>
    static string PickerHeader()
    {
        // GameObject.Find returns only active objects, so a hidden picker reads as null.
        GameObject go = GameObject.Find("AscensionPicker");
        if (go == null) return null;
        // Inactive children are searched too, so a hidden header is still read.
        return go.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == "Header")?.text;
    }

    /// <summary>
    /// The six Champion trait status ids. Tests count how many of them a unit has.
    /// </summary>
    static readonly string[] ChampionTraits =
    {
        "asc_vengeful", "asc_spellward", "asc_ironclad", "asc_mana_thief", "asc_unshakable", "asc_regenerating",
    };

    /// <summary>
    /// The fight counts as over when the battle ends or the victory screen is up.
    /// </summary>
    static bool ended() => HarnessFlows.BattleOver() || (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing);

    /// <summary>
    /// The Attack flow with retries: ATTACK, move onto a living enemy, confirm, and give each confirm up
    /// to 8 seconds to take before trying again.
    /// </summary>
    static IEnumerator AttackOnce(HarnessContext ctx)
    {
        // The controller and acting unit are read once; Finished compares against them to see
        // whether the turn moved on.
        BattleController bc = BattleController.Instance;
        int logFrom = BattleLog.Entries.Count;
        BattleUnit actor = bc.currentUnit;
        string actorName = actor?.UnitName ?? "";
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Attack asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        // Taken again after target selection, so only log entries written from the confirm onward
        // are searched for the actor's "uses" line.
        logFrom = BattleLog.Entries.Count;
        actorName = actor?.UnitName ?? "";
        // Up to 4 confirms, each followed by an 8-second wait for the action to take.
        for (int attempt = 0; attempt < 4 && !Finished(); attempt++)
        {
            for (int i = 0; i < 8; i++)
            {
                // Moves Right while the hover is on an enemy that isn't alive, and Left while it
                // is on nothing or on an ally, for up to 8 presses, until a living enemy is
                // hovered.
                BattleUnit hover = CurrentHover();
                if (hover != null && hover.IsEnemy && hover.IsAlive()) break;
                yield return ctx.Press(hover != null && hover.IsEnemy ? KeyBindingManager.GameAction.NavigateRight
                                                                      : KeyBindingManager.GameAction.NavigateLeft,
                                       settle: 3);
            }
            if (attempt > 0)
                ctx.Log($"attack confirm retry {attempt} (target selecting {bc.IsTargetSelecting}, " +
                        $"on {CurrentHover()?.UnitName ?? "nothing"})");
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
            float windowEnds = Time.realtimeSinceStartup + 8f;
            while (!Finished() && Time.realtimeSinceStartup < windowEnds)
                yield return null;
        }
        // Declared after its first use, which C# allows for local functions. It captures logFrom
        // and actorName, so it sees their latest values.
        bool Finished() => HarnessFlows.BattleOver()
                        || BattleLog.Entries.Skip(logFrom).Any(e => e.Text.Contains(actorName) && e.Text.Contains("uses"))
                        || !HarnessFlows.IsPlayerTurn() || bc.currentUnit != actor;
        // A screenshot is kept only when all attempts failed to make the attack go off.
        if (!Finished())
            yield return ctx.Screenshot("attack_stuck");
        ctx.Check(Finished(), "the attack goes off");
    }

    /// <summary>After a win: confirm the rewards, advance the level-ups and wait to be back on the map.</summary>
    static IEnumerator FinishVictory(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
                                   30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        // Waits before Confirm so the rewards screen is ready to take input.
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
        FieldMenu menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        yield return AdvanceLevelUps(ctx, menu);
        // Back on the map means three things: the battle controller is gone, the map is ready, and
        // the tracker is unlocked.
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady() &&
                                         !Map.MapPlayerTracker.Instance.Locked,
                                   30f, "back on the map");
        yield return ctx.Wait(0.5f);
    }

    /// <summary>Advance every level-up step: confirm the readout, put all remaining stats in.</summary>
    static IEnumerator AdvanceLevelUps(HarnessContext ctx, FieldMenu menu)
    {
        // Up to 24 steps, one second apart. It returns as soon as the battle, the menu or its
        // victory flow is gone.
        for (int i = 0; i < 24; i++)
        {
            yield return ctx.Wait(1f);
            if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled ||
                !menu.IsVictoryFlowActive)
                yield break;
            PostVictoryContinueButton post = UnityEngine.Object.FindAnyObjectByType<PostVictoryContinueButton>();
            // The continue button takes priority; when it is up, Confirm advances past the
            // readout.
            if (post != null && post.isActiveAndEnabled)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
            }
            else if (menu.IsLevelUpPanelActive)
            {
                // Unspent points are zeroed before OnAllStatsPutIn so the panel can close without
                // stats being assigned through the UI.
                PartyMember member = menu.GetSelectedEntry()?.partyMember;
                if (member != null)
                    member.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
            }
            else
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm, settle: 3);
            }
        }
    }

    static int FuryTurns(BattleUnit unit)
    {
        StatusInstance status = unit.member.AllStatuses.Values
                                     .FirstOrDefault(s => s.Header.Json.id == "asc_fury");
        // Returns -1 both when the unit has no Fury status and when its remaining turns are null.
        return status == null ? -1 : status.RemainingTurns ?? -1;
    }

    /// <summary>Every prompt line that is up right now, in screen order: the title and all the rows.</summary>
    static IEnumerable<string> EventTexts()
    {
        EventScreenController ev = EventScreenController.Instance;
        if (ev == null) return Enumerable.Empty<string>();
        // Only active texts are read, trimmed, with blanks dropped. The sequence is lazy, so the
        // texts are read when the caller joins them.
        return ev.GetComponentsInChildren<TMP_Text>(false)
                 .Select(t => t.text?.Trim())
                 .Where(t => !string.IsNullOrEmpty(t));
    }

    /// <summary>The target the navigator has hovered, if any.</summary>
    static BattleUnit CurrentHover() => (BattleCursorNavigator.Instance?.CurrentHover as IBattleUnitView)?.Unit;
}
