/*
 * Scenario coroutines drive the game through scripted key presses and direct calls, recording each
 * expectation with ctx.Check on a shared HarnessContext. Most scenarios start a fresh run from the
 * fixed seed and stop as soon as ctx.Passed turns false, so a failed step never lets later steps
 * run against the wrong screen. The replay scenarios capture a fight's log lines twice, once per
 * play, and compare them index by index, using Line to print the first differing pair. Some
 * scenarios change global state, such as the frame rate, Time.timeScale or the battle presenter,
 * for the length of a fight and reset it to 60 fps, scale 1 or null afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;

/// <summary>
/// The game's live behaviour, driven one scenario at a time and checked as it goes.
/// </summary>
public static partial class HarnessScenarios
{
    /// <summary>
    /// Player turns the attack script plays in each half of BattleReplay. The first play must leave
    /// the fight running so there is something to retry, which the alive check confirms.
    /// </summary>
    private const int ReplayPlayerTurns = 4;
    /// <summary>
    /// Turn count for each play in RetryBattleStart. That fight is later won through WinFight, so
    /// it only needs to survive long enough to be retried.
    /// </summary>
    private const int RetryPlayerTurns = 2;
    /// <summary>
    /// A fixed seed is passed to StartNewRun by most scenarios, so every one begins from the same
    /// run and two plays of a fight can be compared line for line.
    /// </summary>
    private const string Seed = "harness-seed-1";

    /// <summary>
    /// Every formation is fought twice headless, once uncapped and once at 30 fps, and both
    /// fights must log the same lines. Failures say which line diverged and what came before it.
    /// </summary>
    private static IEnumerator ReplaySweep(HarnessContext ctx)
    {
        // Every later step needs a run in progress, so a failed start ends the scenario at once.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // The headless presenter is installed before any fight. The finally block clears it and
        // restores time scale and frame rate even if a fight throws or the coroutine is stopped
        // early.
        BattleController.PresenterOverride = new HeadlessBattlePresenter();
        // Blank ids are dropped and only ids that SweepIncludes accepts are kept. Sorting
        // ordinally keeps the sweep order and the divergence report independent of database order
        // and culture.
        var formations = GameDatabase.Instance.GetAll<FormationJson>()
            .Select(f => f.id).Where(id => !string.IsNullOrEmpty(id) && HarnessFlows.SweepIncludes(id))
            .OrderBy(id => id, StringComparer.Ordinal).ToList();
        // Formations whose two fights logged different lines. An empty list after the loop is the
        // pass condition.
        var diverged = new List<string>();
        try
        {
            foreach (var formation in formations)
            {
                // Fresh lists for each formation, so one formation's lines never leak into the
                // next formation's comparison.
                var first = new List<string>();
                var second = new List<string>();
                // A frame rate of -1 removes the cap, so the first fight runs as fast as frames
                // can be produced.
                Application.targetFrameRate = -1;    // as fast as the pipeline goes
                yield return HarnessFlows.FightHeadless(ctx, formation, 20f, first);
                Application.targetFrameRate = 30;    // the game's own clock
                // The capped run gets time scale 10 against 20 for the uncapped one; both scales
                // are passed straight to FightHeadless.
                yield return HarnessFlows.FightHeadless(ctx, formation, 10f, second);
                // Walks to the length of the longer log and stops at the first index where the
                // logs differ or one has run out. For example, if first has 10 lines and second
                // has 8 matching lines, at becomes 8 and the replay line prints as "(ended)".
                int at = -1;
                for (int i = 0; i < Mathf.Max(first.Count, second.Count) && at < 0; i++)
                    if (i >= first.Count || i >= second.Count || first[i] != second[i]) at = i;
                if (at >= 0)
                {
                    diverged.Add(formation);
                    ctx.Log($"{formation} diverged at line {at} of {first.Count}/{second.Count}:\n" +
                            $"  first:  {Line(first, at)}\n  replay: {Line(second, at)}\n" +
                            $"  before: {string.Join(" / ", first.Skip(Mathf.Max(0, at - 6)).Take(Mathf.Min(6, at)))}");
                }
                else ctx.Log($"{formation}: {first.Count(l => l.StartsWith("draw"))} draws, {first.LastOrDefault() ?? "nothing logged"}");
            }
        }
        finally { BattleController.PresenterOverride = null; Time.timeScale = 1f; Application.targetFrameRate = 60; }
        // The verdict comes after the loop, so every formation is fought and logged before one
        // failing formation fails the scenario.
        ctx.Check(diverged.Count == 0, "every formation replays exactly",
                  diverged.Count == 0 ? $"{formations.Count} formations" : $"{diverged.Count} of {formations.Count} diverged: {string.Join(", ", diverged)}");
    }

    /// <summary>
    /// A fight played at the normal rate and then retried from the pause menu at 23 fps
    /// must log the same lines both times.
    /// </summary>
    private static IEnumerator BattleReplay(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Floor 2 is written into the run state before the battle is entered, so the fight starts
        // with that floor number.
        ExpeditionState.Instance.currentFloorNumber = 2;
        // Each recorder is disposed when its using block closes, before the next play starts. Its
        // Lines are read only after both plays.
        var first = new HarnessFlows.BattleRecorder();
        using (first)
        {
            yield return HarnessFlows.EnterFirstBattle(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.PlayAttackScript(ctx, first, ReplayPlayerTurns, false);
        }
        // The using block has already ended here, so the recorder is disposed whether the script
        // passed or not.
        if (!ctx.Passed) yield break;
        // Kept so the check after the retry can show the formation that was expected.
        string formation = ExpeditionState.Instance.currentFormation;
        yield return ctx.Screenshot("first_play");
        // The retry needs a battle that is still running. If the scripted turns ended the fight,
        // the scenario stops here.
        bool alive = BattleController.Instance != null && BattleController.Instance.battleInProgress;
        if (!ctx.Check(alive, "the fight is still going, so it can be retried",
                       alive ? null : "it ended first; lower ReplayPlayerTurns")) yield break;

        var second = new HarnessFlows.BattleRecorder();
        using (second)
        {
            // Holding the old controller lets the later wait tell the retry's new controller apart
            // from the one it replaces.
            var oldController = BattleController.Instance;
            yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.Activate(ctx, "RetryButton", KeyBindingManager.GameAction.NavigateDown);
            yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Confirm", 3, "RETRY asks to confirm", true);
            if (!ctx.Passed) yield break;
            // The rate is set just before confirming, so the whole retried fight runs at 23 fps.
            // It goes back to 60 once the script has played.
            Application.targetFrameRate = 23;
            yield return HarnessFlows.Activate(ctx, "ConfirmButton", KeyBindingManager.GameAction.NavigateUp);
            // Succeeds only when a different controller instance exists and its battle is running.
            // It allows up to 90 for the rebuild.
            yield return ctx.WaitUntil(
                () => BattleController.Instance != null && BattleController.Instance != oldController &&
                      BattleController.Instance.battleInProgress,
                90, "retry lands in a fresh copy of the fight", true);
            if (!ctx.Passed) yield break;
            // This check does not stop the scenario. A wrong formation still lets the line
            // comparison run and show how the fights differ.
            ctx.Check(ExpeditionState.Instance.currentFormation == formation, "retry restarts the same fight",
                      $"{formation} -> {ExpeditionState.Instance.currentFormation}");
            yield return HarnessFlows.PlayAttackScript(ctx, second, ReplayPlayerTurns, true);
            Application.targetFrameRate = 60;
        }
        yield return ctx.Screenshot("replay");

        List<string> played = first.Lines;
        List<string> retried = second.Lines;
        // Same first-difference search as in ReplaySweep. An index of -1 means both logs are the
        // same length and match line for line.
        int index = -1;
        for (int i = 0; i < Mathf.Max(played.Count, retried.Count) && index < 0; i++)
            if (i >= played.Count || i >= retried.Count || played[i] != retried[i]) index = i;
        // Counted from the first play only. At least two turns and one draw show that the script
        // did more than open the fight.
        int turns = played.Count(l => l.StartsWith("turn"));
        int draws = played.Count(l => l.StartsWith("draw"));
        ctx.Check(turns >= 2 && draws > 0, "the script played a real fight", $"{turns} player turns, {draws} draws");
        ctx.Check(index == -1, "the retried fight replays exactly at 23 fps",
                  index == -1 ? $"{turns} player turns, {draws} draws, identical"
                              : $"line {index} of {played.Count}/{retried.Count}:\n  first:  {Line(played, index)}\n  replay: {Line(retried, index)}");

        // The first play's log is always written out. The replay's log is written only on a
        // mismatch, so a failure can be read side by side.
        ctx.Log($"first play:\n{string.Join("\n", played)}");
        if (index != -1) ctx.Log($"replay:\n{string.Join("\n", retried)}");
    }

    /// <summary>
    /// Returns the line at index, or "(ended)" when that log is shorter. Callers pass only a found
    /// index, which is never negative.
    /// </summary>
    private static string Line(List<string> lines, int index) => index < lines.Count ? lines[index] : "(ended)";

    /// <summary>
    /// Retrying re-attempts the fight from where it began: gold, the lead's HP and the map
    /// position come back as they were when it started, the autosave is left alone, and the
    /// retried copy logs the same lines. Winning it then hands back to the map, which autosaves.
    /// </summary>
    private static IEnumerator RetryBattleStart(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // The map must accept input before the run state and autosave are read, so these snapshots
        // reflect a settled map.
        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10, "map is selectable");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        // Raw autosave text, taken before any change, so the later check can compare the whole
        // file byte for byte.
        string autosave = File.ReadAllText(RunSaveService.SavePath);
        var run = ExpeditionState.Instance;
        // Anything the run had moved on needs to come back too - a value the retry kept
        // from the loser would pass a check made against the fight's own starting point.
        int savedGold = run.Gold;
        // The floor is recorded before the fight, so the retry can be checked for leaving it
        // unchanged.
        int savedFloor = run.currentFloorNumber;
        // Gold and HP are changed after the autosave, so the fight's starting state differs from
        // the save. For example, gold 100 becomes 350 against an autosave holding 100. HP 37
        // becomes floor(18.5) = 18, and HP 1 becomes floor(0.5) = 0, which the max lifts back to
        // 1.
        run.Gold += 250;
        var lead = run.party.PartyMembers[0];
        lead.CurrHP = Mathf.Max(1f, Mathf.Floor(lead.CurrHP * 0.5f));
        int startGold = run.Gold;
        float startHp = lead.CurrHP;
        // The path length at the start lets the retry be checked for not stepping onto any node.
        int startPath = run.currentSlayMap.path.Count;

        var first = new HarnessFlows.BattleRecorder();
        using (first)
        {
            // The fight is entered by formation id straight from the map. The check records
            // whether EnterBattle reported success.
            ctx.Check(Map.MapPlayerTracker.EnterBattle("soldier_butterfly_bunny"), "a fight starts straight from the map");
            yield return ctx.WaitUntil(() => BattleController.Instance != null &&
                                             BattleController.Instance.battleInProgress, 60, "fight starts");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.PlayAttackScript(ctx, first, RetryPlayerTurns, false);
        }
        if (!ctx.Passed) yield break;
        bool alive = BattleController.Instance != null && BattleController.Instance.battleInProgress;
        if (!ctx.Check(alive, "the fight is still going, so it can be retried")) yield break;

        var second = new HarnessFlows.BattleRecorder();
        using (second)
        {
            var oldController = BattleController.Instance;
            yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.Activate(ctx, "RetryButton", KeyBindingManager.GameAction.NavigateDown);
            yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Confirm",
                                       3, "RETRY asks to confirm", true);
            if (!ctx.Passed) yield break;
            // Searches every active TMP_Text for the exact prompt, so text left on a disabled
            // object does not count.
            ctx.Check(UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                          .Any(t => ((Behaviour)t).isActiveAndEnabled && t.text == "Restart this battle?"),
                      "it asks to restart the battle");
            yield return ctx.Screenshot("retry_confirm");

            yield return HarnessFlows.Activate(ctx, "ConfirmButton", KeyBindingManager.GameAction.NavigateUp);
            yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance != oldController &&
                                             BattleController.Instance.battleInProgress, 90, "retry lands in a fresh copy of the fight");
            if (!ctx.Passed) yield break;

            // Read again from the singleton, so the checks below look at the instance that is
            // current after the retry.
            run = ExpeditionState.Instance;
            ctx.Check(run.currentFormation == "soldier_butterfly_bunny", "retry restarts the same fight",
                      run.currentFormation);
            // The expected gold is startGold, which includes the +250, not savedGold from the
            // autosave. A retry that reloaded the save would fail here by 250.
            ctx.Check(run.Gold == startGold, "gold is as the fight began, not as the autosave has it",
                      $"{run.Gold}; began {startGold}, autosave {savedGold}");
            // HP is a float, so it is compared approximately against the halved value recorded at
            // the start.
            ctx.Check(Mathf.Approximately(run.party.PartyMembers[0].CurrHP, startHp), "so is the lead's HP",
                      $"{run.party.PartyMembers[0].CurrHP}, began {startHp}");
            ctx.Check(run.currentSlayMap.path.Count == startPath && run.currentFloorNumber == savedFloor,
                      "no node is stepped onto",
                      $"path {run.currentSlayMap.path.Count} (was {startPath}), floor {run.currentFloorNumber} (was {savedFloor})");
            // Compared with the text captured before the fight, so any rewrite of the save file
            // during the fight or the retry fails this check.
            ctx.Check(File.ReadAllText(RunSaveService.SavePath) == autosave, "the autosave is left alone");
            yield return ctx.Screenshot("retried");
            yield return HarnessFlows.PlayAttackScript(ctx, second, RetryPlayerTurns, false);
        }
        if (!ctx.Passed) yield break;

        List<string> played = first.Lines;
        List<string> retried = second.Lines;
        // Same first-difference search, here between the play before the retry and the retried
        // copy.
        int index = -1;
        for (int i = 0; i < Mathf.Max(played.Count, retried.Count) && index < 0; i++)
            if (i >= played.Count || i >= retried.Count || played[i] != retried[i]) index = i;
        ctx.Check(played.Count(l => l.StartsWith("draw")) > 0, "the script played a real fight", $"{played.Count} lines");
        ctx.Check(index == -1, "the retried fight replays exactly",
                  index == -1 ? $"{played.Count} lines"
                              : $"line {index}:\n  first:  {Line(played, index)}\n  retry:  {Line(retried, index)}");

        // The retried fight is won outright to check the hand-back to the map that follows a
        // victory.
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        // The pauses before and after Confirm give the rewards screen time to accept and process
        // input.
        yield return ctx.Wait(2.5f);
        // Taken while the battle controller still exists. The controller is gone by the time the
        // map wait succeeds.
        FieldMenu menu = BattleController.Instance.fieldMenu;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(1.5f);
        yield return AdvanceLevelUps(ctx, menu, () => false);
        // All three conditions must hold at once: no battle controller, the map ready, and map
        // input unlocked.
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady() &&
                                         !Map.MapPlayerTracker.Instance.Locked,
                                   30, "the won fight hands back to the map, unlocked");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        RunSaveData saved = RunSaveService.Load();
        // The path length must match the start. Gold may only have grown from startGold, which
        // allows for any reward the win added.
        ctx.Check(saved != null && saved.Map.path.Count == startPath && saved.Gold >= startGold,
                  "the map autosaves the won fight",
                  saved == null ? "no save" : $"path {saved.Map.path.Count}, gold {saved.Gold}");
        yield return ctx.Screenshot("map_after_retried_win");
    }

    private static IEnumerator FieldMenuExit(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10, "map is selectable");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        var run = ExpeditionState.Instance;
        // Gold is raised after the map has settled, so the live run differs from the autosave and
        // the exit save must carry the extra 37.
        run.Gold += 37;
        int gold = run.Gold;
        int floor = run.currentFloorNumber;
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        ctx.Check(ExitLabel() == "Main Menu", "the last button reads Main Menu", ExitLabel() ?? "missing");
        yield return ctx.Screenshot("field_menu");

        // The first activation of Exit is expected to keep the menu open and only relabel the
        // button to ask for confirmation.
        yield return HarnessFlows.Activate(ctx, "Exit", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(HarnessFlows.FieldMenuOpen() && ExitLabel() == "Confirm?", "the first press only asks", ExitLabel());
        yield return ctx.Wait(2.5f);
        yield return ctx.Screenshot("field_menu_confirm");
        // Moving off the button and back tests that the confirmation resets when the cursor leaves
        // it. Two Confirms are then needed again to exit.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
        ctx.Check(ExitLabel() == "Main Menu", "moving off takes the question back", ExitLabel());
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.HoverName() == "Exit", "back on it", HarnessFlows.HoverName());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        ctx.Check(HarnessFlows.FieldMenuOpen() && ExitLabel() == "Confirm?", "it asks again", ExitLabel());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
                                   30, "the second press reaches the title screen");
        if (!ctx.Passed) yield break;

        // The save is read once the title screen is up, so it reflects what was written on the way
        // out.
        RunSaveData saved = RunSaveService.Load();
        ctx.Check(saved != null && saved.Gold == gold && saved.currentFloorNumber == floor,
                  "the run is saved on the way out, with what changed since the autosave",
                  saved == null ? "no save" : $"gold {saved.Gold} (live {gold}), floor {saved.currentFloorNumber}");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("title");

        // Continue is invoked on the title screen object directly rather than through input.
        UnityEngine.Object.FindAnyObjectByType<StartScreen>().ContinueRun();
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60, "Continue reaches the map");
        if (!ctx.Passed) yield break;
        run = ExpeditionState.Instance;
        ctx.Check(run.Gold == gold && run.currentFloorNumber == floor, "Continue picks the run up where it was left",
                  $"gold {run.Gold}, floor {run.currentFloorNumber}");
        // After Continue, the field menu is opened again to check that the exit label has returned
        // to its first state.
        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10, "map is selectable");
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5, "the field menu opens again");
        yield return ctx.Wait(0.6f);
        ctx.Check(ExitLabel() == "Main Menu", "still reading Main Menu", ExitLabel() ?? "missing");
    }

    /// <summary>
    /// True only when a shop instance exists and reports that it is showing.
    /// </summary>
    private static bool ShopShowing() => ShopMenu.Instance != null && ShopMenu.Instance.IsShowing;

    /// <summary>
    /// The final argument to the first wait is false, unlike the calls that pass true. Cancel is
    /// then pressed up to eight times, 0.4 apart, stopping as soon as the menu closes, and closing
    /// is checked only at the end.
    /// </summary>
    private static IEnumerator CloseFieldMenu(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 10, "opening field menu", false);
        yield return ctx.Wait(0.5f);
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "opening field menu closes");
    }

    private static IEnumerator ConfigMenu(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        // The field menu counts as open only when its object is active in the hierarchy.
        yield return ctx.WaitUntil(() => FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy,
                                   5, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("field_menu");
        yield return HarnessFlows.Activate(ctx, "Config", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);
        yield return ctx.Screenshot("config");
        // The adjustments below assume the cursor starts on the Sound bar, so a wrong start stops
        // the scenario.
        ctx.Check(HarnessFlows.HoverName() == "SoundVolume", "Config opens on the Sound bar", "on " + HarnessFlows.HoverName());
        if (!ctx.Passed) yield break;

        // Three Lefts are expected to lower Sound by 0.3 in total, within 0.01, for example from
        // 0.8 to 0.5. The time mark lets the preview sound be found afterwards.
        float sound = SoundSettings.SoundVolume;
        float mark = Time.unscaledTime;
        for (int i = 0; i < 3; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
        ctx.Check(Mathf.Abs(SoundSettings.SoundVolume - (sound - 0.3f)) < 0.01f, "three Lefts take Sound down 30%",
                  $"{sound:0.##} -> {SoundSettings.SoundVolume:0.##}");
        ctx.Check(HarnessFlows.PlayedSince(mark, "battle/hit"), "changing Sound plays a preview");
        ctx.Check(HarnessFlows.HoverName() == "SoundVolume", "left/right adjust instead of moving the cursor");

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.HoverName() == "MenuSoundVolume", "Down reaches the Menu Sounds bar", "on " + HarnessFlows.HoverName());
        // Six Rights must end at exactly 1, so the bar has to clamp at the top rather than pass
        // it.
        for (int i = 0; i < 6; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        ctx.Check(Mathf.Approximately(SoundSettings.MenuSoundVolume, 1f), "Right tops Menu Sounds out at 100%",
                  $"{SoundSettings.MenuSoundVolume:0.##}");
        // Holding Left for 0.9 must reach 0.71 or lower from 1. That takes at least three steps of
        // 0.1 (1.0 to 0.7), so a hold that stepped only once or twice fails.
        yield return ctx.Hold(KeyBindingManager.GameAction.NavigateLeft, 0.9f);
        ctx.Check(SoundSettings.MenuSoundVolume <= 0.71f, "holding Left keeps stepping down",
                  $"{SoundSettings.MenuSoundVolume:0.##}");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("config_adjusted");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);
        ctx.Check(HarnessFlows.HoverName() != "SoundVolume" && HarnessFlows.HoverName() != "MenuSoundVolume",
                  "Cancel leaves the Config screen", "on " + HarnessFlows.HoverName());
    }

    private static IEnumerator Sounds(HarnessContext ctx)
    {
        // The sound library is checked before a run starts. Every id must resolve through
        // SoundLibrary.Get.
        var ids = SoundLibrary.AllIds.ToList();
        ctx.Check(ids.Count >= 40, "sound library indexed", $"{ids.Count} ids");
        var missing = ids.Where(id => SoundLibrary.Get(id) == null).ToList();
        ctx.Check(missing.Count == 0, "every sound file loads", missing.Count == 0 ? null : string.Join(", ", missing));

        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        Script lua = LuaEnvironment.Instance.CoreScript;
        float mark = Time.unscaledTime;
        // DoString returns the Lua result as a DynValue. The call must both return true and appear
        // among the sounds played since the mark.
        bool played = lua.DoString("return Sound.play('battle/fire')").CastToBool();
        ctx.Check(played && HarnessFlows.PlayedSince(mark, "battle/fire"), "Lua Sound.play plays a sound");
        // A missing id must make Sound.play return false.
        ctx.Check(!lua.DoString("return Sound.play('battle/no_such_sound')").CastToBool(), "Sound.play of a missing id is a no-op");

        mark = Time.unscaledTime;
        // The default "death" sound is expected to play under the id battle/death, which shows the
        // defaults file was loaded.
        BattleSounds.PlayDefault("death");
        ctx.Check(HarnessFlows.PlayedSince(mark, "battle/death"), "sound_defaults.lua loads (its death sound plays)");

        // The null-conditional means a missing action leaves fireball null, which fails the check
        // instead of throwing.
        DynValue fireball = GameDatabase.Instance.GetAction("fireball")?.Sounds;
        ctx.Check(fireball != null && fireball.Type == DataType.Table &&
                  fireball.Table.Get("cast").CastToString() == "battle/fireball" &&
                  fireball.Table.Get("hit").CastToString() == "battle/fire_hit",
                  "fireball's Lua names its fire sounds");
        DynValue pass = GameDatabase.Instance.GetAction("pass_turn")?.Sounds;
        // The cast entry must be the boolean false itself, not a missing or nil value.
        ctx.Check(pass != null && pass.Type == DataType.Table &&
                  pass.Table.Get("cast").Type == DataType.Boolean && !pass.Table.Get("cast").Boolean,
                  "Pass's Lua silences its cast with false");

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        // Each UI sound check resets the mark just before its action, so it sees only sounds
        // played after that action.
        mark = Time.unscaledTime;
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/open"), "opening the pause menu plays ui/open");
        mark = Time.unscaledTime;
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/cursor"), "moving the cursor plays ui/cursor");
        // Activating Retry opens its confirm page. The first Cancel backs out of that page, and
        // the second Cancel closes the pause menu.
        yield return HarnessFlows.Activate(ctx, "RetryButton", KeyBindingManager.GameAction.NavigateDown);
        mark = Time.unscaledTime;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/cancel"), "backing out of a confirm plays ui/cancel");
        mark = Time.unscaledTime;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3, "Cancel closes the pause menu");
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/close"), "closing the pause menu plays ui/close");
        if (!ctx.Passed) yield break;

        yield return ctx.Wait(0.3f);
        mark = Time.unscaledTime;
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/confirm"), "choosing ATTACK plays ui/confirm");
        yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting, 5, "Attack asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        mark = Time.unscaledTime;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // Either the hit sound or the miss sound satisfies the wait, since the attack may land or
        // miss. It allows up to 45 for the attack to finish.
        yield return ctx.WaitUntil(() => HarnessFlows.PlayedSince(mark, "battle/hit") || HarnessFlows.PlayedSince(mark, "battle/miss"),
                                   45, "an Attack lands with battle/hit (or misses with battle/miss)");
        // The swing plays before the hit or miss, so by this point it must already be among the
        // sounds played since the mark.
        ctx.Check(HarnessFlows.PlayedSince(mark, "battle/swing"), "an Attack starts with battle/swing");
        ctx.Log(HarnessDiagnostics.DescribeBattle());
        yield return ctx.Screenshot("after_attack");
        // Every recent sound is logged with its time to two decimals, which helps trace any check
        // above that failed.
        ctx.Log("sounds played: " + string.Join(", ", SoundPlayer.Recent.Select(r => $"{r.id}@{r.time:0.00}")));
    }
}
