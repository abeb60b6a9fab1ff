/*
 * Runs scripted end-to-end checks of the game as coroutines, registered by name in a table that a
 * runner looks up to pick a scenario. Each scenario drives the game through HarnessContext and
 * HarnessFlows steps, such as starting a run, pressing keys, waiting for a condition, taking
 * screenshots and recording checks. It tests ctx.Passed after most steps so that later steps are
 * skipped once an earlier one fails. The level-up scenario compares string fingerprints of the
 * screen taken before and after pausing. The stage-swap scenario fights each formation twice and
 * compares the two logs line by line. It overrides the battle presenter, the time scale and the
 * frame rate, and restores them in a finally block. The small predicates and text readers at the
 * end are helpers that the scenarios use to query battle and menu state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;


public static partial class HarnessScenarios
{
    /// <summary>
    /// Maps each scenario name to a factory that takes the context and returns the coroutine to
    /// run. The two burn-text entries wrap BurnText in lambdas that fix a formation id and an int
    /// array. If two entries share a key, the collection initializer's Add throws while the type is
    /// being initialized.
    /// </summary>
    public static readonly Dictionary<string, Func<HarnessContext, IEnumerator>> All =
        new Dictionary<string, Func<HarnessContext, IEnumerator>>
        {
            { "smoke", Smoke },
            { "pause_menu", PauseMenu },
            { "combat_log", CombatLog },
            { "controls_rebind", ControlsRebind },
            { "victory_pause", VictoryPause },
            { "diag_battle", BattleLifecycle },
            { "sounds", Sounds },
            { "config_menu", ConfigMenu },
            { "shop_reentry", ShopCanBeRevisited },
            { "recruit_job_preference", RecruitNeverRepeats },
            { "battle_replay", BattleReplay },
            { "retry_battle_start", RetryBattleStart },
            { "field_menu_exit", FieldMenuExit },
            { "replay_sweep", ReplaySweep },
            { "sleep_duration", SleepRunsItsCourse },
            { "whetstone_canteen", WhetstoneCanteen },
            { "mindleech_osmose", Osmose },
            { "burn_text_phoenix", ctx => BurnText(ctx, "firebird", new[] { 6, 4 }) },
            { "burn_text_weapon_master", ctx => BurnText(ctx, "gilgamesh", new[] { 5 }) },
            { "coiled_spring", CoiledSpring },
            { "spellblade_big_picture", MultiTargetCureStoresOnce },
            { "stage_swap", StageSwap },
            { "stage_placeholder_ui", StagePlaceholderUi },
            { "stage_proof", StageProof },
            { "command_menu_nav", Navigation },
            { "field_menu_subscreen_to_items", PartyListSlides },
            { "cast_time_entries", CastTimeEntries },
            { "tutorial_tips", Walkthrough },
            { "super_jump_turns", SuperJumpTurns },
            { "ascension", HarnessAscension.Scenario },
            { "elite_stats", HarnessAscension.EliteStats },
        };

    /// <summary>
    /// The default formations for StageSwap, used when neither of its environment variables widens
    /// or narrows the set. Membership is tested with exact, case-sensitive string equality.
    /// </summary>
    private static readonly string[] StageSwapFormations =
    {
        "archmage", "clockwork_foundry", "cog_swarm", "flame_mammoth", "flankers", "graveyard", "mom_bomb",
        "olgoi", "shaman_bats", "shredder", "sting_chameleon", "storm_eagle", "the_burrow", "zu",
    };

    /// <summary>
    /// Wins the first battle one experience point short of a level-up. It then pauses over three
    /// victory screens in turn: the level-up screen, the stat points screen and the continue
    /// prompt. Each time it checks that pausing, opening PARTY and resuming change nothing
    /// underneath.
    /// </summary>
    private static IEnumerator VictoryPause(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        // Sit on the threshold of level 2 so the victory extras have something to show.
        foreach (BattlePlayer player in BattleController.Instance.playerUnits)
        {
            PartyMember pm = player.partyMember;
            // Raises Exp to one below the next level's requirement but never lowers it. For
            // example, with 100 needed and 40 held, Exp becomes 99; with 120 already held, it
            // stays 120.
            pm.Exp = Mathf.Max(pm.Exp, LuaLevelingRules.GetExpForLevel(pm, pm.Level + 1) - 1);
        }

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;

        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f,
            "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        // Waits before confirming so the rewards screen has time to settle before Confirm moves
        // past it.
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // The level-up screens come up.
        FieldMenu menu = BattleController.Instance.fieldMenu;
        yield return ctx.WaitUntil(() => menu.isActiveAndEnabled && menu.IsVictoryFlowActive, 15f,
            "the level-up screens come up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);
        yield return ctx.Screenshot("level_up");

        // Fingerprint of the current level-up screen, compared after the pause menu closes at the
        // check below.
        string screen = LevelUpScreen(menu);
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        // A null overlay instance counts as closed. The check passes only when the overlay is
        // neither open nor mid-transition.
        ctx.Check(FieldMenuInspectOverlay.Instance is null || (!FieldMenuInspectOverlay.Instance.IsOpen && !FieldMenuInspectOverlay.Instance.IsBusy),
            "the menu key no longer opens the party screen directly");
        // Approximately is used because timeScale is a float that is set rather than counted.
        ctx.Check(Mathf.Approximately(Time.timeScale, 0f), "time is frozen", $"timeScale {Time.timeScale}");
        yield return ctx.Screenshot("level_up_paused");

        yield return HarnessFlows.Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance is { IsOpen: true }, 5f,
            "PARTY opens the read-only field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("level_up_party");

        // From the PARTY screen, the FieldMenu key must return to the pause menu's Main page, not
        // close everything.
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() =>
            (FieldMenuInspectOverlay.Instance is null || !FieldMenuInspectOverlay.Instance.IsOpen)
                && BattlePauseMenu.Instance.PageName == "Main",
            5f, "the menu key returns from PARTY to the pause menu");
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.Activate(ctx, "ResumeButton", KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "RESUME closes the menu");
        if (!ctx.Passed) yield break;
        ctx.Check(Time.timeScale > 0f, "time resumes on close", $"timeScale {Time.timeScale}");
        // The victory flow must still be active, and the fingerprint must match the one taken
        // before pausing.
        ctx.Check(menu.IsVictoryFlowActive && LevelUpScreen(menu) == screen, "the level-up screen is as it was",
            screen + " -> " + LevelUpScreen(menu));

        // Step through the level-ups until the stat points screen is up.
        yield return AdvanceLevelUps(ctx, menu, () => menu.IsLevelUpPanelActive);
        // Check returns its result, so a missing stat points screen ends the scenario here.
        if (!ctx.Check(menu.IsLevelUpPanelActive, "the stat points screen comes up")) yield break;
        yield return ctx.Wait(0.5f);

        // Pausing over the stat points screen must leave the screen, the points and
        // the cursor exactly as they were.
        PartyMember leveled = menu.GetSelectedEntry()?.partyMember;
        int points = leveled?.UnspentStatPoints ?? -1;
        IHoverTarget row = FieldCursorNavigator.Instance.CurrentHover;
        screen = LevelUpScreen(menu);
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.Screenshot("stat_points_paused");
        yield return HarnessFlows.Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance is { IsOpen: true }, 5f,
            "PARTY opens over the stat points screen");
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() =>
            (FieldMenuInspectOverlay.Instance is null || !FieldMenuInspectOverlay.Instance.IsOpen)
                && BattlePauseMenu.Instance.PageName == "Main",
            5f, "Cancel returns from PARTY to the pause menu");
        yield return HarnessFlows.Activate(ctx, "ResumeButton", KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "RESUME closes the menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(LevelUpScreen(menu) == screen && (leveled?.UnspentStatPoints ?? -1) == points,
            "the pause menu spends no stat points",
            $"{screen}, {points} points -> {LevelUpScreen(menu)}, {leveled?.UnspentStatPoints} points");
        // Reference equality: the cursor must land on the same stat row object, and that row must
        // be a CoreStatEntry.
        ctx.Check(row is CoreStatEntry && FieldCursorNavigator.Instance.CurrentHover == row,
            "the cursor is back on the stat row it left",
            "left " + ((row as MonoBehaviour)?.name ?? "nothing") + ", on " + HarnessFlows.HoverName());

        // Leave the points unspent and step on to the continue prompt.
        yield return AdvanceLevelUps(ctx, menu, ContinueShowing);
        if (!ctx.Check(ContinueShowing(), "the continue prompt comes up")) yield break;

        // The continue prompt.
        screen = LevelUpScreen(menu);
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance is { IsOpen: true }, 5f,
            "PARTY opens over the continue prompt");
        if (!ctx.Passed) yield break;
        // Checked while PARTY is still open, so a Confirm that leaked through to the prompt would
        // already show here.
        ctx.Check(ContinueShowing() && LevelUpScreen(menu) == screen,
            "confirming PARTY does not press continue underneath", screen + " -> " + LevelUpScreen(menu));
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() =>
            (FieldMenuInspectOverlay.Instance is null || !FieldMenuInspectOverlay.Instance.IsOpen)
                && BattlePauseMenu.Instance.PageName == "Main",
            5f, "Cancel returns from PARTY to the pause menu");
        yield return HarnessFlows.Activate(ctx, "ResumeButton", KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "RESUME closes the menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(ContinueShowing() && LevelUpScreen(menu) == screen,
            "confirming RESUME does not press continue either", screen + " -> " + LevelUpScreen(menu));

        // Then press it for real and let the level-ups finish.
        yield return AdvanceLevelUps(ctx, menu, () => false);
        // The battle is over only once the controller instance is gone and the map reports ready.
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady(), 30f,
            "the level-ups finish and the map comes back");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("map_after_level_ups");
    }

    /// <summary>
    /// Combines the selected member's name, the menu state, the stat panel flag and the continue
    /// flag into one string. Two equal strings stand for the same screen. A missing entry leaves
    /// the name empty rather than throwing.
    /// </summary>
    private static string LevelUpScreen(FieldMenu menu)
    {
        return $"{menu.GetSelectedEntry()?.partyMember?.Name} {menu.currentState} stats {menu.IsLevelUpPanelActive} continue {ContinueShowing()}";
    }

    private static bool ContinueShowing()
    {
        // FindAnyObjectByType skips inactive objects by default. The enabled check covers a button
        // that is found but has the component disabled.
        PostVictoryContinueButton button = UnityEngine.Object.FindAnyObjectByType<PostVictoryContinueButton>();
        return button != null && button.isActiveAndEnabled;
    }

    /// <summary>
    /// Confirms each remaining level-up screen in turn, with no points spent, until
    /// what the test cares about is up or the level-ups are gone.
    /// </summary>
    private static IEnumerator AdvanceLevelUps(HarnessContext ctx, FieldMenu menu, Func<bool> until)
    {
        // Caps the walk at 16 screens, each followed by a one-second wait. The loop ends silently
        // when the cap is reached, so callers check for the screen they wanted themselves.
        for (int guard = 0; guard < 16; guard++)
        {
            // Stops as soon as the battle or the victory flow is gone, so nothing is pressed on
            // the map afterwards.
            if (BattleController.Instance == null || menu == null
                || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive)
                yield break;
            // The predicate is tested before acting, so a screen the caller wants is never
            // confirmed past.
            if (until()) yield break;

            // Order matters: the continue prompt is tested first, then the stat panel. Anything
            // else is treated as a sigil pick.
            if (ContinueShowing())
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            else if (menu.IsLevelUpPanelActive)
            {
                // Spend nothing: drop the points and move on.
                PartyMember leveled = menu.GetSelectedEntry()?.partyMember;
                // Zeroing the points before OnAllStatsPutIn lets the panel close with nothing
                // spent, without any key input.
                if (leveled != null) leveled.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
            }
            else
            {
                // Otherwise a sigil pick: take whatever the cursor is on.
                ctx.Log("sigil pick: taking " + HarnessFlows.HoverName());
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            yield return ctx.Wait(1f);
        }
    }

    /// <summary>
    /// Fights each formation headless on the sprite stage and then on the 3D stage,
    /// and checks that both fights log the same lines.
    /// </summary>
    private static IEnumerator StageSwap(HarnessContext ctx)
    {
        // One run is started up front, and every formation is fought from it.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Every fight in this scenario uses the headless presenter until the finally block clears
        // it.
        BattleController.PresenterOverride = new HeadlessBattlePresenter();
        // If RJ_SWEEP_ONLY is set to any non-empty value, SweepIncludes alone decides. Otherwise
        // RJ_STAGE_SWAP_ALL equal to "1" takes every formation with an id, and any other value
        // keeps the fixed list. The ordinal sort keeps the fight order the same from run to run.
        bool only = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RJ_SWEEP_ONLY"));
        bool all = Environment.GetEnvironmentVariable("RJ_STAGE_SWAP_ALL") == "1";
        List<string> formations = GameDatabase.Instance.GetAll<FormationJson>()
            .Select(f => f.id)
            .Where(id => !string.IsNullOrEmpty(id)
                && (only ? HarnessFlows.SweepIncludes(id) : all || StageSwapFormations.Contains(id)))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        List<string> diverged = new List<string>();
        int placeholderFights = 0;
        try
        {
            // -1 removes the frame cap so headless fights run as fast as possible; the finally
            // block sets it back to 60.
            Application.targetFrameRate = -1;

            foreach (string formation in formations)
            {
                List<string> sprite = new List<string>();
                List<string> placeholder = new List<string>();

                // The sprite fight comes first. The using block switches to the 3D stage only for
                // the second fight and switches back when the block is disposed.
                yield return HarnessFlows.FightHeadless(ctx, formation, 20f, sprite);
                // Comparing the counter before and after shows whether the second fight really
                // built a 3D stage. The check after the loop needs one per formation.
                int before = HarnessFlows.PlaceholderStagesCreated;
                using (HarnessFlows.UsePlaceholderStage())
                    yield return HarnessFlows.FightHeadless(ctx, formation, 20f, placeholder);
                if (HarnessFlows.PlaceholderStagesCreated > before) placeholderFights++;

                // Finds the first index where the logs differ; a length mismatch counts as a
                // difference at the shorter log's end. For example, sprite logs of 10 lines and 3D
                // logs of 12, where the first 10 match, give first = 10.
                int first = -1;
                for (int i = 0; i < Mathf.Max(sprite.Count, placeholder.Count) && first < 0; i++)
                    if (i >= sprite.Count || i >= placeholder.Count || sprite[i] != placeholder[i]) first = i;

                if (first >= 0)
                {
                    diverged.Add(formation);
                    // Logs up to six sprite lines before the divergence. With first = 2, it skips
                    // 0 and takes 2; with first = 10, it skips 4 and takes 6.
                    ctx.Log($"{formation} diverged at line {first} of {sprite.Count}/{placeholder.Count}:\n"
                            + $"  sprite: {Line(sprite, first)}\n  3D:     {Line(placeholder, first)}\n"
                            + "  before: " + string.Join(" / ", sprite.Skip(Mathf.Max(0, first - 6)).Take(Mathf.Min(6, first))));
                }
                else
                {
                    // The logs are equal here, so the draw count from the sprite log holds for
                    // both stages.
                    ctx.Log($"{formation}: {sprite.Count(l => l.StartsWith("draw"))} draws on both stages, "
                            + (sprite.LastOrDefault() ?? "nothing logged"));
                }
            }
        }
        finally
        {
            // Restores the shared globals after the loop finishes or throws, so later scenarios
            // start from the default presenter, normal speed and 60 fps.
            BattleController.PresenterOverride = null;
            Time.timeScale = 1f;
            Application.targetFrameRate = 60;
        }

        // With no formations selected, both checks compare zero with zero and pass.
        ctx.Check(placeholderFights == formations.Count,
            "the 3D stage drew every second fight",
            $"{placeholderFights} of {formations.Count}");
        ctx.Check(diverged.Count == 0,
            "every fight plays out the same on the sprite and 3D stages",
            diverged.Count == 0
                ? $"{formations.Count} formations"
                : $"{diverged.Count} of {formations.Count} diverged: {string.Join(", ", diverged)}");
    }

    /// <summary>
    /// Every screen that is laid out against the battle's stage, seen on the 3D stage.
    /// </summary>
    private static IEnumerator StagePlaceholderUi(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Turns the 3D stage off through the options call, then starts a fresh run so that run
        // opens under this setting.
        ctx.Call("SetOption", "stage_placeholder", false.ToString());
        Debug.Assert(!OptionsManager.Instance.stagePlaceholder, "((bool)ctx.Call(\"SetOption\",");

        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        ctx.Check(!UnityEngine.Object.FindAnyObjectByType<StagePlaceholderView>().gameObject.activeSelf,
            "a fresh run opens on the sprite stage it was asked for");
        // The stagePlaceholder field read from the options must still be a Lua function after a
        // run has ended.
        ctx.Check(OptionsManager.Instance.GetField("stagePlaceholder") is Closure,
            "the stage option still does something once a run has come and gone",
            $"{OptionsManager.Instance.GetField("stagePlaceholder")?.Type}");

        // Opens the config menu, flips PhotonToggle and closes it, then reopens the menu for the
        // stage toggle.
        yield return HarnessFlows.Activate(ctx, "SettingsButton", KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => PhotonConfigMenu.Instance != null
            && PhotonConfigMenu.Instance.gameObject.activeInHierarchy, 5f, "the config menu opens");
        yield return HarnessFlows.Activate(ctx, "PhotonToggle", KeyBindingManager.GameAction.Confirm);
        yield return HarnessFlows.Activate(ctx, "CloseButton", KeyBindingManager.GameAction.NavigateDown, KeyBindingManager.GameAction.Confirm);
        yield return HarnessFlows.Activate(ctx, "SettingsButton", KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => PhotonConfigMenu.Instance != null
            && PhotonConfigMenu.Instance.gameObject.activeInHierarchy, 5f, "the config menu opens");
        // The view is looked up after the toggle is flipped, and the checks on both menu screens
        // below reuse it.
        yield return HarnessFlows.Activate(ctx, "StagePlaceholderToggle", KeyBindingManager.GameAction.Confirm);
        StagePlaceholderView box = UnityEngine.Object.FindAnyObjectByType<StagePlaceholderView>();
        ctx.Check(box != null && box.gameObject.activeSelf, "the 3D stage is switched on");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("stage_placeholder");

        yield return HarnessFlows.Activate(ctx, "FieldMenuButton", KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => FieldMenu.Instance != null, 5f, "the Field Menu opens");
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => FieldMenu.Instance.currentState == BattleState.SelectCharacter, 3f,
            "Field Menu reaches the party");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return HarnessFlows.Activate(ctx, "MagicButton", KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => FieldMenu.Instance != null && FieldMenu.Instance.currentState == BattleState.SelectTarget, 3f,
            "a level 1 character's magic menu opens on the 3D stage");
        // The magic menu must appear on the 3D stage with the main stage effects hidden.
        ctx.Check(box.gameObject.activeSelf && !StageBackgroundController.AreMainEffectsVisible,
            "the magic menu is up over bare ground");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("stage_placeholder_magic");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        // The split push screen must put the menu in ShowAttackAnimation with its character
        // selection object active.
        yield return HarnessFlows.Activate(ctx, "SplitPushButton", KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => FieldMenu.Instance != null
            && FieldMenu.Instance.currentState == BattleState.ShowAttackAnimation
            && FieldMenu.Instance.splitPushCharacterSelection?.gameObject.activeSelf == true,
            3f, "split push opens its selection screen on the 3D stage");
        ctx.Check(box.gameObject.activeSelf && !StageBackgroundController.AreMainEffectsVisible,
            "split push is up over bare ground");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("stage_placeholder_split_push");
    }

    /// <summary>
    /// True once the shared battle-over test passes or the victory screen is up.
    /// </summary>
    internal static bool BattleOver()
    {
        return HarnessFlows.BattleOver() || BattleView.Instance.IsVictoryScreenShowing;
    }

    /// <summary>
    /// Same test as BattleOver.
    /// </summary>
    internal static bool BattleOverGraceful()
    {
        return HarnessFlows.BattleOver() || BattleView.Instance.IsVictoryScreenShowing;
    }

    /// <summary>
    /// Picks the node of the given type with the smallest y, breaking ties by the smallest x. It
    /// returns the default value when the map has no node of that type.
    /// </summary>
    internal static Map.MapNode GetMapEvent(Map.NodeType type)
    {
        return Map.MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == type)
            .OrderBy(n => n.Node.point.y).ThenBy(n => n.Node.point.x)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same test as BattleOver.
    /// </summary>
    internal static bool NoBattleActivity()
    {
        return HarnessFlows.BattleOver() || BattleView.Instance.IsVictoryScreenShowing;
    }

    internal static string RosterValue(string row)
    {
        // GameObject.Find searches by name among active objects. A missing object, a missing
        // "Value" child or a null text all yield "<missing>".
        GameObject r = GameObject.Find(row);
        return (r == null ? null : r.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "Value"))?.text
               ?? "<missing>";
    }

    /// <summary>
    /// The entry counts as flashing when it has its own Canvas with overrideSorting switched on.
    /// </summary>
    internal static bool FlashVisible(FieldMenuPartyEntry e)
    {
        Canvas c = e.GetComponent<Canvas>();
        return c != null && c.overrideSorting;
    }

    /// <summary>Which navigator a walk over the battle's targets follows.</summary>
    public class NavState
    {
        /// <summary>
        /// The battle cursor navigator whose CurrentHover HoverMB reads.
        /// </summary>
        public BattleCursorNavigator nav;
    }

    /// <summary>
    /// Returns null when the hovered target is not a MonoBehaviour.
    /// </summary>
    private static MonoBehaviour HoverMB(ref HarnessScenarios.NavState h)
    {
        return h.nav.CurrentHover as MonoBehaviour;
    }

    /// <summary>
    /// Unity's overloaded null test also treats destroyed objects as nothing. Unit views are named
    /// by unit, with "(enemy)" added for enemies. Other objects get their GameObject name, with
    /// "(hidden)" added when they are inactive in the hierarchy.
    /// </summary>
    internal static string DescribeHover(MonoBehaviour mb)
    {
        if (mb == null) return "nothing";
        if (mb is IBattleUnitView view) return view.Unit?.UnitName + (view.Unit != null && view.Unit.IsEnemy ? "(enemy)" : "");
        return mb.gameObject.name + (mb.gameObject.activeInHierarchy ? "" : "(hidden)");
    }

    /// <summary>
    /// The text of the field menu's Exit label, or null when no field menu is open.
    /// </summary>
    internal static string ExitLabel()
    {
        if (FieldMenu.Instance == null) return null;
        // Passing true includes inactive children, so a hidden Exit label is still found.
        Transform exit = FieldMenu.Instance.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == "Exit");
        return exit?.GetComponentInChildren<TMP_Text>(true)?.text;
    }

    internal static bool Infused(BattleUnit u)
    {
        // True when any active status has the id "sharpened".
        return u.member.GetAllActiveStatuses().Any(s => s.Header.Id == "sharpened");
    }

    internal static bool ManaHunger(BattleUnit u)
    {
        return u.member.GetAllActiveStatuses().Any(s => s.Header.Id == "mana_hunger");
    }

    internal static StatusInstance MammothBurn(BattleUnit u)
    {
        // Returns the first active status with this id, or null when the unit has none.
        return u.member.GetAllActiveStatuses().FirstOrDefault(s => s.Header.Id == "mammoth_burn");
    }

    internal static bool Fighting()
    {
        return BattleController.Instance != null && BattleController.Instance.battleInProgress;
    }

    internal static int InfusionCount(BattleUnit u)
    {
        // Counts only infusions whose first item has the id "cure".
        return u.Infusions.Count(i => i.Item1.Id == "cure");
    }

    internal static bool SuperJumping(BattleUnit u)
    {
        return u.member.HasStatus("jump");
    }

    internal static string Names(IEnumerable<BattleUnit> units)
    {
        return string.Join(", ", units.Select(u => u.UnitName));
    }

    internal static int TurnsToFull(PartyMember m, float charge, string stat)
    {
        // Rounds up, so a partial turn counts as a whole one. A charge of 100 with a stat of 30
        // gives 3.33, which becomes 4.
        return Mathf.CeilToInt(charge / m.GetFinalStat(stat));
    }

    internal static string FieldValue(Component row, string child)
    {
        // Inactive children are searched too; a missing child or a null text gives "<missing>".
        return row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == child)?.text ?? "<missing>";
    }

    internal static string Strip(string text)
    {
        // The lazy match removes each angle-bracket tag on its own, so "<b>Fire</b>" becomes
        // "Fire". The dot does not match newlines, so a tag that spans lines stays.
        return Regex.Replace(text, "<.*?>", string.Empty);
    }

    internal static string Listing(IEnumerable<Component> rows)
    {
        // Joins one "Name=Charge Time" pair per row with "; ". A row named Fire with a charge of 3
        // reads "Fire=3".
        return string.Join("; ", rows.Select(r => FieldValue(r, "Name") + "=" + FieldValue(r, "Charge Time")));
    }
}
