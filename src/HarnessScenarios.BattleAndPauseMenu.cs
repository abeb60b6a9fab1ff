/*
 * Four scenario coroutines drive the game through HarnessFlows helpers and the context's Press,
 * Wait, WaitUntil and Hold calls, and record results with ctx.Check and screenshots. Each starts a
 * fresh run from Seed, then edits shared singletons (MasterSettings gameplay options,
 * ExpeditionState, BattleController, enemy units) before or during the first battle. After any
 * step that can fail they test ctx.Passed and stop early, so later steps can assume earlier state
 * is in place. The usual order is: start the run, adjust state, enter the first battle, then wait
 * for a player turn before issuing commands.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Map;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The named scenario flows. Each is an IEnumerator a Harness Runner can replay on its own,
/// built from HarnessFlows helpers and harness-seed-1 so that the same name means the same
/// run every time it is played.
/// </summary>
public static partial class HarnessScenarios
{
    /// <summary>
    /// With the whetstone and canteen key items the whole party starts the fight Sharpened,
    /// the first attacker's crit chance reads 100 or more and its attack spends Sharpened while
    /// the rest keep theirs, and a won fight brings every member from 0 up to 2 MP.
    /// </summary>
    static IEnumerator WhetstoneCanteen(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        // The party is replaced before the battle is entered, so the battle's player units are
        // built from this replacement party.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        // Both grants are attempted and checked separately before the Passed test below, so a
        // report names each item that failed rather than only the first.
        foreach (string keyItem in new[] { "whetstone", "canteen" })
            ctx.Check(ExpeditionState.Instance.AddKeyItem(keyItem), $"{keyItem} is granted");
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        // Only living units are kept, and the party.Count > 0 guard is needed because All on an
        // empty list returns true and would let an empty party pass.
        List<BattleUnit> party = bc.playerUnits.Cast<BattleUnit>().Where(u => u.IsAlive()).ToList();
        ctx.Check(party.Count > 0 && party.All(Infused), "every party member starts Sharpened",
            string.Join(", ", party.Select(u => $"{u.UnitName} {Infused(u)}")));

        // The attacker is whichever unit holds the turn once WaitForPlayerTurn returns, and its
        // crit chance is read before the attack so it still reflects Sharpened.
        BattleUnit attacker = bc.currentUnit;
        ctx.Check(attacker.GetFinalStat("critchance") >= 100f,
            $"{attacker.UnitName}'s crit chance reads 100+",
            $"{attacker.GetFinalStat("critchance")}");
        yield return ctx.Screenshot("sharpened");

        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Attack asks for a target", sharedCamera: true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // The first wait ends as soon as Sharpened is gone, the turn has moved on or the battle is
        // over. The second then waits for the turn itself to pass before the check reads Infused.
        yield return ctx.WaitUntil(() => !Infused(attacker) || bc.currentUnit != attacker || HarnessFlows.BattleOver(), 15f,
            "the attack resolves", sharedCamera: true);
        yield return ctx.WaitUntil(() => bc.currentUnit != attacker || HarnessFlows.BattleOver(), 15f,
            "the turn passes", sharedCamera: true);
        ctx.Check(!Infused(attacker),
            $"{attacker.UnitName}'s first attack crit and spent Sharpened");

        // The list is filtered by IsAlive again so members who fell since the first check are not
        // required to still hold Sharpened.
        List<BattleUnit> others = party.Where(u => u != attacker && u.IsAlive()).ToList();
        ctx.Check(others.All(Infused), "the rest of the party keeps theirs",
            string.Join(", ", others.Select(u => $"{u.UnitName} {Infused(u)}")));

        yield return ctx.Screenshot("after_first_attack");
        if (!ctx.Passed) yield break;

        // From 0 MP, a won fight must pay exactly 2 back out.
        foreach (BattlePlayer member in bc.playerUnits) member.CurrMP = 0f;
        // The PartyMember objects are captured before the fight is won, and the MP check reads
        // them instead of the battle units.
        List<PartyMember> members = bc.playerUnits.Select(u => u.partyMember).ToList();
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;

        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f,
            "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        // The expected value is Mathf.Min(2, maxmp): a member with maxmp 5 must read 2, and one
        // with maxmp 1 must read 1. Approximately avoids an exact float comparison.
        ctx.Check(members.All(m => Mathf.Approximately(m.CurrMP, Mathf.Min(2f,
                m.GetFinalStat("maxmp")))),
            "a won fight leaves every member at 2 MP from 0",
            string.Join(", ", members.Select(m => $"{m.Name} {m.CurrMP}/{m.GetFinalStat("maxmp")}")));
        yield return ctx.Screenshot("victory");
    }

    /// <summary>
    /// Super Jump on a floor-four party: the whole party goes up, every Jump starts charging
    /// at readiness 0, nobody takes a turn mid-air, and every jumper lands. Casts 1-3 run with
    /// barSpeed 0 and casts 4-6 at the player's own bar speed. Heart and lungs are raised and
    /// the enemies get a huge HP pool so the fight outlasts all six casts.
    /// </summary>
    static IEnumerator SuperJumpTurns(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        GameplayOptions options = MasterSettings.Instance.gameplayOptions;
        options.instantEnemyTurns = true;
        // The player's bar speed is saved so casts 4-6 can use it and it can be put back at the
        // end.
        float normalBarSpeed = options.barSpeed;

        ExpeditionState run = ExpeditionState.Instance;
        run.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (PartyMember member in run.party.PartyMembers)
        {
            // Every member learns the skill and gets raised base stats, then HP and MP are
            // refilled from the final stats so each member starts at the new, higher maximums.
            member.LearnActive("super_jump");
            member.SetBaseStat("heart", 20f);
            member.SetBaseStat("lungs", 20f);
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        foreach (BattleEnemy enemy in bc.enemyUnits)
        {
            // A flat modifier tagged "harness" raises max HP, and current HP is then set to the
            // new MaxHP so the added pool is actually filled.
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;
        }
        // This list includes fallen members; each cast filters it again to get its jumpers.
        List<BattleUnit> party = bc.playerUnits.Cast<BattleUnit>().ToList();

        for (int cast = 1; cast <= 6; cast++)
        {
            // Casts 1 to 3 set barSpeed to 0 and casts 4 to 6 use the saved value. For example,
            // cast 3 gives 0f and cast 4 gives normalBarSpeed.
            bool fastForward = cast <= 3;
            options.barSpeed = fastForward ? 0f : normalBarSpeed;
            string label = $"cast {cast} ({(fastForward ? "super fast" : "normal speed")})";

            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            // If the wait ends without a player turn (for example because the battle ended), the
            // scenario stops without recording further checks.
            if (!HarnessFlows.IsPlayerTurn()) yield break;
            BattleUnit caster = bc.currentUnit;

            // The living members are topped up before every jump; the caster gets full MP.
            List<BattleUnit> jumpers = party.Where(u => u.IsAlive()).ToList();
            foreach (BattleUnit member in jumpers) member.CurrHP = member.MaxHP;
            caster.CurrMP = caster.MaxMP;

            // Super Jump is selected by id through BeginActionSelection rather than through the
            // command menu, and the confirmation goes through the target selector.
            bc.BeginActionSelection("super_jump");
            yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                $"{label}: Super Jump asks to confirm", sharedCamera: true);
            if (!bc.targetSelectorUI.IsSelecting) yield break;
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

            // Per-cast tracking. rpAtCharge holds each unit's readiness the first time its pending
            // charge is a Jump, wentUp holds units seen mid-jump, landed holds units that came
            // down or died, and turnsMidAir describes any player turn taken while airborne.
            Dictionary<BattleUnit, float> rpAtCharge = new Dictionary<BattleUnit, float>();
            HashSet<BattleUnit> wentUp = new HashSet<BattleUnit>();
            HashSet<BattleUnit> landed = new HashSet<BattleUnit>();
            List<string> turnsMidAir = new List<string>();
            BattleUnit lastActor = null;
            // realtimeSinceStartup ignores Time.timeScale, so the 60-second cap holds whatever
            // speed the battle runs at.
            float deadline = Time.realtimeSinceStartup + 60f;
            // The loop ends once every jumper has landed, the battle is over, or the deadline
            // passes; the checks after it report whichever case happened.
            while (landed.Count < jumpers.Count && !HarnessFlows.BattleOver()
                && Time.realtimeSinceStartup < deadline)
            {
                foreach (BattleUnit unit in jumpers)
                {
                    // Only the first sighting of a Jump charge is kept, so the stored value is
                    // readiness at the start of the charge, not later in it.
                    if (unit.PendingCharge?.Id == "jump" && !rpAtCharge.ContainsKey(unit))
                        rpAtCharge[unit] = unit.Rp;
                    // A unit that dies without ever going up still counts as landed. This keeps
                    // landed.Count able to reach jumpers.Count so the loop can end.
                    if (SuperJumping(unit)) wentUp.Add(unit);
                    else if (wentUp.Contains(unit) || !unit.IsAlive()) landed.Add(unit);
                }
                // actor is null between turns. Comparing against lastActor records each turn once
                // rather than on every frame it lasts. Enemy turns are not counted.
                BattleUnit actor = bc.isTakingTurn ? bc.currentUnit : null;
                if (actor != null && actor != lastActor && !actor.IsEnemy && SuperJumping(actor))
                    turnsMidAir.Add($"{actor.UnitName} (readiness {actor.Rp:0.##}, charging {actor.PendingCharge?.Id ?? "nothing"})");
                lastActor = actor;

                // Somebody has to keep the battle moving so the jumps can play out; a defend
                // is the cheapest turn to spend.
                if (HarnessFlows.IsPlayerTurn())
                {
                    yield return ctx.Wait(0.3f);
                    yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                    yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting,
                        5f, "DEF takes the turn", sharedCamera: true);
                    // If DEF opens target selection, the turn is confirmed so it goes through.
                    if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                }
                else yield return null;
            }

            ctx.Check(wentUp.Count == jumpers.Count,
                $"{label}: {caster.UnitName}'s Super Jump sends the whole party up",
                $"up: {Names(wentUp)}; party: {Names(jumpers)}");
            ctx.Check(turnsMidAir.Count == 0, $"{label}: nobody gets a turn mid-air",
                turnsMidAir.Count == 0 ? null : string.Join("; ", turnsMidAir));
            // Both the count and the values must match. A jumper that never charged, or one that
            // began charging at readiness 0.5, fails this check.
            ctx.Check(rpAtCharge.Count == jumpers.Count && rpAtCharge.Values.All(rp => rp == 0f),
                $"{label}: every Jump starts charging at readiness 0",
                string.Join(", ", jumpers.Select(u => $"{u.UnitName} {(rpAtCharge.TryGetValue(u, out float rp) ? rp.ToString("0.##") : "never charged")}")));
            ctx.Check(landed.Count == jumpers.Count, $"{label}: every jumper lands",
                $"landed: {Names(landed)}; battle over {HarnessFlows.BattleOver()}");
            if (HarnessFlows.BattleOver()) yield break;

            lastActor = null;
        }

        // The player's bar speed is restored once all six casts have run.
        options.barSpeed = normalBarSpeed;
    }

    /// <summary>
    /// Minimal flow: start a run, capture the map, enter the first battle and capture the first
    /// player turn.
    /// </summary>
    static IEnumerator Smoke(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        yield return ctx.Screenshot("map");

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        yield return ctx.Screenshot("battle_player_turn");
    }

    /// <summary>
    /// Walks the battle pause menu end to end: key open and close, the corner button's layout and
    /// click, PARTY, MAP, RETRY and MAIN MENU, and finally Continue from the title screen. Each
    /// stage relies on the menu state the one before it left behind.
    /// </summary>
    static IEnumerator PauseMenu(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // A non-trivial run: floor two, with a formation already used.
        ExpeditionState.Instance.currentFloorNumber = 2;
        // floorBeforeFight is captured after the floor is set, so the final Continue check expects
        // floor 2.
        FormationPools.RestoreUsedFormations(new[] { "soldier_butterfly_bunny" });
        int floorBeforeFight = ExpeditionState.Instance.currentFloorNumber;

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        // The formation name is saved so the retry can be checked against the same fight.
        string formation = ExpeditionState.Instance.currentFormation;

        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(Mathf.Approximately(Time.timeScale, 0f), "time is frozen", $"timeScale {Time.timeScale}");
        ctx.Check(BattleController.Instance.IsPaused, "battle loop is parked");

        // Two fingerprints are taken 2 seconds apart while paused. Any difference is reported as
        // before -> after.
        string before = HarnessFlows.BattleFingerprint();
        yield return ctx.Wait(2f);
        string after = HarnessFlows.BattleFingerprint();
        ctx.Check(before == after, "nothing moves while paused", before == after ? null : $"{before}  ->  {after}");

        yield return ctx.Screenshot("pause_main");
        if (!ctx.Passed) yield break;

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "Cancel closes the menu");
        ctx.Check(Time.timeScale > 0f && !BattleController.Instance.IsPaused, "time resumes on close",
            $"timeScale {Time.timeScale}");

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleMenuButton button = Object.FindAnyObjectByType<BattleMenuButton>();
        FastForwardButton fastForward = Object.FindAnyObjectByType<FastForwardButton>();
        ctx.Check(button != null && fastForward != null, "corner button and fast-forward are up");
        if (button != null && fastForward != null)
        {
            RectTransform buttonRect = (RectTransform)button.transform;
            RectTransform fastRect = (RectTransform)fastForward.transform;
            BattleHoverPrompts hints = Object.FindAnyObjectByType<BattleHoverPrompts>();
            // The slot is null if there is no BattleHoverPrompts, no child named InspectPrompt, or
            // that child is not a RectTransform. Any of these fails the check below.
            RectTransform inspectSlot = hints == null ? null : hints.transform.Find("InspectPrompt") as RectTransform;
            ctx.Check(buttonRect.parent == fastRect.parent && HarnessFlows.StacksUnder(buttonRect, fastRect),
                "corner button is under fast-forward", HarnessFlows.DescribeRects(buttonRect, fastRect));
            ctx.Check(inspectSlot != null && HarnessFlows.IsBelow(buttonRect, inspectSlot),
                "corner button is clear of the inspect hint's slot",
                HarnessFlows.DescribeRects(buttonRect, inspectSlot));

            // Narrowing the HUD inset's backdrop has to pull fast-forward in, with the corner
            // button still under it, and restoring the backdrop has to put both back.
            Renderer backdrop = HarnessFlows.HudInsetBackdrop();
            // Check returns its condition, so the resize test only runs when a backdrop was found.
            if (ctx.Check(backdrop != null, "the battle HUD inset has a backdrop"))
            {
                // The original scale and fast-forward's position are saved so the restore step can
                // require an exact return to both.
                Vector3 saved = backdrop.transform.localScale;
                Vector2 fastBefore = fastRect.anchoredPosition;
                // Only the x scale shrinks, to 60 percent. For example, a width scale of 10
                // becomes 6.
                backdrop.transform.localScale = new Vector3(saved.x * 0.6f, saved.y, saved.z);
                // Two frames pass before positions are read, giving the layout time to follow the
                // new scale.
                yield return null;
                yield return null;
                // Fast-forward must move left by more than 1 unit. From x = 300 it must end below
                // 299.
                ctx.Check(fastRect.anchoredPosition.x < fastBefore.x - 1f,
                    "a narrower backdrop pulls fast-forward in",
                    $"{fastBefore} -> {fastRect.anchoredPosition}");
                ctx.Check(HarnessFlows.StacksUnder(buttonRect, fastRect),
                    "the corner button comes in under it", HarnessFlows.DescribeRects(buttonRect, fastRect));
                yield return ctx.Screenshot("narrow_backdrop_corner");

                backdrop.transform.localScale = saved;
                yield return null;
                yield return null;
                ctx.Check(fastRect.anchoredPosition == fastBefore && HarnessFlows.StacksUnder(buttonRect, fastRect),
                    "both go back out with the backdrop", HarnessFlows.DescribeRects(buttonRect, fastRect));
            }
        }

        yield return ctx.Screenshot("battle_with_pause_button");
        if (!ctx.Passed) yield break;

        // The corner button is the one trigger with no keybind, so it has to open the menu by click.
        ExecuteEvents.Execute<IPointerClickHandler>(button.gameObject,
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
            ExecuteEvents.pointerClickHandler);
        // Instance is tested for null before IsShowing, because the menu may not exist until the
        // click opens it.
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance != null && BattlePauseMenu.Instance.IsShowing,
            3f, "corner button opens the menu");
        if (!ctx.Passed) yield break;

        // The menu's buttons are reached through keyboard navigation, not a click at a guessed
        // screen point.
        CursorModeService.RequestKeyboardMode(true);
        // Each Activate call names the target button and the navigation direction to use. Confirm
        // buttons use NavigateUp and the others NavigateDown.
        yield return HarnessFlows.Activate(ctx, "ResumeButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "RESUME closes the menu");
        if (!ctx.Passed) yield break;

        // RESUME closed the menu, so it is opened again with the key before PARTY can be chosen.
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;

        // PARTY opens the read-only field menu, and Cancel hands back to the pause menu.
        yield return HarnessFlows.Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
        // The overlay's Instance may be null, so it is tested before IsOpen.
        yield return ctx.WaitUntil(() =>
        {
            FieldMenuInspectOverlay overlay = FieldMenuInspectOverlay.Instance;
            return overlay != null && overlay.IsOpen;
        }, 5f, "PARTY opens the read-only field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("pause_party");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() =>
        {
            FieldMenuInspectOverlay overlay = FieldMenuInspectOverlay.Instance;
            // Both conditions are needed: the overlay must be closed or gone, and the pause menu
            // must be back on its Main page.
            return (overlay == null || !overlay.IsOpen) && BattlePauseMenu.Instance.PageName == "Main";
        }, 5f, "Cancel returns from PARTY to the menu");
        if (!ctx.Passed) yield break;

        // MAP is the real one: the hidden Map/MapScene borrowed, panned for real and handed back whole.
        yield return HarnessFlows.Activate(ctx, "MapButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Map", 3f,
            "MAP opens the map");
        if (!ctx.Passed) yield break;
        // The map root is kept while the MAP page is open so its activeSelf can be checked again
        // after Cancel.
        UnityEngine.GameObject mapRoot = MapView.Instance.MapRoot;
        ctx.Check(mapRoot.activeInHierarchy, "map is borrowed from the hidden map scene");
        yield return ctx.Screenshot("pause_map");

        // The scroll position before panning is kept twice over: holding right for 0.8 seconds
        // must change it, and leaving the map must restore it exactly.
        Vector3 scrollBefore = MapView.Instance.Scroll.transform.localPosition;
        yield return ctx.Hold(KeyBindingManager.GameAction.NavigateRight, 0.8f);
        Vector3 scrollAfter = MapView.Instance.Scroll.transform.localPosition;
        ctx.Check(scrollAfter != scrollBefore, "arrow keys pan the map", $"{scrollBefore} -> {scrollAfter}");
        yield return ctx.Screenshot("pause_map_panned");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Main", 3f,
            "Cancel returns from MAP to the menu");
        ctx.Check(!mapRoot.activeSelf && MapView.Instance.Scroll.transform.localPosition == scrollBefore,
            "map is handed back exactly as it was");
        if (!ctx.Passed) yield break;

        // RETRY confirms first, and abandons the fight without paying its reward.
        BattleController oldController = BattleController.Instance;
        yield return HarnessFlows.Activate(ctx, "RetryButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Confirm", 3f,
            "RETRY asks to confirm");
        if (!ctx.Passed) yield break;
        yield return ctx.Screenshot("pause_retry_confirm");

        yield return HarnessFlows.Activate(ctx, "ConfirmButton", KeyBindingManager.GameAction.NavigateUp);
        // The wait needs all three: a controller exists, it is not the old one, and its battle is
        // in progress. It allows up to 90 seconds for the reload.
        yield return ctx.WaitUntil(() => BattleController.Instance != null
                && BattleController.Instance != oldController
                && BattleController.Instance.battleInProgress, 90f,
            "retry lands in a fresh copy of the fight");
        if (!ctx.Passed) yield break;
        ctx.Check(ExpeditionState.Instance.currentFormation == formation, "retry restarts the same fight",
            $"{formation} -> {ExpeditionState.Instance.currentFormation}");
        // The pause set timeScale to 0, so the retried fight must come back at 1.
        ctx.Check(Mathf.Approximately(Time.timeScale, 1f), "retried fight runs at normal time",
            $"timeScale {Time.timeScale}");

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        yield return ctx.Screenshot("retried_battle");
        if (!ctx.Passed) yield break;

        // MAIN MENU abandons the battle for the title screen, with the run's save left behind.
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.Activate(ctx, "MainMenuButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Confirm", 3f,
            "MAIN MENU asks to confirm");
        yield return HarnessFlows.Activate(ctx, "ConfirmButton", KeyBindingManager.GameAction.NavigateUp);
        // Reaching the title screen is detected by a StartScreen object existing in the scene.
        yield return ctx.WaitUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 30f,
            "MAIN MENU reaches the title screen");
        if (!ctx.Passed) yield break;
        // HasSave must still be true after leaving by MAIN MENU, since the Continue step below
        // depends on it.
        ctx.Check(RunSaveService.HasSave(), "the run is still there to continue");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("title_after_main_menu");

        // Continue must restore the floor saved before the fight; here it should be 2, the value
        // set at the start of this flow.
        Object.FindAnyObjectByType<StartScreen>().ContinueRun();
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "Continue reaches the map");
        if (!ctx.Passed) yield break;
        ctx.Check(ExpeditionState.Instance.currentFloorNumber == floorBeforeFight,
            "Continue resumes just before the fight",
            $"floor {ExpeditionState.Instance.currentFloorNumber}, expected {floorBeforeFight}");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("continued_map");
    }
}
