/*
 * Three driven scenarios, each a coroutine that starts a seeded run through HarnessFlows, drives
 * the game with simulated key presses and clicks, and records results with ctx.Check and
 * ctx.WaitUntil. After every awaited step that can fail, ctx.Passed is read so a failed step ends
 * the route instead of acting on a half-reached state. The shop route leaves and reopens a store
 * by mouse, keyboard and after Continue, comparing floor, path length, gold and stock with values
 * captured before. The sleep route runs local coroutines on BattleController that share captured
 * locals with the scenario, sampling readiness per remaining sleep turn. The Cure route compares
 * per-member InfusionCount snapshots taken before each cast with the counts after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;
using TMPro;

/// <summary>
/// Long driven routes, each returning a coroutine the runner starts.
/// </summary>
public static partial class HarnessScenarios
{
    // -----------------------------------------------------------------------
    // Leaving and revisiting a shop
    // -----------------------------------------------------------------------

    /// <summary>
    /// A shop that has been left can be picked again, by mouse and keyboard,
    /// before and after Continue, without moving the player, costing gold or
    /// restocking.
    /// </summary>
    public static IEnumerator ShopCanBeRevisited(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        var tracker = Map.MapPlayerTracker.Instance;
        int floor = 0;
        yield return ctx.WaitUntil(() => !tracker.Locked, 10f, "map is selectable", true);

        // Ordering by y and then x picks the shop with the lowest y, with ties going to the lowest
        // x. FirstOrDefault gives null when the map has no Store node, and the next check reports
        // that.
        var shop = Map.MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == Map.NodeType.Store)
            .OrderBy(n => n.Node.point.y)
            .ThenBy(n => n.Node.point.x)
            .FirstOrDefault();
        if (!ctx.Check(shop != null, "the map has a shop", null)) yield break;
        // The point is kept because the node object is looked up again by this point after
        // Continue, once the old map view is gone.
        var shopPoint = shop.Node.point;
        tracker.ReenterNode(shopPoint);
        yield return ctx.WaitUntil(ShopShowing, 10f, "the shop opens", true);
        if (!ctx.Passed) yield break;

        var run = ExpeditionState.Instance;
        // Floor and path length are captured while the shop is open, so later checks can show that
        // reopening moved neither. Shop keys begin with the floor number and an underscore; on
        // floor 3 the first key starting with "3_" is used.
        floor = run.currentFloorNumber;
        int pathLength = tracker.mapManager.CurrentMap.path.Count;
        string shopKey = run.floorShopItems.Keys.FirstOrDefault(k => k.StartsWith(floor + "_"));
        // At least two items are required so that one can be bought and some stock still remains
        // to compare.
        if (!ctx.Check(shopKey != null && run.floorShopItems[shopKey].Count >= 2, "the shop is stocked",
            shopKey == null ? "no stock cached" : string.Join(", ", run.floorShopItems[shopKey])))
            yield break;

        // The gold top-up lets the purchase go through regardless of starting gold; item 0 is
        // bought at its matching price at index 0.
        run.AddGold(100000);
        ShopMenu.Instance.TryBuyItem(run.floorShopItems[shopKey][0], run.floorShopItemPrices[shopKey][0], 0);
        // The remaining stock is copied after the purchase, and the later SequenceEqual checks
        // compare order as well as contents against this copy.
        var left = new List<string>(run.floorShopItems[shopKey]);
        yield return ctx.Screenshot("shop_after_buy");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !ShopShowing() && !tracker.Locked, 5f, "Cancel leaves the shop", true);
        if (!ctx.Passed) yield break;
        ctx.Check(tracker.CanSelectNode(shop), "the shop just left can be picked again", null);
        yield return ctx.Wait(0.3f);

        // After leaving, the cursor is expected on a node further along the map, not on the shop
        // that was just left.
        var highlighted = HarnessFlows.MapHighlight();
        ctx.Check(highlighted != null && highlighted != shop, "the keyboard cursor starts on an onward node",
            "on " + (highlighted?.Node.nodeType.ToString() ?? "nothing"));
        yield return ctx.Screenshot("map_after_leaving_shop");

        // Gold is read right before the click, so any charge for reopening would show up as a
        // difference.
        int gold = run.Gold;
        HarnessFlows.ClickMapNode(shop);
        yield return ctx.WaitUntil(ShopShowing, 5f, "clicking the shop reopens it", true);
        if (!ctx.Passed) yield break;
        ctx.Check(run.currentFloorNumber == floor && tracker.mapManager.CurrentMap.path.Count == pathLength,
            "reopening doesn't move the player",
            string.Format("floor {0} -> {1}, path {2} -> {3}", floor, run.currentFloorNumber, pathLength,
                tracker.mapManager.CurrentMap.path.Count));
        ctx.Check(run.Gold == gold, "reopening is free", null);
        ctx.Check(run.floorShopItems[shopKey].SequenceEqual(left), "the stock is what was left",
            string.Join(", ", run.floorShopItems[shopKey]));
        yield return ctx.Screenshot("shop_reopened");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !ShopShowing() && !tracker.Locked, 5f, "Cancel leaves the shop again", true);
        if (!ctx.Passed) yield break;
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Wait(0.3f);

        // Up to four Left presses, stopping as soon as the shop is highlighted; if it is never
        // reached, the check records where the cursor ended instead.
        for (int i = 0; i < 4 && HarnessFlows.MapHighlight() != shop; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft, 3);
        ctx.Check(HarnessFlows.MapHighlight() == shop, "Left reaches the shop",
            "on " + (HarnessFlows.MapHighlight()?.Node.point.ToString() ?? "nothing"));
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(ShopShowing, 5f, "Confirm on the shop reopens it", true);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !ShopShowing() && !tracker.Locked, 5f, "and it closes", true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        // ContinueRun is given the loaded save. The wait needs a tracker instance different from
        // the old one, so it can't pass on the tracker from before the reload, and it allows 60
        // seconds.
        RunLauncher.ContinueRun(RunSaveService.Load());
        yield return ctx.WaitUntil(() => Map.MapPlayerTracker.Instance != null
            && Map.MapPlayerTracker.Instance != tracker && !Map.MapPlayerTracker.Instance.Locked,
            60f, "Continue reaches the map", true);
        if (!ctx.Passed) yield break;

        // Tracker, run state and shop node are fetched again because the held references belong to
        // the instances from before Continue.
        tracker = Map.MapPlayerTracker.Instance;
        run = ExpeditionState.Instance;
        shop = Map.MapView.Instance.GetNode(shopPoint);
        ctx.Check(tracker.CanSelectNode(shop), "after Continue the shop can still be picked", null);
        HarnessFlows.ClickMapNode(shop);
        yield return ctx.WaitUntil(ShopShowing, 5f, "the shop reopens after Continue", true);
        if (!ctx.Passed) yield break;
        // TryGetValue covers the key being absent after the reload; stock is then null and the
        // message reads "none".
        ctx.Check(run.floorShopItems.TryGetValue(shopKey, out var stock) && stock.SequenceEqual(left),
            "after Continue the stock is still what was left",
            stock == null ? "none" : string.Join(", ", stock));

        run.AddGold(100000);
        // Each pass buys whatever is now first in the list, so the loop ends once purchases have
        // emptied it.
        while (run.floorShopItems[shopKey].Count > 0)
            ShopMenu.Instance.TryBuyItem(run.floorShopItems[shopKey][0], run.floorShopItemPrices[shopKey][0], 0);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !ShopShowing() && !tracker.Locked, 5f, "leaving the bought-out shop", true);
        if (!ctx.Passed) yield break;
        HarnessFlows.ClickMapNode(shop);
        yield return ctx.WaitUntil(ShopShowing, 5f, "the bought-out shop reopens", true);
        ctx.Check(run.floorShopItems[shopKey].Count == 0, "a bought-out shop doesn't restock",
            string.Join(", ", run.floorShopItems[shopKey]));
        yield return ctx.Screenshot("shop_bought_out");
    }

    // -----------------------------------------------------------------------
    // Sleep on a charging enemy
    // -----------------------------------------------------------------------

    /// <summary>
    /// Sleep interrupts an enemy's charge, lasts two turns that each still
    /// build a readiness cycle, and wears off rather than being broken.
    /// </summary>
    public static IEnumerator SleepRunsItsCourse(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Instant enemy turns are switched on before the battle starts.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        // The first living enemy that is already charging is chosen, since the test is about Sleep
        // interrupting a charge.
        var sleeper = bc.enemyUnits.FirstOrDefault(e => e.IsAlive() && e.IsCharging);
        if (!ctx.Check(sleeper != null, "an enemy is charging, to put to sleep", null)) yield break;

        // These locals are shared with the local functions below. PutToSleep runs on
        // BattleController and sets applied when ApplyStatus finishes, and the scenario waits up
        // to 10 seconds for that flag.
        bool applied = false;
        StatusInstance sleep = null;
        Dictionary<int, float> gained = null;
        bool watching = false;

        IEnumerator PutToSleep()
        {
            yield return HarnessFlows.ApplyStatus(sleeper, "sleep");
            applied = true;
        }

        // Compares against the captured StatusInstance by reference, so a newly applied sleep
        // instance would not count as the same sleep.
        bool Asleep() => sleeper.IsAlive() && sleeper.member.GetAllActiveStatuses().Contains(sleep);

        // Samples once per frame while watching is set, keyed by RemainingTurns, and keeps the
        // highest Rp seen for each key. If Rp climbs to 100 while 2 turns remain, gained[2] is
        // 100. When the counter drops to 1 and Rp climbs again, that peak goes into gained[1], so
        // a reset of Rp doesn't erase the earlier peak.
        IEnumerator Watch()
        {
            while (watching)
            {
                int? turns = sleep.RemainingTurns;
                if (turns.HasValue)
                    gained[turns.Value] = Mathf.Max(gained.GetValueOrDefault(turns.Value), sleeper.Rp);
                yield return null;
            }
        }

        bc.StartCoroutine(PutToSleep());
        yield return ctx.WaitUntil(() => applied, 10f, "Sleep lands", true);
        if (!ctx.Passed) yield break;

        sleep = sleeper.member.GetAllActiveStatuses().FirstOrDefault(s => s.Header.Id == "sleep");
        // Sleep must report exactly 2 turns, the charge must have stopped, and Rp must be back at
        // 0.
        if (!ctx.Check(sleep != null && sleep.RemainingTurns == 2 && !sleeper.IsCharging && sleeper.Rp == 0f,
            sleeper.UnitName + " sleeps for 2 turns with its charge interrupted",
            string.Format("turns {0}, charging {1}, rp {2}", sleep?.RemainingTurns, sleeper.IsCharging, sleeper.Rp)))
            yield break;
        yield return ctx.Screenshot("asleep");

        // readinessMax is taken as one full cycle; the checks accept 90% of it, so with a maximum
        // of 100 each slept turn must reach at least 90.
        float readiness = MasterSettings.Instance.internalSettings.readinessMax;
        gained = new Dictionary<int, float>();
        watching = true;
        bc.StartCoroutine(Watch());
        // The deadline uses real time, so it does not depend on the game's time scale.
        float deadline = Time.realtimeSinceStartup + 120f;
        bool shotSecondTurn = false;
        while (Asleep() && !HarnessFlows.BattleOver())
        {
            if (Time.realtimeSinceStartup > deadline)
            {
                ctx.Check(false, "the sleep wears off", "still asleep after 120s");
                break;
            }
            // On party turns the current member takes DEF; if DEF opens target selection, Confirm
            // completes it, and the loop then re-checks whether the enemy is still asleep.
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.5f);
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                if (!ctx.Passed) break;
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting,
                    5f, "DEF takes the turn", true);
                if (bc.IsTargetSelecting)
                    yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
                continue;
            }
            // One screenshot during the second slept turn, taken once Rp has passed 40% of a
            // cycle, so the bar is visibly filling.
            if (!shotSecondTurn && sleep.RemainingTurns == 1 && sleeper.Rp >= readiness * 0.4f)
            {
                shotSecondTurn = true;
                yield return ctx.Screenshot("second_sleep_turn");
            }
            yield return null;
        }
        // One more frame lets Watch take a final sample before clearing watching stops its loop.
        yield return null;
        watching = false;
        if (!ctx.Passed) yield break;

        // The status must be gone with its counter at zero or below, which separates running out
        // from being removed while turns remained.
        ctx.Check(!Asleep() && sleep.RemainingTurns <= 0, "the sleep runs out rather than being broken",
            string.Format("asleep {0}, turns {1}, battle over {2}", Asleep(), sleep.RemainingTurns, HarnessFlows.BattleOver()));
        // Key 2 holds the first slept turn and key 1 the second. A turn that was never sampled
        // reads 0 and fails its check.
        float firstTurn = gained.GetValueOrDefault(2);
        float secondTurn = gained.GetValueOrDefault(1);
        ctx.Check(firstTurn >= readiness * 0.9f, "its first slept turn takes a readiness cycle",
            string.Format("built {0:0.#}/{1}", firstTurn, readiness));
        ctx.Check(secondTurn >= readiness * 0.9f, "so does its second",
            string.Format("built {0:0.#}/{1}", secondTurn, readiness));
        yield return ctx.WaitUntil(() => sleeper.IsCharging || HarnessFlows.BattleOver(), 10f, "it acts once it wakes", false);
        yield return ctx.Screenshot("awake");
    }

    // -----------------------------------------------------------------------
    // Multi-target Cure stored in spellblades
    // -----------------------------------------------------------------------

    /// <summary>
    /// A multi-target Cure is stored once in every member's weapon and paid
    /// for once; a fresh Cure starts single-target and stores only in the
    /// member it was aimed at.
    /// </summary>
    public static IEnumerator MultiTargetCureStoresOnce(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var run = ExpeditionState.Instance;
        // The party is rebuilt, and every member learns spellblade, big_picture and cure, gets
        // heart 20, and starts at full HP and MP so Cure can be cast.
        run.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4, null);
        foreach (PartyMember member in run.party.PartyMembers)
        {
            member.LearnPassive("spellblade");
            member.LearnPassive("big_picture");
            member.LearnActive("cure");
            member.SetBaseStat("heart", 20f);
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        // party covers every player unit, alive holds only the living ones, and before records
        // each unit's InfusionCount ahead of the first cast.
        var party = bc.playerUnits.Cast<BattleUnit>().ToList();
        var first = bc.currentUnit;
        BattleUnit second = null;
        var alive = party.Where(u => u.IsAlive()).ToList();
        var before = party.ToDictionary(u => u, InfusionCount);

        // Used for both casts. It opens ABILITY, then CURE, then waits for target selection to
        // begin.
        IEnumerator AimCure()
        {
            // Cure is an entry of the ABILITY list, which opens first.
            yield return HarnessFlows.ActivateBattleCommand(ctx, "ABILITY");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.ActivateBattleCommand(ctx, "CURE");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Cure is being aimed", true);
        }

        // Also stops waiting if the battle ends, so a finished fight doesn't run out the 30-second
        // limit.
        IEnumerator WaitFor(Func<bool> done, string what)
        {
            yield return ctx.WaitUntil(() => done() || HarnessFlows.BattleOver(), 30f, what, true);
        }

        string Stored() => string.Join(", ", party.Select(u => u.UnitName + ": " + InfusionCount(u)));

        // MP is read before aiming, so the cost of the multi-target cast can be measured.
        float mpBefore = first.CurrMP;
        yield return AimCure();
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.ToggleMultiTarget, 3);
        yield return ctx.Frames(2);

        // Null targets become an empty list. The check needs the toggle on and the targets to be
        // exactly the living members: all of them present and the counts equal.
        var targets = bc.currentAction.targets?.ToList() ?? new List<BattleUnit>();
        ctx.Check(bc.currentAction.IsMultiTargetToggled && alive.All(targets.Contains) && targets.Count == alive.Count,
            "toggling multi-target aims Cure at the whole party",
            string.Join(", ", targets.Select(u => u.UnitName)));
        yield return ctx.Screenshot("multi_aimed");

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => first.IsCharging, 5f, "Cure starts charging", true);
        // Waits until every living member's count has risen. The exact plus-one check that follows
        // then catches a Cure stored twice.
        yield return WaitFor(() => alive.All(u => InfusionCount(u) > before[u]), "Cure is stored in every weapon");
        ctx.Log("stored after the multi-target Cure: " + Stored());
        ctx.Check(alive.All(u => InfusionCount(u) == before[u] + 1), "each member stores exactly one Cure", Stored());
        float spent = mpBefore - first.CurrMP;
        ctx.Check(spent > 0f, first.UnitName + " pays for one Cure",
            string.Format("{0} -> {1}", mpBefore, first.CurrMP));
        yield return ctx.Screenshot("multi_stored");
        if (!ctx.Passed) yield break;

        // Waits up to 60 seconds for the next party turn; if the battle has already ended, the
        // route stops there without a further check.
        yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || HarnessFlows.IsPlayerTurn(),
            60f, "the next party turn", true);
        if (!ctx.Passed || HarnessFlows.BattleOver()) yield break;
        yield return ctx.Wait(0.5f);

        // The next acting unit casts the second Cure, and the snapshot is retaken so this cast is
        // measured from a fresh baseline.
        second = bc.currentUnit;
        before = party.ToDictionary(u => u, InfusionCount);
        yield return AimCure();
        if (!ctx.Passed) yield break;

        // The unit hovered when selection opens is the default single target and is taken as the
        // one aimed at.
        var aimed = bc.targetSelectorUI.CurrentHoveredUnit;
        ctx.Check(!bc.currentAction.IsMultiTargetToggled, "a fresh Cure starts single-target", null);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => second.IsCharging, 5f, "Cure starts charging", true);
        yield return WaitFor(() => party.Any(u => InfusionCount(u) > before[u]), "Cure is stored");
        ctx.Log("stored after the single-target Cure: " + Stored());
        // The party's total must rise by exactly one, and the rise must be on the aimed unit. With
        // before counts of 1, 1, 1 and slot 0 aimed, the expected counts are 2, 1, 1, giving a sum
        // of 4 = 3 + 1.
        ctx.Check(party.Sum(InfusionCount) == party.Sum(u => before[u]) + 1
                  && InfusionCount(aimed) == before[aimed] + 1,
            string.Format("only {0} (slot {1}), the one aimed at, stores another Cure", aimed.UnitName, party.IndexOf(aimed)),
            Stored());
        yield return ctx.Screenshot("single_stored");
    }
}
