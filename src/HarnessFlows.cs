using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Map;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The steps the game tests play: setting up a run, opening a fight, and reading what happened.
/// The tests stay short and readable this way.
///
/// The rules these follow:
///   - open screens with their real keys and buttons, not by setting flags
///   - wait on what happens — a panel appearing — never on a number of frames
/// </summary>
public static partial class HarnessFlows
{
    /// <summary>
    /// Party turns the headless sweep plays before it stops a fight.
    /// </summary>
    private const int SweepPlayerTurns = 20;

    // ---------------------------------------------------------------
    // Setting up a run
    // ---------------------------------------------------------------

    /// <summary>
    /// Starts a new run from the title screen and waits until the map is ready, then opens
    /// the field menu and closes it again.
    /// </summary>
    public static IEnumerator StartNewRun(HarnessContext ctx, string seed)
    {
        // Wait for its own buttons, not for a count of frames.
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
            60f, "title screen loads");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("title");

        RunLauncher.BeginRun(true, seed);

        yield return ctx.WaitUntil(MapReady, 60f, "new run reaches the map");
        if (!ctx.Passed) yield break;
        // Switch to keyboard mode and close whatever menu that opened, so later checks
        // read the map and not the menu on top of it.
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.WaitUntil(FieldMenuOpen, 10f, "opening field menu", strict: false);
        yield return ctx.Wait(0.5f);
        for (int i = 0; i < 8 && FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(!FieldMenuOpen(), "opening field menu closes");
    }

    public static bool MapReady()
    {
        var tracker = MapPlayerTracker.Instance;
        var view = MapView.Instance;
        return SceneManager.GetActiveScene().name == "SlayMapScene"
            && tracker != null && view != null && view.MapNodes.Count > 0 && view.MapRoot != null;
    }

    public static bool FieldMenuOpen()
    {
        return FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy;
    }

    // ---------------------------------------------------------------
    // On a fight
    // ---------------------------------------------------------------

    /// <summary>
    /// Plays a fight the way a slow player would: every party turn is waited for, recorded,
    /// and its Attack is picked with the keys and confirmed with Confirm. With
    /// <paramref name="meddle"/> the pause menu is opened along the way and the target
    /// cursor is moved away and back before confirming.
    /// </summary>
    public static IEnumerator PlayAttackScript(HarnessContext ctx, BattleRecorder recorder,
        int playerTurns, bool meddle = false)
    {
        int turn = 1;
        while (true)
        {
            // Every wait is for either a party turn or the end of the fight, so a fight that ends
            // on an enemy turn does not time out.
            yield return ctx.WaitUntil(() => BattleOver() || IsPlayerTurn(), 120f,
                $"party turn {turn} (or the fight ends)");
            if (!ctx.Passed) yield break;

            if (BattleOver())
            {
                recorder.Add("fight over");
                recorder.Stop();
                yield break;
            }
            // The turn is recorded before the limit check, so the line for turn playerTurns+1 is
            // kept and recording stops only after it.
            recorder.Add($"turn {turn}: {ExactFingerprint()}");
            if (turn > playerTurns)
            {
                recorder.Stop();
                yield break;
            }
            yield return ctx.Wait(0.5f);

            // The pause menu detour runs only on turn 1, and the resolving-turn pause only from
            // turn 2, so each is tested separately.
            if (meddle && turn == 1)
            {
                // Mid-battle menu: open PARTY and MAP, back out of each, then close the menu.
                yield return OpenPauseMenuWithKey(ctx);
                yield return Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
                yield return ctx.WaitUntil(
                    () => FieldMenuInspectOverlay.Instance is { IsOpen: true },
                    5f, "PARTY opens");
                yield return ctx.Wait(0.5f);
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.WaitUntil(
                    () => BattlePauseMenu.Instance.PageName == "Main", 5f, "back from PARTY");

                yield return Activate(ctx, "MapButton", KeyBindingManager.GameAction.NavigateDown);
                yield return ctx.WaitUntil(
                    () => BattlePauseMenu.Instance.PageName == "Map", 3f, "MAP opens");
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.WaitUntil(
                    () => BattlePauseMenu.Instance.PageName == "Main", 3f, "back from MAP");

                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.WaitUntil(
                    () => !BattlePauseMenu.BlocksBattleInput, 3f, "the pause menu closes");
                if (!ctx.Passed) yield break;
                yield return ctx.Wait(0.3f);
            }

            yield return ActivateBattleCommand(ctx, "ATTACK");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting, 5f,
                "Attack asks for a target");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.2f);

