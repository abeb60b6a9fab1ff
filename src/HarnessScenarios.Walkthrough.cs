/*
 * Drives a scripted playthrough that checks the tutorial tip system end to end. It first compares
 * the tip data with the list of tip ids the game raises. It then starts a run and walks through
 * the party menu, the map, a first battle, the victory and level-up screens, node visits, a second
 * fight and the config menu. At each tip it checks that the press that pages or closes the tip is
 * absorbed, and that the screen underneath waits unchanged. The locals learner, shot, bc, cm and
 * tracker carry state between stages and are fetched again after scene changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Map;
using UnityEngine;

public static partial class HarnessScenarios
{
	/// <summary>
	/// Runs as a coroutine, so the game keeps updating between each press, wait and check. Almost
	/// every wait is followed by a Passed check, so a failed step ends the scenario instead of
	/// driving input into the wrong screen.
	/// </summary>
	public static IEnumerator Walkthrough(HarnessContext ctx)
	{
		// Forcing tips on makes them appear whatever the saved setting is. The config section near
		// the end switches the real setting through the menu instead.
		TutorialTips.ForceEnabled = true;

		// Sanity first: a tip that exists but is never raised is the
		// same bug as one that was never written.
		string[] raised = { "party", "map", "key_items", "battle", "boss", "elite",
			"enemy_rules", "statuses", "knocked_out", "abilities", "victory",
			"sigil_pick", "level_up", "inn", "treasure", "event", "shop", "recruit",
			"rows", "interrupts", "diminishing_returns", "party_menu", "formation" };
		// These are ids in raised for which Get returns no tip. They are joined into the failure
		// detail.
		List<string> missingText = raised.Where(id => TutorialTips.Get(id) == null).ToList();
		ctx.Check(missingText.Count == 0, "every tip the game raises has text",
			string.Join(", ", missingText));
		// This is the difference the other way round: ids the tip data defines that raised never
		// names. Except also removes duplicates, so a repeated stray is reported once.
		List<string> strays = TutorialTips.AllIds.Except(raised).ToList();
		ctx.Check(strays.Count == 0, "every tip in the file is raised somewhere",
			string.Join(", ", strays));
		// A tip fails when its arrow count differs from its page count (one arrow per page is
		// required), or when any arrow names a target that TutorialTargets doesn't know.
		List<string> badTargets = TutorialTips.AllIds.Where(id =>
		{
			var t = TutorialTips.Get(id);
			return t.arrows.Count != t.pages.Count
				|| t.arrows.Any(a => !TutorialTargets.IsKnown(a));
		}).ToList();
		ctx.Check(badTargets.Count == 0, "every tip names a known arrow target for each page",
			string.Join(", ", badTargets));

		// Passed to every WaitCatchingTips call in battle. After the second fight, the checks
		// expect rows, interrupts and diminishing_returns to be in it.
		var shot = new HashSet<string>();
		bool forced = false;

		yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null, 60f,
			"title screen loads");
		if (!ctx.Passed) yield break;
		RunLauncher.BeginRun(true, seed: Seed);
		yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "new run reaches the map");
		if (!ctx.Passed) yield break;

		CursorModeService.RequestKeyboardMode(true);
		yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 10f, "the run opens on the party menu");
		if (!ctx.Passed) yield break;

		// The first party member is primed so later screens trigger. It learns an ability, and its
		// job points are set to one short of the level-3 total. Mathf.Max raises Exp to one below
		// the next level's requirement but never lowers an Exp that is already higher.
		var learner = ExpeditionState.Instance.party.PartyMembers[0];
		learner.LearnActive("wyvern_stab");
		learner.currentJob.jobPoints = LuaLevelingRules.GetJpForLevel(learner, 3) - 1;
		learner.Exp = Mathf.Max(learner.Exp, LuaLevelingRules.GetExpForLevel(learner, learner.Level + 1) - 1);

		yield return HarnessFlows.WaitForTutorial("party", 15f);
		if (!ctx.Passed) yield break;
		// Held so that the same menu's state can be compared before and after the tip closes.
		var sweeper = FieldMenu.Instance;
		ctx.Check(sweeper.currentState == FieldMenu.FieldMenuState.Jobs, "it sits over the Jobs page",
			sweeper.currentState.ToString());
		// The popup text must show the bound key as "[Tab]". This proves the {FieldMenu}
		// placeholder was replaced.
		ctx.Check(TutorialTipPopup.CurrentText.Contains("[Tab]"), "{FieldMenu} reads as the menu key",
			TutorialTipPopup.CurrentText);
		// A menu-key press under the tip must be swallowed. The menu stays open on Jobs and the
		// same tip stays current.
		yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
		yield return ctx.Wait(0.3f);
		ctx.Check(HarnessFlows.FieldMenuOpen() && sweeper.currentState == FieldMenu.FieldMenuState.Jobs &&
			TutorialTips.CurrentTipId == "party", "the menu key doesn't reach the party menu under the tip");
		ctx.Check(TutorialTipPopup.PageCount == 3 && TutorialTipPopup.CurrentPage == 0, "three pages, on the first",
			"page " + (TutorialTipPopup.CurrentPage + 1) + " of " + TutorialTipPopup.PageCount);
		ctx.Check(HarnessFlows.HoverName() == "NextButton", "the cursor starts on NEXT", "on " + HarnessFlows.HoverName());
		// With the cursor on NEXT, Confirm moves CurrentPage from 0 to 1.
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		ctx.Check(TutorialTipPopup.CurrentPage == 1, "Confirm turns the page",
			"page " + (TutorialTipPopup.CurrentPage + 1));
		yield return ctx.Screenshot("tip_party_page2");
		// Left lands on BACK. Pressing BACK returns to page 0, where BACK no longer exists, so the
		// cursor has to move over to NEXT.
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
		ctx.Check(HarnessFlows.HoverName() == "BackButton", "Left reaches BACK", "on " + HarnessFlows.HoverName());
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		ctx.Check(TutorialTipPopup.CurrentPage == 0 && HarnessFlows.HoverName() == "NextButton",
			"BACK turns back, and the cursor goes to NEXT as BACK disappears",
			"page " + (TutorialTipPopup.CurrentPage + 1) + ", on " + HarnessFlows.HoverName());
		yield return HarnessFlows.DismissTutorialTip(ctx, "party");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.3f);
		ctx.Check(HarnessFlows.FieldMenuOpen() && sweeper.currentState == FieldMenu.FieldMenuState.Jobs,
			"closing the tip leaves the party menu where it was", sweeper.currentState.ToString());

		// Up to eight Cancels, 0.4 s apart, back out of however many menu levels are open. The
		// loop stops as soon as the menu reports closed.
		for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
		{
			yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
			yield return ctx.Wait(0.4f);
		}
		ctx.Check(!HarnessFlows.FieldMenuOpen(), "the party menu closes");

		yield return HarnessFlows.WaitForTutorial("map", 15f);
		if (!ctx.Passed) yield break;
		var tracker = MapPlayerTracker.Instance;
		// The click target is the leftmost minor-enemy node on row 0. First throws if the map has
		// no such node.
		var firstNode = MapView.Instance.MapNodes
			.Where(n => n.Node.point.y == 0 && n.Node.nodeType == Map.NodeType.MinorEnemy)
			.OrderBy(n => n.Node.point.x)
			.First();
		// The path length is recorded so a move can be detected. A swallowed click leaves the
		// count the same and the tracker unlocked.
		int pathBefore = tracker.mapManager.CurrentMap.path.Count;
		HarnessFlows.ClickMapNode(firstNode);
		yield return ctx.Wait(0.3f);
		ctx.Check(tracker.mapManager.CurrentMap.path.Count == pathBefore && !tracker.Locked,
			"a click on a node does nothing under the tip");
		yield return HarnessFlows.ReadTutorialTip(ctx, "map");
		// Cancel closes the tip outright instead of paging. The extra second then shows that it is
		// neither showing nor queued again.
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
		yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3f,
			"Cancel closes the tip");
		yield return ctx.Wait(1f);
		ctx.Check(!TutorialTips.IsShowing && !TutorialTips.HasPending, "the map tip doesn't come back",
			TutorialTips.CurrentTipId ?? "queued");

		yield return HarnessFlows.EnterFirstBattle(ctx);
		if (!ctx.Passed) yield break;
		yield return HarnessFlows.WaitForPlayerTurn(ctx);
		if (!ctx.Passed) yield break;
		var bc = BattleController.Instance;

		yield return HarnessFlows.WaitForTutorial("battle", 15f);
		if (!ctx.Passed) yield break;
		// The acting unit is recorded before the tip closes. If a dismissing Confirm had leaked
		// through, the turn would have moved on or target selection would have opened.
		var acting = bc.currentUnit;
		yield return HarnessFlows.DismissTutorialTip(ctx, "battle");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.3f);
		ctx.Check(!bc.IsTargetSelecting && bc.currentUnit == acting && BattleView.Instance.IsCommandMenuShowing,
			"none of those Confirms reached the command menu");
		// Gives further battle tips a second to appear, and any that do are caught into shot.
		yield return HarnessFlows.WaitCatchingTips(ctx, shot, 1f);

		var cm = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();
		// The cursor is put on the ability button directly, so a single Confirm opens the list.
		cm.FocusCommandButton("ability");
		yield return ctx.Wait(0.15f);
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		yield return ctx.WaitUntil(() => BattleView.Instance.IsCommandListMenuShowing, 5f, "the ability list opens");
		if (!ctx.Passed) yield break;

		yield return HarnessFlows.WaitForTutorial("abilities", 15f);
		if (!ctx.Passed) yield break;
		yield return HarnessFlows.ReadTutorialTip(ctx, "abilities");
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
		yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3f, "Cancel closes the tip");
		yield return ctx.Wait(0.3f);
		// The first Cancel must close only the tip. A second Cancel is then needed to close the
		// ability list.
		ctx.Check(BattleView.Instance.IsCommandListMenuShowing, "the Cancel that closed the tip left the ability list open");
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
		yield return ctx.WaitUntil(() => !BattleView.Instance.IsCommandListMenuShowing, 5f, "Cancel closes the ability list");
		if (!ctx.Passed) yield break;

		// Up to eight party turns to win the first fight. Each turn kills every enemy but the
		// first live one and leaves that one at 1 HP with no barrier, so one Attack ends the
		// fight.
		for (int turn = 1; turn <= 8 && !BattleOver(); turn++)
		{
			yield return ctx.WaitUntil(() => BattleOver() || HarnessFlows.IsPlayerTurn(), 120f,
				"party turn " + turn + " (or the fight ends)");
			if (!ctx.Passed) yield break;
			yield return HarnessFlows.WaitCatchingTips(ctx, shot, 0.6f);
			// Catching tips can carry the wait into an enemy turn or past the end of the fight.
			// The attack is therefore only issued while the party can still act.
			if (BattleOver() || !HarnessFlows.IsPlayerTurn()) continue;

			// One swing wins.
			var alive = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
			foreach (var extra in alive.Skip(1))
				bc.KillUnit(extra);
			if (alive.Count > 0)
			{
				alive[0].CurrHP = 1;
				alive[0].barrier = 0;
			}

			cm.FocusCommandButton("attack");
			yield return ctx.Wait(0.15f);
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
			yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Attack asks for a target");
			if (!ctx.Passed) yield break;
			yield return ctx.Wait(0.2f);
			// Only one enemy is left alive, so this Confirm commits the attack on the 1 HP enemy.
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		}
		yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f,
			"the rewards screen comes up");
		if (!ctx.Passed) yield break;

		yield return HarnessFlows.WaitForTutorial("victory", 15f);
		if (!ctx.Passed) yield break;
		// The press that closes this tip must not also leave the rewards screen.
		FieldMenu battleMenu = bc.fieldMenu;
		yield return HarnessFlows.DismissTutorialTip(ctx, "victory");
		yield return ctx.Wait(0.4f);
		// Passes while the rewards screen is still up and the battle's field menu either is
		// inactive or has not begun its victory flow.
		ctx.Check(BattleView.Instance.IsVictoryScreenShowing &&
			(!battleMenu.isActiveAndEnabled || !battleMenu.IsVictoryFlowActive),
			"the press that closed the tip didn't leave the rewards screen");
		// This Confirm moves on from rewards. The wait accepts the PickSigil state or the
		// sigil_pick tip, whichever shows first.
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		yield return ctx.WaitUntil(() =>
			battleMenu.currentState == FieldMenu.FieldMenuState.PickSigil ||
			TutorialTips.CurrentTipId == "sigil_pick", 15f, "the level-up screens come up");
		if (!ctx.Passed) yield break;

		yield return HarnessFlows.WaitForTutorial("sigil_pick", 15f);
		if (!ctx.Passed) yield break;
		yield return HarnessFlows.DismissTutorialTip(ctx, "sigil_pick");
		yield return ctx.Wait(0.4f);
		ctx.Check(battleMenu.currentState == FieldMenu.FieldMenuState.PickSigil, "the sigil pick waits under the tip",
			battleMenu.currentState.ToString());
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		// After a sigil is picked, either the level_up tip or the Status state marks the next
		// screen.
		yield return ctx.WaitUntil(() =>
			TutorialTips.CurrentTipId == "level_up" ||
			battleMenu.currentState == FieldMenu.FieldMenuState.Status, 5f, "Confirm then picks a sigil");

		yield return HarnessFlows.WaitForTutorial("level_up", 15f);
		if (!ctx.Passed) yield break;
		// Under an open tip Confirm turns its page, so the screenshot captures a later page of
		// level_up.
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		yield return ctx.Screenshot("tip_level_up_stats");
		yield return HarnessFlows.DismissTutorialTip(ctx, "level_up");
		yield return ctx.Wait(0.4f);
		ctx.Check(battleMenu.currentState == FieldMenu.FieldMenuState.Status, "the stat screen waits under the tip",
			battleMenu.currentState.ToString());
		yield return ctx.Screenshot("level_up_after_tip");

		// Up to twelve Confirms, 0.6 s apart, step through the post-battle screens. They stop once
		// the map is ready and the BattleController is gone.
		for (int i = 0; i < 12 && (!HarnessFlows.MapReady() || BattleController.Instance != null); i++)
		{
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
			yield return ctx.Wait(0.6f);
		}
		yield return ctx.WaitUntil(() => HarnessFlows.MapReady() && !MapPlayerTracker.Instance.Locked,
			30f, "back on the map");
		if (!ctx.Passed) yield break;
		// Back on the map: each node type with a tip of its own gets one visit.
		tracker = MapPlayerTracker.Instance;
		yield return ctx.Wait(1f);
		// The map tip has already been seen, so returning to the map must neither show it nor
		// queue it.
		ctx.Check(!TutorialTips.IsShowing && !TutorialTips.HasPending, "no tip greets the map a second time",
			TutorialTips.CurrentTipId ?? "queued");

		// Each node type is visited by reentering a node of that type through the tracker. Check
		// returns its result, so a missing node type fails that check and skips only its block.
		var shopNode = GetMapEvent(Map.NodeType.Store);
		if (ctx.Check(shopNode != null, "the map has a shop"))
		{
			tracker.ReenterNode(shopNode.Node.point);
			yield return HarnessFlows.WaitForTutorial("shop", 15f);
			if (!ctx.Passed) yield break;
			yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
			yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3f,
				"Cancel closes the tip");
			yield return ctx.Wait(0.3f);
			ctx.Check(ShopShowing(), "the Cancel that closed the tip left the shop open");
			yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
			// Leaving is confirmed both by IsShowing and by the shop object going inactive.
			yield return ctx.WaitUntil(() => !ShopMenu.Instance.IsShowing && !ShopMenu.Instance.gameObject.activeSelf, 5f,
				"Cancel leaves the shop");
			if (!ctx.Passed) yield break;
		}

		var innNode = GetMapEvent(Map.NodeType.RestSite);
		if (ctx.Check(innNode != null, "the map has an inn"))
		{
			tracker.ReenterNode(innNode.Node.point);
			yield return HarnessFlows.WaitForTutorial("inn", 15f);
			if (!ctx.Passed) yield break;

			// The inn's choices must still be sitting there under the tip: no
			// MP recovered.
			var savedMp = learner.CurrMP;
			yield return HarnessFlows.DismissTutorialTip(ctx, "inn");
			yield return ctx.Wait(0.4f);
			ctx.Check(EventScreenController.Instance.IsTakingInput && Mathf.Approximately(learner.CurrMP, savedMp),
				"the inn's options wait under the tip (no rest taken)");
			yield return HarnessFlows.LeaveEventIfPossible(ctx, true);
			if (!ctx.Passed) yield break;
		}

		var chestNode = GetMapEvent(Map.NodeType.Treasure);
		if (ctx.Check(chestNode != null, "the map has a chest"))
		{
			tracker.ReenterNode(chestNode.Node.point);
			yield return HarnessFlows.WaitForTutorial("treasure", 15f);
			if (!ctx.Passed) yield break;
			yield return HarnessFlows.DismissTutorialTip(ctx, "treasure");
			yield return HarnessFlows.LeaveEventIfPossible(ctx, false);
			if (!ctx.Passed) yield break;
		}

		var recruitNode = GetMapEvent(Map.NodeType.Recruit);
		if (ctx.Check(recruitNode != null, "the map has a recruit node"))
		{
			// The party size must stay the same under the tip and be exactly one larger after the
			// following Confirm.
			int partyBefore = ExpeditionState.Instance.party.PartyMembers.Count;
			tracker.ReenterNode(recruitNode.Node.point);
			yield return HarnessFlows.WaitForTutorial("recruit", 30f);
			if (!ctx.Passed) yield break;
			yield return HarnessFlows.DismissTutorialTip(ctx, "recruit");
			yield return ctx.Wait(0.4f);
			ctx.Check(ExpeditionState.Instance.party.PartyMembers.Count == partyBefore,
				"nobody was recruited under the tip");
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
			yield return ctx.WaitUntil(() =>
				ExpeditionState.Instance.party.PartyMembers.Count == partyBefore + 1 &&
				HarnessFlows.MapReady() && !MapPlayerTracker.Instance.Locked,
				30f, "Confirm then recruits, and the map returns");
			if (!ctx.Passed) yield break;
			// The tracker is fetched again once the map is back.
			tracker = MapPlayerTracker.Instance;
		}

		learner.LearnActive("pummel");
		// The second fight is started from a named enemy formation. The battle controller and
		// command menu are then fetched again for the new battle.
		yield return HarnessFlows.EnterFormation(ctx, "soldier_butterfly_bunny");
		if (!ctx.Passed) yield break;
		bc = BattleController.Instance;
		cm = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();

		// Four party turns are spent only on Defend, catching tips after each wait. The check
		// after the loop looks for the second fight's three tips in shot.
		for (int turn = 1; turn <= 4; turn++)
		{
			yield return ctx.WaitUntil(HarnessFlows.IsPlayerTurn, 120f, "second fight, party turn " + turn);
			if (!ctx.Passed) yield break;
			yield return HarnessFlows.WaitCatchingTips(ctx, shot, 1.2f);

			if (turn == 1)
			{
				// On turn one a stun is added once to the first live enemy, when a battle message
				// mentioning stun first appears, so the status is applied in step with the game's own
				// announcement. First throws if no enemy is alive.
				var stunned = bc.enemyUnits.First(e => e.IsAlive() && !e.IsRemovedFromBattle);
				var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun"))
				{ RemainingTurns = 2 };
				bool landed = false;
				// The interceptor is started on bc, and its callback receives each fight message's
				// text. The landed flag is also what the following wait watches.
				bc.StartCoroutine(InterceptFightMessages(text =>
				{
					if (!landed && text.ToLowerInvariant().Contains("stun"))
					{
						landed = true;
						stunned.AddStatus(stun);
					}
				}));
				yield return ctx.WaitUntil(() => landed, 5f, "a Stun lands on an enemy");
				if (!ctx.Passed) yield break;
			}

			var turnUnit = bc.currentUnit;
			cm.FocusCommandButton("defend");
			yield return ctx.Wait(0.15f);
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
			// A turn counts as ended when the current unit changes or the fight is over.
			yield return ctx.WaitUntil(() => bc.currentUnit != turnUnit || BattleOver(), 10f,
				"Defend ends the turn", soft: false);
		}
		foreach (string tip in new[] { "rows", "interrupts", "diminishing_returns" })
			ctx.Check(shot.Contains(tip), "the '" + tip + "' tip came up in the second fight",
				string.Join(", ", shot));

		// Uses the same winning loop as the first fight: kill all but one enemy, leave that one at
		// 1 HP with no barrier, then Attack.
		for (int turn = 1; turn <= 8 && !BattleOver(); turn++)
		{
			yield return ctx.WaitUntil(() => BattleOver() || HarnessFlows.IsPlayerTurn(), 120f,
				"finishing the second fight, turn " + turn);
			if (!ctx.Passed) yield break;
			yield return HarnessFlows.WaitCatchingTips(ctx, shot, 0.6f);
			if (BattleOver() || !HarnessFlows.IsPlayerTurn()) continue;

			var alive = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
			foreach (var extra in alive.Skip(1))
				bc.KillUnit(extra);
			if (alive.Count > 0)
			{
				alive[0].CurrHP = 1;
				alive[0].barrier = 0;
			}

			cm.FocusCommandButton("attack");
			yield return ctx.Wait(0.15f);
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
			yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Attack asks for a target");
			if (!ctx.Passed) yield break;
			yield return ctx.Wait(0.2f);
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		}
		yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f,
			"the second fight's rewards come up");
		if (!ctx.Passed) yield break;
		// Allows up to sixteen rounds. Each round gives tips 0.3 s to be caught into shot before
		// its Confirm, until the map is ready and the battle is gone.
		for (int i = 0; i < 16 && (!HarnessFlows.MapReady() || BattleController.Instance != null); i++)
		{
			yield return HarnessFlows.WaitCatchingTips(ctx, shot, 0.3f);
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
			yield return ctx.Wait(0.6f);
		}
		yield return ctx.WaitUntil(() => HarnessFlows.MapReady() && !MapPlayerTracker.Instance.Locked,
			30f, "back on the map again");
		if (!ctx.Passed) yield break;
		tracker = MapPlayerTracker.Instance;
		yield return ctx.Wait(0.8f);

		// Opening the field menu on the map is expected to raise party_menu and then formation,
		// one after the other.
		yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
		yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "menu key opens the field menu");
		if (!ctx.Passed) yield break;
		yield return HarnessFlows.WaitForTutorial("party_menu", 15f);
		if (!ctx.Passed) yield break;
		yield return HarnessFlows.DismissTutorialTip(ctx, "party_menu");
		yield return HarnessFlows.WaitForTutorial("formation", 15f);
		if (!ctx.Passed) yield break;
		yield return HarnessFlows.DismissTutorialTip(ctx, "formation");
		yield return ctx.Wait(0.4f);
		ctx.Check(HarnessFlows.FieldMenuOpen() && FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Main,
			"the party menu waits on its main screen under the tips");

		yield return HarnessFlows.Activate(ctx, "Config", KeyBindingManager.GameAction.NavigateDown);
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.8f);
		// The check after these presses expects the Config page's cursor to start on Sound, two
		// rows above Tutorial Tips.
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
		ctx.Check(HarnessFlows.HoverName() == "TutorialTips", "Down twice from Sound reaches Tutorial Tips",
			"on " + HarnessFlows.HoverName());
		ctx.Check(RosterValue("TutorialTips") == "ON", "it reads ON", RosterValue("TutorialTips"));
		// Right and Confirm both toggle the setting: ON becomes OFF, then goes back to ON. The
		// check reads both TutorialTips.Enabled and the row's shown value.
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
		ctx.Check(!TutorialTips.Enabled && RosterValue("TutorialTips") == "OFF", "Right switches tips off",
			RosterValue("TutorialTips"));
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		ctx.Check(TutorialTips.Enabled && RosterValue("TutorialTips") == "ON", "Confirm switches them back on",
			RosterValue("TutorialTips"));
		yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
		ctx.Check(HarnessFlows.HoverName() == "ResetTips", "Down reaches Reset Tips", "on " + HarnessFlows.HoverName());
		// Reset Tips is checked through one sample: map must count as unseen again, and the row
		// must read DONE.
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		ctx.Check(!TutorialTips.HasSeen("map") && RosterValue("ResetTips") == "DONE", "Reset Tips forgets every tip",
			RosterValue("ResetTips"));
		yield return ctx.Wait(0.3f);
		yield return ctx.Screenshot("config_tips");

		// Backing out to the map with map marked unseen should raise the map tip again.
		for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
		{
			yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
			yield return ctx.Wait(0.4f);
		}
		yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "map", 10f,
			"after a reset the map tip comes back");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.5f);
		// TURN OFF TIPS is found by GameObject name. One click must both close the tip and disable
		// tips.
		HarnessFlows.Click(GameObject.Find("TurnOffButton"));
		yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3f, "TURN OFF TIPS closes the tip");
		ctx.Check(!TutorialTips.Enabled, "...and switches tips off");
		// ForceShow is tried while tips are disabled, and nothing may appear. Tips are then
		// enabled again so the loop below can show them.
		TutorialTips.ForceShow("party");
		yield return ctx.Wait(0.5f);
		ctx.Check(!TutorialTips.IsShowing, "with tips off nothing shows, even a forced one", TutorialTips.CurrentTipId);
		TutorialTips.SetEnabled(true);

		forced = true;
		// Force-shows the 20 raised ids other than party_menu, formation and map, and closes each
		// with Cancel. Any tip that fails to appear within 5 s ends the scenario.
		foreach (string id in raised.Where(tipId => tipId != "party_menu" && tipId != "formation" && tipId != "map"))
		{
			TutorialTips.ForceShow(id);
			yield return HarnessFlows.WaitForTutorial(id, 5f);
			if (!ctx.Passed) yield break;
			yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
			yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3f, "Cancel closes '" + id + "'");
			yield return ctx.Wait(0.3f);
		}
		forced = false;

		var eventNode = GetMapEvent(Map.NodeType.Mystery);
		if (ctx.Check(eventNode != null, "the map has a ? node"))
		{
			// A Mystery (?) node is reentered, and the event tip is awaited for up to 20 s.
			tracker.ReenterNode(eventNode.Node.point);
			yield return HarnessFlows.WaitForTutorial("event", 20f);
		}
	}
}
