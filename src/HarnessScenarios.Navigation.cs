/*
 * Four coroutine test scenarios run through a HarnessContext. Each starts a new run with the
 * shared Seed and drives the game with flows, key presses and clicks. It waits on conditions with
 * timeouts and records results through ctx.Check, logs and screenshots. After every step that can
 * fail, a scenario ends as soon as ctx.Passed is false, so later steps never act on a broken
 * state. The scenarios cover the first-turn Feet boost from a key item, cursor movement across
 * battle commands, enemies and sub-lists, the field menu's sliding party list, and a log of
 * command menu layout.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using GameAction = KeyBindingManager.GameAction;

/// <summary>Scenarios: what a test does, over flows and actions.</summary>
public static partial class HarnessScenarios
{
    /// <summary>Coiled Spring doubles the slowest member's Feet at the first turn.</summary>
    public static IEnumerator CoiledSpring(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // Same pattern throughout: a failed flow or WaitUntil clears ctx.Passed, and the scenario
        // stops instead of continuing.
        if (!ctx.Passed) yield break;

        // Enemy turns are made instant for the rest of the run; this scenario never restores the
        // setting.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var expedition = ExpeditionState.Instance;
        // The party is replaced before any battle, so the Feet values set below are the ones the
        // fight starts from.
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        // Member 1 gets Feet 3 and every other member gets 9, so exactly one member is lowest. If
        // its battle-start Feet is 3, the checks expect the text "+3 FEET" and a final Feet of 6.
        var slow = expedition.party.PartyMembers[1];
        foreach (var member in expedition.party.PartyMembers)
            member.SetBaseStat("feet", member == slow ? 3 : 9);
        ctx.Check(expedition.AddKeyItem("coiled_spring"), "coiled_spring is granted");
        if (!ctx.Passed) yield break;

        // Reads the private combatNumbersContainer field by reflection, because the floating
        // combat number labels are only reachable through it.
        var containerField = typeof(CombatNumberManager).GetField(
            "combatNumbersContainer", System.Reflection.BindingFlags.Instance
                                      | System.Reflection.BindingFlags.NonPublic);
        // Child groups are keyed by instance ID so each one is read once, even though
        // CollectFeetTexts runs on every WaitUntil poll.
        var seenGroups = new HashSet<int>();
        var feetTexts = new List<string>();
        // Stays true only if every "+" label is first collected while PostHandShown is already
        // true.
        var allBeforeFirstTurn = true;

        bool CollectFeetTexts()
        {
            // Returning false while no container is reported keeps the WaitUntil below polling.
            if (!ReflectionTestUtility.IsOpen(containerField, out var container)) return false;
            for (var i = 0; i < container.childCount; i++)
            {
                var child = container.GetChild(i);
                if (!seenGroups.Add(child.GetInstanceID())) continue;
                foreach (var label in child.GetComponentsInChildren<TMPro.TMP_Text>(true))
                {
                    var text = label.text.Trim();
                    // Only labels containing "+" count as Feet boost texts; any other number shown
                    // in the group is ignored.
                    if (!text.Contains("+")) continue;
                    feetTexts.Add(text);
                    if (!BattleController.Instance.PostHandShown) allBeforeFirstTurn = false;
                }
            }
            return true;
        }

        yield return HarnessFlows.SelectFirstBattleNode(ctx);
        if (!ctx.Passed) yield break;
        // CollectFeetTexts runs first on every poll, so labels are gathered before and at the
        // moment PostHandShown turns true. If the container is missing, && skips the second test.
        yield return ctx.WaitUntil(() => CollectFeetTexts() && BattleController.Instance.PostHandShown,
            60f, "the fight opens");
        if (!ctx.Passed) yield break;
        yield return ctx.Screenshot("feet_text");

        yield return ctx.WaitUntil(() => BattleController.Instance.HasFightStarted, 60f, "fight starts");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        // A last collection after the player turn catches labels that appeared late. Its result is
        // ignored and no Passed check depends on it.
        CollectFeetTexts();
        if (!ctx.Passed) yield break;

        // Player units are copied into a list once so the later checks all read the same snapshot.
        var player = BattleController.Instance.playerUnits.Cast<BattleUnit>().ToList();
        // The unit is matched by its Party reference to the member picked as slow, not by name or
        // position.
        var unit = player.FirstOrDefault(u => u.Party == slow);
        if (!ctx.Check(unit != null, "the slow member is in the fight")) yield break;
        var start = unit.GetBattleStartStat("feet");
        ctx.Log("feet texts: " + string.Join(", ", feetTexts));
        ctx.Log(string.Join(", ", player.Select(u =>
            $"{u.UnitName} {u.GetBattleStartStat("feet")} -> {u.GetFinalStat("feet")}")));
        // Ties are allowed: the check only requires that no other player unit starts with less
        // Feet.
        ctx.Check(player.All(u => start <= u.GetBattleStartStat("feet")),
            $"{unit.UnitName} has the lowest Feet ({start})");
        // Exactly one boost text must have been seen, so a second "+" label anywhere in the groups
        // fails this check.
        ctx.Check(feetTexts.Count == 1, "one FEET text shows",
            string.Join(", ", feetTexts));
        // The battle-start value is rounded before formatting, so a start of 3.0 must read exactly
        // "+3 FEET".
        ctx.Check(feetTexts.FirstOrDefault() == $"+{Mathf.RoundToInt(start)} FEET",
            $"it reads +{start} FEET", feetTexts.FirstOrDefault());
        ctx.Check(allBeforeFirstTurn, "it shows before the fight is in progress");
        // Mathf.Approximately compares floats; for example, a start of 3 must end at 6.
        ctx.Check(Mathf.Approximately(unit.GetFinalStat("feet"), start * 2f),
            $"{unit.UnitName}'s Feet doubles", $"{start} -> {unit.GetFinalStat("feet")}");
        // Every other unit's final Feet must equal its battle-start Feet.
        ctx.Check(player.Where(u => u.Party != slow).All(u =>
            Mathf.Approximately(u.GetFinalStat("feet"), u.GetBattleStartStat("feet"))),
            "nobody else's Feet moves");
        yield return ctx.Screenshot("first_turn");
    }

    /// <summary>Directions from the battle commands reach shown activities, units and list entries.</summary>
    public static IEnumerator Navigation(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var nav = BattleCursorNavigator.Instance;
        // Returns null when nothing is hovered or the hover is not a MonoBehaviour. Both cases
        // count as a problem below.
        MonoBehaviour Hovered() => nav.CurrentHover as MonoBehaviour;
        var commandMenu = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();
        var routes = new[] { GameAction.NavigateUp, GameAction.NavigateDown,
            GameAction.NavigateLeft, GameAction.NavigateRight };

        // Pressing a direction from every command reaches a shown activity,
        // and never a command that is hidden.
        var problems = new List<string>();
        // Five commands times four directions gives twenty presses. The command is refocused
        // before each press, so every direction starts from the same button.
        foreach (var command in new[] { "attack", "ability", "item", "defend", "row" })
        {
            var walked = new List<string>();
            foreach (var route in routes)
            {
                commandMenu.FocusCommandButton(command);
                // Fixed waits give focus and cursor movement time to settle before the hover is
                // read.
                yield return ctx.Wait(0.15f);
                yield return ctx.Press(route);
                yield return ctx.Wait(0.1f);
                var activity = Hovered();
                walked.Add(route.ToString().Replace("Navigate", "") + "->"
                           + Describe(activity));
                // A direction fails if it reaches nothing or reaches an object that is inactive in
                // the hierarchy.
                if (activity == null || !activity.gameObject.activeInHierarchy)
                    problems.Add($"{command} {route}");
                // Left from any command but ROW reaches a unit.
                if (route == GameAction.NavigateLeft && command != "row")
                    ctx.Check(activity is IBattleUnitView,
                        $"Left from {command} reaches a unit", Describe(activity));
            }
            ctx.Log($"{command}: {string.Join(", ", walked)}");
        }
        ctx.Check(problems.Count == 0, "no direction lands on a hidden command",
            string.Join("; ", problems));

        // Left takes the cursor past the commands onto an enemy without
        // picking an action, and Right takes it back.
        commandMenu.FocusCommandButton("attack");
        yield return ctx.Wait(0.15f);
        // Declared after its first use, which C# local functions allow. It gives a unit's name for
        // unit views and the GameObject name otherwise.
        string Describe(MonoBehaviour activity)
        {
            return activity == null ? "nothing"
                : activity is IBattleUnitView view ? view.Unit.UnitName : activity.name;
        }
        BattleUnit onEnemy = null;
        var path = new List<string> { Describe(Hovered()) };
        // Presses Left at most six times and stops at the first enemy. Allies and commands passed
        // on the way are only logged.
        for (var step = 0; step < 6 && onEnemy == null; step++)
        {
            yield return ctx.Press(GameAction.NavigateLeft);
            yield return ctx.Wait(0.15f);
            path.Add(Describe(Hovered()));

            // Reads the hover as a unit view directly. Commands and other activities give null
            // here.
            var onto = (nav.CurrentHover as IBattleUnitView)?.Unit;
            if (onto != null && onto.IsEnemy) onEnemy = onto;
        }
        ctx.Log("Left from ATTACK: " + string.Join(" > ", path));
        if (!ctx.Check(onEnemy != null, "pressing Left from ATTACK reaches an enemy",
                path.Last()))
            yield break;
        ctx.Check(BattleUnitHover.Current == onEnemy, "the enemy shows as hovered",
            BattleUnitHover.Current?.UnitName ?? "none");
        // IsTargetSelecting staying false shows that hovering the enemy did not start choosing a
        // target.
        ctx.Check(!BattleController.Instance.IsTargetSelecting,
            "no action was picked to get there");
        yield return ctx.Screenshot("enemy_hovered");

        // The path restarts from the enemy so the log shows only the walk back.
        path = new List<string> { Describe(Hovered()) };
        var backOnAttack = false;
        for (var step = 0; step < 6 && !backOnAttack; step++)
        {
            yield return ctx.Press(GameAction.NavigateRight);
            yield return ctx.Wait(0.15f);
            path.Add(Describe(Hovered()));
            // The walk back stops at any CommandButton, not necessarily ATTACK.
            backOnAttack = Hovered() is CommandButton;
        }
        ctx.Log("Right back: " + string.Join(" > ", path));
        ctx.Check(backOnAttack, "pressing Right returns to the commands", path.Last());

        // An action's sub-list opens; Down and Up walk all of its entries, and
        // Left and Right keep the cursor on them until Cancel closes the list.
        foreach (var item in new[] { "potion", "ether", "grenade", "molotov" })
            ExpeditionState.Instance.Inventory.Add(item, 1);

        foreach (var command in new[] { "ability", "item" })
        {
            commandMenu.FocusCommandButton(command);
            yield return ctx.Wait(0.15f);
            yield return ctx.Press(GameAction.Confirm);
            yield return ctx.WaitUntil(() => BattleView.Instance.IsCommandListMenuShowing,
                5f, "the " + command + " list opens");
            if (!ctx.Passed) yield break;
            // A half-second wait lets the list fill before its entries are counted.
            yield return ctx.Wait(0.5f);

            // Count is the number of active hover targets once the list shows. With 4 entries, the
            // walk below is 4 Downs, 4 Ups, then Left and Right, which is 10 presses.
            var count = nav.HoverTargets.Count(t => t != null && t.gameObject.activeInHierarchy);
            var entries = new List<string> { Describe(Hovered()) };
            // The starting hover is included, so visited.Count equals count only if the walk lands
            // on exactly count distinct objects.
            var visited = new HashSet<MonoBehaviour> { Hovered() };
            // Starts true only if a non-unit entry is hovered. The &= below turns it false for
            // good after the first press that leaves the entries.
            var onEntries = Hovered() != null && !(Hovered() is IBattleUnitView);
            var routesTaken = Enumerable.Repeat(GameAction.NavigateDown, count)
                .Concat(Enumerable.Repeat(GameAction.NavigateUp, count))
                .Concat(new[] { GameAction.NavigateLeft, GameAction.NavigateRight });
            foreach (var route in routesTaken)
            {
                yield return ctx.Press(route);
                yield return ctx.Wait(0.1f);
                // Logs the direction's first letter and the hover, for example "D:potion".
                entries.Add(route.ToString().Replace("Navigate", "")[0] + ":" + Describe(Hovered()));
                visited.Add(Hovered());
                onEntries &= Hovered() != null && Hovered().gameObject.activeInHierarchy
                             && !(Hovered() is IBattleUnitView);
            }
            ctx.Log($"{command} list ({count} entries): " + string.Join(" > ", entries));
            ctx.Check(onEntries, $"the cursor stays on the {command} list's entries", entries.Last());
            ctx.Check(count > 0 && visited.Count == count, $"Down and Up walk the whole {command} list",
                $"{visited.Count} of {count} visited");

            // Cancel closes the list so the next command starts from the plain command menu.
            yield return ctx.Press(GameAction.Cancel);
            yield return ctx.WaitUntil(() => !BattleView.Instance.IsCommandListMenuShowing,
                5f, "Cancel closes the " + command + " list");
            yield return ctx.Wait(0.2f);
        }
    }

    /// <summary>The moving state of the party: opening Equipment and Items slides the member
    /// cards, Equipment into a single picked card, then both screens take the list back.</summary>
    public static IEnumerator PartyListSlides(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // The party is replaced before the menu opens, so the list is built from these members;
        // the check below expects four.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);

        yield return ctx.Press(GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);

        var menu = FieldMenu.Instance;
        var entries = menu.partyList.GetEntries();
        if (!ctx.Check(entries.Count == 4, "the menu lists four members", entries.Count.ToString()))
            yield break;

        // Finds a dimmable button by its exact child label text. It returns null if none matches,
        // which the check below catches.
        Button Dim(string label) =>
            menu.PartiesList.indefinitelyDimmableButtons.FirstOrDefault(b =>
                b.GetComponentInChildren<TMPro.TMP_Text>().text == label);
        if (!ctx.Check(Dim("Equip") != null && Dim("Items") != null,
                "EQUIP and ITEMS buttons found"))
            yield break;

        // Shows each entry as the first letter of its member's PublicName, or "-" for an empty
        // entry.
        string Describe()
        {
            return "[" + string.Join(",", entries.Select(e =>
                e.Member == null ? "-" : e.Member.Character.PublicName[0].ToString())) + "]";
        }

        bool InOrder()
        {
            // Entry i must hold party member i's Character, so a card still lifted or moved out of
            // place fails.
            for (var i = 0; i < entries.Count; i++)
                if (entries[i].Member != menu.Expedition.party.PartyMembers[i].Character) return false;
            return true;
        }

        // Sampled early and late in each slide.
        var samples = new[] { (index: 0, after: 0.8f, label: "after the slide"),
            (index: 1, after: 0.1f, label: "mid-slide") };
        foreach (var sample in samples)
        {
            // Copies the tuple fields into locals used by PickMember and the message strings.
            var pick = sample.index;
            var after = sample.after;
            var pickLabel = sample.label;
            void PickMember()
            {
                HarnessFlows.Click(entries[pick].gameObject);
            }

            HarnessFlows.Click(Dim("Equip").gameObject);
            // Three frames let the Equip press take effect before a member card is clicked.
            yield return ctx.Frames(3);
            PickMember();
            yield return ctx.WaitUntil(() => menu.EquipmentScreen.IsOpen,
                3f, $"{pickLabel}: EQUIP then member {pick + 1} opens Equipment");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(after);

            // Only the late sample checks the lifted single card, because mid-slide the other
            // cards may still be visible.
            if (pick == 0)
            {
                ctx.Check(menu.EquipmentScreen.IsFocusLifted(entries[pick])
                          && entries.Count(e => e.gameObject.activeSelf) == 1,
                    "Equipment shows the picked card alone, lifted over the panels",
                    Describe());
                yield return ctx.Screenshot("equipment");
            }

            HarnessFlows.Click(Dim("Items").gameObject);
            yield return ctx.WaitUntil(() => menu.ItemsScreen.IsOpen,
                3f, $"{pickLabel}: ITEMS opens Items");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.8f);
            // Items must drop the member picked for Equipment.
            ctx.Check(menu.selectedEntry == null,
                $"{pickLabel}: Items has no unit picked");
            ctx.Check(InOrder(),
                $"{pickLabel}: the party list is back in order under Items, no card lifted",
                Describe());
            yield return ctx.Screenshot("items_" + (pick == 0 ? "after_slide" : "mid_slide"));

            // Cancel must close Items and leave the full list in order on the main screen.
            yield return ctx.Press(GameAction.Cancel);
            yield return ctx.WaitUntil(() => !menu.ItemsScreen.IsOpen,
                3f, $"{pickLabel}: Cancel returns to the main screen");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.3f);
            ctx.Check(InOrder(),
                $"{pickLabel}: the main screen shows the whole list", Describe());
        }
        yield return ctx.Screenshot("main_again");
    }

    /// <summary>Enters a battle and logs where the command menu and its anchors sit.</summary>
    public static IEnumerator BattleLifecycle(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        // Purely diagnostic: this scenario logs and takes a screenshot but checks nothing after
        // setup.
        ctx.Log(HarnessDiagnostics.Describe());
        var lower = BattleView.Instance.CommandMenuRoot;
        ctx.Log(HarnessDiagnostics.DescribeBranch(lower, 2));
        // If the menu root is not a RectTransform, the ?. accesses below print empty values
        // instead of throwing.
        var lowerRect = lower as RectTransform;
        // The actor view and command menu anchor both belong to the unit whose turn it is, and
        // each prints "none" when missing.
        var actor = BattleStage.ViewFor(BattleController.Instance.currentUnit);
        var anchor = BattleStage.HudAnchor(BattleController.Instance.currentUnit, BattleAnchor.CommandMenu);
        ctx.Log($"command menu activeSelf {lower.gameObject.activeSelf} parent {lower.parent?.name} "
                + $"anchored {lowerRect?.anchoredPosition} anchors {lowerRect?.anchorMin}-{lowerRect?.anchorMax} "
                + $"pivot {lowerRect?.pivot} size {lowerRect?.sizeDelta}; "
                + $"WorldUI rect {(lower.parent as RectTransform)?.rect}; "
                + $"actor {(actor != null ? actor.Root.position.ToString() : "none")} "
                + $"anchor {(anchor != null ? anchor.position.ToString() : "none")}");
        // Logs five levels under the object named "Lower UI". If Find returns null, null is passed
        // on.
        ctx.Log(HarnessDiagnostics.DescribeBranch(GameObject.Find("Lower UI")?.transform, 5));

        yield return ctx.Screenshot("diag_battle");
    }
}