            if (meddle)
            {
                // The hovered target is remembered so the check below can tell whether Down then
                // Up returned the cursor to the same target.
                IHoverTarget target = BattleCursorNavigator.Instance?.CurrentHover;
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
                yield return ctx.Wait(0.2f);
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
                yield return ctx.Wait(0.2f);
                // The cast to object compares references, so a Unity object's own equality
                // operator is not used.
                if (!ctx.Check((object)BattleCursorNavigator.Instance?.CurrentHover == (object)target,
                    $"turn {turn}: the target cursor wanders and comes back")) yield break;
            }

            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

            if (meddle && turn >= 2)
            {
                // Open the pause menu while a turn is resolving, then close it again.
                yield return ctx.Wait(0.1f * turn);
                // If the turn has already finished, or the fight has ended, the menu is not
                // opened, so it never blocks the next command.
                if (!BattleOver() && !IsPlayerTurn())
                {
                    yield return OpenPauseMenuWithKey(ctx);
                    yield return ctx.Wait(0.6f);
                    yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                    yield return ctx.WaitUntil(
                        () => !BattlePauseMenu.BlocksBattleInput, 3f, "the pause menu closes");
                    if (!ctx.Passed) yield break;
                }
            }

            turn++;
        }
    }

    /// <summary>
    /// Wins a fight quickly. On each party turn every living foe but the first is removed,
    /// the first is left at 1 HP with no barrier, and the party attacks it.
    /// </summary>
    public static IEnumerator WinFight(HarnessContext ctx)
    {
        int turn = 1;
        // At most six party turns are played; the last wait still gives up to 30 seconds for the
        // fight to end.
        while (turn <= 6 && !BattleOver())
        {
            yield return ctx.WaitUntil(() => BattleOver() || IsPlayerTurn(), 120f,
                $"party turn {turn} (or the fight ends)");
            if (!ctx.Passed || BattleOver()) break;

            var bc = BattleController.Instance;
            // The list is taken once, so alive[0] is the foe left standing while every later foe
            // in the list is killed.
            var alive = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
            foreach (var extra in alive.Skip(1)) bc.KillUnit(extra);
            if (alive.Count > 0)
            {
                // With 1 HP and no barrier, any landed attack is enough to finish the foe.
                alive[0].CurrHP = 1;
                alive[0].barrier = 0;
            }

            yield return ctx.Wait(0.5f);
            yield return ActivateBattleCommand(ctx, "ATTACK");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f,
                "Attack asks for a target");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

            turn++;
        }

        yield return ctx.WaitUntil(BattleOver, 30f, "the fight is won");
    }

    public static bool BattleOver()
    {
        // A missing controller counts as over, so waits after the Battle scene unloads end without
        // error.
        return BattleController.Instance == null || !BattleController.Instance.battleInProgress;
    }

    /// <summary>
    /// True once a party member is taking its turn and the command menu is on screen.
    /// </summary>
    public static bool IsPlayerTurn()
    {
        var bc = BattleController.Instance;
        var view = BattleView.Instance;
        if (bc == null || view == null) return false;
        // Both checks on the command menu are needed: the root can be active while the menu itself
        // is not showing yet.
        return bc.isTakingTurn && bc.currentUnit != null && !bc.currentUnit.IsEnemy
            && view.CommandMenuRoot.gameObject.activeInHierarchy && view.IsCommandMenuShowing;
    }

    /// <summary>Everything a replay must reproduce, rendered so two runs can be compared.</summary>
    public static string ExactFingerprint()
    {
        var bc = BattleController.Instance;
        if (bc == null) return "no battle";
        var inv = CultureInfo.InvariantCulture;
        // The "R" format with the invariant culture gives the same text on every machine, so two
        // runs' lines can be compared exactly.
        IEnumerable<string> units = bc.playerUnits.Cast<BattleUnit>().Concat(bc.enemyUnits)
            .Select(u => u.UnitName + " hp " + u.CurrHP.ToString("R", inv)
                + " rp " + u.Rp.ToString("R", inv) + " cp " + u.Cp.ToString("R", inv));
        return bc.currentUnit?.UnitName + " acts | " + string.Join(" | ", units);
    }

    // ---------------------------------------------------------------
    // The full-arc sweep
    // ---------------------------------------------------------------

    /// <summary>Set RJ_SWEEP_ONLY to a comma-separated list of formations to iterate on those alone.</summary>
    private static bool DiagnoseSweep => SweepOnly.Length > 0;

    /// <summary>
    /// How many placeholder stages were put into loaded Battle scenes.
    /// </summary>
    public static int PlaceholderStagesCreated { get; private set; }

    /// <summary>
    /// While the returned object is not disposed, every Battle scene that loads gets a
    /// placeholder stage.
    /// </summary>
    public static IDisposable UsePlaceholderStage()
    {
        return new PlaceholderStageSwap();
    }

    private sealed class PlaceholderStageSwap : IDisposable
    {
        public PlaceholderStageSwap()
        {
            SceneManager.sceneLoaded += OnLoaded;
        }

        public void Dispose() { SceneManager.sceneLoaded -= OnLoaded; }

        private static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only scenes named "Battle" get a stage; other scenes that load are ignored.
            if (scene.name != "Battle") return;
            var stage = new GameObject("PlaceholderBattleStage");
            SceneManager.MoveGameObjectToScene(stage, scene);
            stage.AddComponent<PlaceholderBattleStage>();
            // The count is never reset here, so it adds up over every swap created in the session.
            PlaceholderStagesCreated++;
        }
    }

    public static bool SweepIncludes(string formation)
        => SweepOnly.Length == 0 || SweepOnly.Contains(formation);

    /// <summary>
    /// An unset variable becomes an empty list, which makes SweepIncludes accept every formation.
    /// </summary>
    private static readonly string[] SweepOnly = (Environment.GetEnvironmentVariable("RJ_SWEEP_ONLY") ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Fights one formation through the game's own battle path and drives it to its
    /// conclusion with a seeded random policy, logging every draw and the outcome.
    ///
    /// This loads and unloads the Battle scene itself. <paramref name="timeScale"/> is the
    /// time scale the fight is driven at.
    /// </summary>
    public static IEnumerator FightHeadless(HarnessContext ctx, string formation,
        float timeScale, List<string> log)
    {
        var instance = ExpeditionState.Instance;
        instance.ResetRunState();
        instance.seed = "replay-sweep";
        ExpeditionRNG.Initialize(instance.seed);
        // The sweep party is always built through floor 9 and seeded with "replay-sweep", so every
        // formation starts from the same party and the same RNG state.
        instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(9);
        instance.currentFormation = formation;
        // The policy's seed is derived from the run seed and the formation name, so each formation
        // plays its own fixed choices and a rerun makes the same ones.
        var policy = new RandomBattlePolicy(new System.Random(
            ExpeditionRNG.DeriveSeed(instance.seed, formation)));

        // The controller present before loading is kept, so the wait below can tell the new
        // fight's controller from a leftover one.
        var before = BattleController.Instance;
        void OnDraw(ExpeditionRNG.RNGType type, long index)
        {
            // Visual draws are left out of the log, so only draws that can change the outcome are
            // compared between runs.
            if (type != ExpeditionRNG.RNGType.Visual)
                log.Add($"draw {type}#{index} {BattleController.Instance?.currentUnit?.UnitName}");
        }

        // The handler is removed in the finally block, so a failed or abandoned fight cannot keep
        // adding lines to the log of later formations.
        ExpeditionRNG.Drawn += OnDraw;
        try
        {
            // Bootstraps are turned off before the Battle scene loads, so the scene does not set
            // up its own fight in place of this formation.
            BootstrapSettings.DisableBootstraps = true;
            BattleSceneLoader.LoadBattle();
            yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance != before,
                20f, formation + ": the battle loads");
            if (!ctx.Passed) yield break;
            var bc = BattleController.Instance;

            bool resolved = false, victory = false;
            // The outcome arrives through an event, so it is captured here and read after the
            // fight stops driving.
            Action<bool> onResolved = v => { resolved = true; victory = v; };
            bc.OnBattleResolved += onResolved;

            yield return ctx.WaitUntil(() => bc.battleInProgress, 30f, formation + ": the battle starts");
            if (!ctx.Passed) yield break;
            var enemyNames = string.Join(",", bc.enemyUnits.Select(e => e.enemyMember?.EnemyID));
            log.Add("fighting " + instance.currentFormation + ": " + enemyNames
                + " vs " + string.Join(",", bc.playerUnits.Select(p => p.UnitName)));
            if (DiagnoseSweep)
                ctx.Log(formation + ": controller " + bc.GetInstanceID() + " in " + bc.gameObject.scene.name
                    + ", enemies " + enemyNames + ", "
                    + "scenes " + string.Join(",", Enumerable.Range(0, SceneManager.sceneCount)
                        .Select(i => SceneManager.GetSceneAt(i).name)) + ", "
                    + $"controllers {UnityEngine.Object.FindObjectsByType<BattleController>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length}");
            Time.timeScale = timeScale;

            // Drive the fight for at most SweepPlayerTurns party turns; a fight that has not
            // finished within three real minutes is reported as stuck.
            var play = HeadlessBattlePolicy.DriveUntilBattleEnds(bc, policy, 0, formation, SweepPlayerTurns);
            // The deadline uses real time, not scaled time, so a raised time scale does not
            // shorten the three minutes.
            float deadline = Time.realtimeSinceStartup + 180f;
            bool stuck = false;
            // Each step of the policy is forwarded one at a time, so the deadline is checked
            // between steps and a stuck fight can be cut off.
            while (play.MoveNext())
            {
                if (Time.realtimeSinceStartup > deadline)
                {
                    stuck = true;
                    ctx.Check(false, formation + ": the fight keeps moving",
                        "stuck on " + (bc.currentUnit != null ? bc.currentUnit.UnitName : "nobody") + "'s turn, taking " + bc.isTakingTurn + ", acting " + bc.isActionInProgress);
                    ctx.Log(formation + " stuck:\n" + HarnessDiagnostics.DescribeBattle()
                        + "\nlast draws: " + string.Join(" / ", log.Skip(Mathf.Max(0, log.Count - 12))));
                    break;
                }
                yield return play.Current;
            }

            // A stopped or stuck fight never resolves, so waiting for the resolved event is done
            // only when the battle actually ended.
            if (stuck) log.Add("stuck");
            else if (bc.battleInProgress) log.Add($"stopped after {SweepPlayerTurns} party turns");
            else
            {
                // With strict false, a fight that ends but never raises the event is still logged,
                // as "unresolved", and not failed here.
                yield return ctx.WaitUntil(() => resolved, 60f, formation + ": the battle resolves", strict: false);
            }

            // The time scale is reset here and again in finally, so an early exit cannot leave
            // later tests running fast.
            Time.timeScale = 1f;
            bc.OnBattleResolved -= onResolved;
            var inv = CultureInfo.InvariantCulture;
            // The outcome order is unfinished, then won or lost, then unresolved, so a fight cut
            // short is never logged as a loss.
            log.Add((bc.battleInProgress ? "unfinished" : (resolved ? (victory ? "won" : "lost") : "unresolved"))
                + " | " + string.Join(" | ", bc.playerUnits.Cast<BattleUnit>().Concat(bc.enemyUnits)
                    .Select(u => u.UnitName + " " + u.CurrHP.ToString("R", inv))));
        }
        finally
        {
            ExpeditionRNG.Drawn -= OnDraw;
            Time.timeScale = 1f;
        }

        // Unload through the loader when there is one, otherwise unload the scene directly.
        if (BattleSceneLoader.Instance != null) BattleSceneLoader.Instance.UnloadBattle();
        else if (SceneManager.GetSceneByName("Battle").isLoaded)
            SceneManager.UnloadSceneAsync("Battle");
        // The next formation must not start until both the controller and the scene are gone, or
        // it could find this fight's controller.
        yield return ctx.WaitUntil(() => BattleController.Instance == null
            && !SceneManager.GetSceneByName("Battle").isLoaded, 20f,
            formation + ": the battle unloads");
    }

    /// <summary>
    /// Sends a left-button click to a UI object without moving the pointer.
    /// </summary>
    public static void Click(GameObject target)
    {
        UnityEngine.EventSystems.ExecuteEvents.Execute(target,
            new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            {
                button = UnityEngine.EventSystems.PointerEventData.InputButton.Left,
            },
            UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
    }

    /// <summary>
    /// Presses a map node with the left pointer button, sent as a pointer-down on the node itself.
    /// </summary>
    public static void ClickMapNode(MapNode node)
    {
        UnityEngine.EventSystems.ExecuteEvents.Execute(node.gameObject,
            new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            {
                button = UnityEngine.EventSystems.PointerEventData.InputButton.Left,
            },
            UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
    }

    // ---------------------------------------------------------------
    // HUD geometry and the player's cursor
    // ---------------------------------------------------------------

    /// <summary>
    /// The renderer behind the bottom-left HUD inset, read from the inset's backdrop field.
    /// </summary>
    public static Renderer HudInsetBackdrop()
    {
        var inset = UnityEngine.Object.FindAnyObjectByType<WorldBoundsHudInset>();
        if (inset == null) return null;
        return InsetBackdropField?.GetValue(inset) as Renderer;
    }

    public static bool IsBelow(RectTransform lower, RectTransform upper)
    {
        // World-space top edge of the lower panel sits below the upper panel's bottom edge.
        return Corners(lower)[1].y < Corners(upper)[0].y;
    }

    /// <summary>Below, and right edges in line — the widget has to read as sitting on the panel.</summary>
    public static bool StacksUnder(RectTransform lower, RectTransform upper)
    {
        return IsBelow(lower, upper)
            && Mathf.Abs(Corners(lower)[2].x - Corners(upper)[2].x) < 0.5f;
    }

    public static string DescribeRects(params RectTransform[] rects)
    {
        return string.Join(", ", rects.Select(r => r == null
            ? "missing"
            : $"{r.name} {Corners(r)[0]:F0}-{Corners(r)[2]:F0}"));
    }

    private static Vector3[] Corners(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return corners;
    }

    /// <summary>The node the player's keys are on, if any. MapPlayerTracker owns this selection.</summary>
    public static MapNode MapHighlight()
    {
        return MapPlayerTracker.Instance == null ? null
            : MapHighlightField?.GetValue(MapPlayerTracker.Instance) as MapNode;
    }

    // Private fields read by reflection; a failed lookup yields null.
    private static readonly FieldInfo MapHighlightField =
        typeof(MapPlayerTracker).GetField("keyboardHighlightedNode", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo InsetBackdropField =
        typeof(WorldBoundsHudInset).GetField("backdrop", BindingFlags.Instance | BindingFlags.NonPublic);

    // ---------------------------------------------------------------
    // The rest of the run
    // ---------------------------------------------------------------

    /// <summary>Pick the first fight from the map, exactly as the player does, and wait for it.</summary>
    public static IEnumerator EnterFirstBattle(HarnessContext ctx)
    {
        yield return SelectFirstBattleNode(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress,
            60f, "fight starts");
    }

    /// <summary>
    /// Picks the leftmost normal fight on the first map layer once the map can be selected.
    /// </summary>
    public static IEnumerator SelectFirstBattleNode(HarnessContext ctx)
    {
        var tracker = MapPlayerTracker.Instance;
        // The tracker is read once before waiting, so a tracker replaced during the wait is not
        // seen.
        yield return ctx.WaitUntil(() => !tracker.Locked, 10f, "map is selectable");
        if (!ctx.Passed) yield break;

        // Layer 0 is where point.y is 0; ordering by x picks the leftmost node.
        var node = MapView.Instance.MapNodes
            .Where(n => n.Node.point.y == 0 && n.Node.nodeType == NodeType.MinorEnemy)
            .OrderBy(n => n.Node.point.x)
            .FirstOrDefault();
        if (!ctx.Check(node != null, "first layer has a fight")) yield break;

        tracker.SelectNode(node);
    }

    /// <summary>
    /// Starts a fight against one formation through the game's flow controller, returning to
    /// the map afterwards, and waits until the new fight is in progress.
    /// </summary>
    public static IEnumerator EnterFormation(HarnessContext ctx, string formation)
    {
        BootstrapSettings.DisableBootstraps = true;
        // The return scene is set so that when the fight ends the game goes back to the map.
        ExpeditionState.Instance.SetExpeditionVars(
            "battle_return_scene", DynValue.NewString("SlayMapScene"));

        var previous = BattleController.Instance;
        GameFlowController.Instance.StartBattle(formation);

        yield return ctx.WaitUntil(
            () => BattleController.Instance != null
                  && BattleController.Instance != previous
                  && BattleController.Instance.battleInProgress,
            60f, $"the {formation} fight starts");
    }

    /// <summary>
    /// Waits for a party member's turn with the command menu showing.
    /// </summary>
    public static IEnumerator WaitForPlayerTurn(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(IsPlayerTurn, 60f, "party member's turn");
        yield return ctx.Wait(0.5f);
    }

    // ---------------------------------------------------------------
    // Doing things with the menus
    // ---------------------------------------------------------------

    /// <summary>Opens the battle's pause menu with its own key, as the player does.</summary>
    public static IEnumerator OpenPauseMenuWithKey(HarnessContext ctx)
    {
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance != null && BattlePauseMenu.Instance.IsShowing,
            5f, "menu key opens the pause menu");
    }

    /// <summary>
    /// Moves the cursor until it rests on a named button, then presses Confirm (or
    /// <paramref name="confirm"/>).
    /// </summary>
    public static IEnumerator Activate(HarnessContext ctx, string buttonName,
        KeyBindingManager.GameAction direction = KeyBindingManager.GameAction.NavigateDown,
        KeyBindingManager.GameAction confirm = KeyBindingManager.GameAction.Confirm)
    {
        // Bounded, so an unreachable name cannot walk forever.
        for (int i = 0; i < 10 && CurrentHoverName() != buttonName; i++)
            yield return ctx.Press(direction);
        if (!ctx.Check(CurrentHoverName() == buttonName, "cursor reaches " + buttonName,
            "on " + (CurrentHoverName() ?? "nothing"))) yield break;
        yield return ctx.Press(confirm);
    }

    /// <summary>Moves the battle command cursor to a command and activates it.</summary>
    public static IEnumerator ActivateBattleCommand(HarnessContext ctx, string label)
    {
        // Labels are compared in upper case, so "ATTACK" matches any capitalization of the button
        // text.
        for (int i = 0; i < 8 && BattleHoverLabel() != label; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Check(BattleHoverLabel() == label, "battle cursor reaches " + label,
            "on " + (BattleHoverLabel() ?? "nothing"))) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
    }

    private static string BattleHoverLabel()
    {
        var behaviour = BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour;
        if (behaviour == null) return null;
        var label = behaviour.GetComponentInChildren<TMP_Text>();
        // When there is no text child, the object name is used in its place.
        return label != null ? label.text.Trim().ToUpperInvariant()
            : behaviour.gameObject.name.ToUpperInvariant();
    }

    // ---------------------------------------------------------------
    // Reporting on what the run did
    // ---------------------------------------------------------------

    /// <summary>Whether a cue with this id played at or after <paramref name="since"/>.</summary>
    public static bool PlayedSince(float since, string id)
    {
        return SoundPlayer.Recent.Any(r => r.time >= since && r.id == id);
    }

    public static string HoverName() { return CurrentHoverName() ?? "nothing"; }

    private static string CurrentHoverName()
    {
        if (!FieldCursorNavigator.HasInstance) return null;
        var mb = FieldCursorNavigator.Instance.CurrentHover as MonoBehaviour;
        return mb != null ? mb.gameObject.name : null;
    }

    /// <summary>Everything a repeat of the same fight should render identically.</summary>
    public static string BattleFingerprint()
    {
        var bc = BattleController.Instance;
        if (bc == null) return "no battle";
        IEnumerable<string> units = bc.playerUnits.Cast<BattleUnit>().Concat(bc.enemyUnits)
            .Select(u => $"{u.CurrHP:0.##}/{u.Rp:0.###}");
        // The hash code identifies the acting unit only within one run, so this fingerprint
        // compares repeats of a fight in the same session.
        return $"{bc.currentUnit?.GetHashCode()}|{bc.isTakingTurn}|{bc.isActionInProgress}|{string.Join(",", units)}";
    }

    /// <summary>
    /// What one fight drew and how it ended, reduced to what a second run must reproduce.
    ///
    /// It subscribes to the draw stream itself and unsubscribes on Dispose. Lines are only
    /// kept while a fight other than the one open at creation is running and the recorder
    /// has not been stopped.
    /// </summary>
    public sealed class BattleRecorder : IDisposable
    {
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// The controller present at creation is kept, so lines from that fight are ignored and
        /// only a newly started fight is recorded.
        /// </summary>
        private readonly BattleController before = BattleController.Instance;
        private bool stopped;

        public BattleRecorder()
        {
            ExpeditionRNG.Drawn += OnDrawn;
        }

        /// <summary>
        /// True while a fight controller other than the one present at creation exists and
        /// the recorder has not been stopped.
        /// </summary>
        public bool Recording =>
            !stopped && BattleController.Instance != null
                     && BattleController.Instance != before;

        /// <summary>Record a fact, but only while the fight being watched is on.</summary>
        public void Add(string line)
        {
            if (Recording) Lines.Add(line);
        }

        /// <summary>Stop recording — the outcome has been judged.</summary>
        public void Stop() => stopped = true;

        public void Dispose()
        {
            ExpeditionRNG.Drawn -= OnDrawn;
        }

        private void OnDrawn(ExpeditionRNG.RNGType type, long index)
        {
            // Draws are passed through Add, so they are dropped once Stop is called or before the
            // new fight exists.
            if (type != ExpeditionRNG.RNGType.Visual) Add($"draw {type}#{index}");
        }
    }
}
