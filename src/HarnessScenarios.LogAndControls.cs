using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Feature tests, one per bug class, none of which reach into game state. They open the
/// game's own screens and press its own keys, the way a player does.
/// </summary>
public static partial class HarnessScenarios
{
    // ------------------------------------------------------------------
    //  Bug classes 3, 4 and 15: the combat log. It exists, it's filled in,
    //  it can be opened from the fight and from the pause menu, it says
    //  how to open it, and the key that opened it is the key that closes it.
    // ------------------------------------------------------------------
    static IEnumerator CombatLog(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // Every step after a failed one is skipped. Without this, later presses would land on
        // whatever screen the game is left on.
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        // Two turns of the party's, so there's something in the log to read:
        // attack whoever is there, as long as the fight hasn't ended.
        var controller = BattleController.Instance;
        for (var turn = 0; turn < 2 && !HarnessFlows.BattleOver(); turn++)
        {
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            // The unit whose turn it is, kept so the wait below can tell the turn has passed to
            // someone else.
            var attacker = controller.currentUnit;
            yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => controller.IsTargetSelecting, 5f, "Attack asks for a target");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            // One that doesn't land still counts as a turn: the attacker's turn is over.
            yield return ctx.WaitUntil(() => controller.currentUnit != attacker || HarnessFlows.BattleOver(), 45f, "the attack resolves");
            if (!ctx.Passed) yield break;
        }
        // The log checks and the screens below need a fight that is still running. If the two
        // attacks ended it, the rest is skipped.
        if (!ctx.Check(!HarnessFlows.BattleOver(), "the fight is still on after two attacks")) yield break;

        // The battle's log.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var log = BattleLog.Entries;
        // Each entry is dumped as time (right-aligned in 6), kind (left-aligned in 9), then two
        // spaces per depth. Depth 2 gives four spaces.
        ctx.Log("combat log:\n" + string.Join("\n", log.Select(e =>
            $"{BattleLog.Seconds(e.Time),6} {e.Kind,-9} {new string(' ', 2 * e.Depth)}{Strip(e.Text)}")));
        ctx.Check(log.Count > 0 && log[0].Kind == BattleLog.Kind.Battle,
            "the log opens with the battle's start", log.Count > 0 ? Strip(log[0].Text) : "empty");
        ctx.Check(log.Any(e => e.Kind == BattleLog.Kind.Turn), "turns are logged");
        ctx.Check(log.Any(e => e.Kind == BattleLog.Kind.Action && Strip(e.Text).Contains("Attack")),
            "the party's attacks are logged");
        ctx.Check(log.Any(e => e.Kind == BattleLog.Kind.Damage || e.Kind == BattleLog.Kind.Miss),
            "hits (or misses) are logged");
        // An enemy's action is recognised by its text starting with that enemy's UnitName.
        ctx.Check(log.Any(e => e.Kind == BattleLog.Kind.Action
            && controller.enemyUnits.Any(u => Strip(e.Text).StartsWith(u.UnitName))),
            "the enemies' actions are logged");

        // Everything it recorded is in time order: the log is a timeline.
        var outOfOrder = Enumerable.Range(1, Mathf.Max(0, log.Count - 1))
            .Count(i => log[i].Time < log[i - 1].Time - 0.001f);
        // The 0.001 s slack keeps entries stamped at the same moment from counting as a step back.
        // With zero or one entry the range is empty, so the count is 0.
        ctx.Check(outOfOrder == 0, "entries run in time order", $"{outOfOrder} step(s) back in time");

        // Two of a kind are told apart by letter. Check that the description does it.
        var names = controller.enemyUnits.GroupBy(u => u.UnitName)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        // The fallback text makes the letter check fail with a readable detail when no Enemies
        // line was logged.
        var enemiesLine = log.Select(e => Strip(e.Text)).FirstOrDefault(t => t.StartsWith("Enemies:")) ?? "no Enemies line";
        // Runs only when at least two enemies share a name, and only the first such name is
        // checked. With all names distinct there is nothing to tell apart.
        if (names.Count > 0)
        {
            ctx.Check(enemiesLine.Contains(names[0] + " A") && enemiesLine.Contains(names[0] + " B"),
                "enemies that share a name are told apart with letters", enemiesLine);
        }

        // --- Its own screen: open it from the LOG plate, scroll, close it.
        // Enough filler that the log overflows its window, so there is
        // something to scroll.
        for (var i = 0; i < 80; i++)
            BattleLog.Add(BattleLog.Kind.Info, $"harness filler {i + 1}");
        var logButton = Object.FindAnyObjectByType<BattleLogButton>();
        var menuButton = Object.FindAnyObjectByType<BattleMenuButton>();
        if (!ctx.Check(logButton != null && menuButton != null, "the LOG and pause plates are up")) yield break;

        // The LOG plate has to sit with the pause button, and with the
        // backdrop it's standing on when the HUD is carrying one.
        var logRect = (RectTransform)logButton.transform;
        var menuRect = (RectTransform)menuButton.transform;
        // Stacking alone isn't enough: the plate must share the pause button's parent.
        ctx.Check(logRect.parent == menuRect.parent && HarnessFlows.StacksUnder(logRect, menuRect),
            "the LOG plate is under the pause button",
            HarnessFlows.DescribeRects(logRect, menuRect));
        var backdrop = HarnessFlows.HudInsetBackdrop();
        // The narrower-backdrop check only runs when the HUD has a backdrop.
        if (ctx.Check(backdrop != null, "the battle HUD inset has a backdrop"))
        {
            // Only the x scale is shrunk, to 60%. Two frames pass before the check so the layout
            // can follow the change. The old scale is put back, with two more frames, so the
            // screenshot and the click below see the normal layout.
            var original = backdrop.transform.localScale;
            backdrop.transform.localScale = new Vector3(original.x * 0.6f, original.y, original.z);
            yield return null;
            yield return null;
            ctx.Check(HarnessFlows.StacksUnder(logRect, menuRect), "a narrower backdrop brings it in with the pause button",
                HarnessFlows.DescribeRects(logRect, menuRect));
            backdrop.transform.localScale = original;
            yield return null;
            yield return null;
        }
        yield return ctx.Screenshot("battle_with_log_button");

        // A pointer click is sent straight to the plate, so this path opens the log without the
        // log key.
        ExecuteEvents.Execute<IPointerClickHandler>(logButton.gameObject,
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
            ExecuteEvents.pointerClickHandler);
        // The pause menu may not exist until it is first opened, hence the null guard.
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance != null
                                      && BattlePauseMenu.Instance.IsShowing
                                      && BattlePauseMenu.Instance.PageName == "Log",
            3f, "the LOG plate opens the combat log");
        if (!ctx.Passed) yield break;
        var page = BattlePauseMenu.Instance.LogPage;
        ctx.Check(Mathf.Approximately(Time.timeScale, 0f) && controller.IsPaused,
            "the fight is frozen under the log", $"timeScale {Time.timeScale}");
        ctx.Check(page.DrawnEntries == log.Count, "every entry is drawn", $"{page.DrawnEntries} of {log.Count}");
        // Position 0 is the newest end, and scrolling back raises it. The up-arrow check below
        // relies on that direction.
        ctx.Check(page.ScrollPosition < 0.01f, "it opens on the newest entries", $"scroll {page.ScrollPosition:F2}");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("combat_log");

        // Keyboard mode, so an idle pointer doesn't switch the screen to mouse.
        CursorModeService.RequestKeyboardMode(true);
        var scrollBefore = page.ScrollPosition;
        // A 0.6 s hold has to move the scroll by more than 0.01.
        yield return ctx.Hold(KeyBindingManager.GameAction.NavigateUp, 0.6f);
        ctx.Log($"scroll {scrollBefore:F2} -> {page.ScrollPosition:F2}");
        ctx.Check(page.ScrollPosition > scrollBefore + 0.01f, "the up arrow scrolls back",
            $"{scrollBefore:F2} -> {page.ScrollPosition:F2}");
        yield return ctx.Screenshot("combat_log_scrolled");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        // Opened from the plate, Cancel has to leave both the log and the menu, not stop at the
        // menu's main page.
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "Cancel goes straight back to the fight");
        if (!ctx.Passed) yield break;
        ctx.Check(Time.timeScale > 0f && !controller.IsPaused, "the fight runs again",
            $"timeScale {Time.timeScale}");

        // --- From the pause menu itself.
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.Activate(ctx, "CombatLogButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Log",
            3f, "COMBAT LOG opens the log");
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Main",
            3f, "Cancel returns from the log to the menu");
        if (!ctx.Passed) yield break;
        // Coming back from the log, the cursor must be on the button that opened it.
        ctx.Check(BattlePauseMenu.Instance.IsShowing && HarnessFlows.HoverName() == "CombatLogButton",
            "the cursor is back on COMBAT LOG", HarnessFlows.HoverName());
        yield return ctx.Screenshot("pause_menu_with_log");

        // --- And the key, which opens it and closes it, in and out of the menu.
        yield return ctx.Press(KeyBindingManager.GameAction.OpenCombatLog);
        // Inside the menu the log key toggles between Log and Main without closing the menu. Only
        // Cancel closes it.
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Log",
            3f, "the log key opens the log from the menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.OpenCombatLog);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Main",
            3f, "the log key goes back to the menu");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "Cancel closes the menu");
        if (!ctx.Passed) yield break;

        // --- Bug class 15, second pin: the plate shows the prompt of the key that opens the log.
        var prompt = logButton.transform.Find("Prompt")?.GetComponent<Image>()?.sprite;
        // The prompt is expected to be the default log key, J, the same default Reset to Defaults
        // restores below. A rebound key would show a different sprite.
        ctx.Check(prompt != null && prompt.name == "keyboard/j",
            "the LOG plate shows the log key's prompt", prompt != null ? prompt.name : "no sprite");

        // --- From the fight: the key opens it over the frozen fight and closes it again.
        yield return ctx.Press(KeyBindingManager.GameAction.OpenCombatLog);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.IsShowing && BattlePauseMenu.Instance.PageName == "Log",
            3f, "the log key opens the log from the fight");
        if (!ctx.Passed) yield break;
        ctx.Check(Mathf.Approximately(Time.timeScale, 0f), "the fight is frozen under it", $"timeScale {Time.timeScale}");
        yield return ctx.Press(KeyBindingManager.GameAction.OpenCombatLog);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "the log key closes it again");
        ctx.Check(Time.timeScale > 0f && !controller.IsPaused, "and the fight runs again",
            $"timeScale {Time.timeScale}");
    }

    // ------------------------------------------------------------------
    //  Bug class 17 (controls page): a rebind by key, by gamepad, a refused
    //  clear, a conflict that is only a warning, and a reset to defaults.
    // ------------------------------------------------------------------
    static IEnumerator ControlsRebind(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        var bindings = KeyBindingManager.Instance;

        // Through the field menu to the config screen, as a player gets there.
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => FieldMenu.Instance && FieldMenu.Instance.gameObject.activeInHierarchy,
            5f, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return HarnessFlows.Activate(ctx, "Config", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);

        yield return HarnessFlows.Activate(ctx, "Controls", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        var panel = Object.FindAnyObjectByType<ConfigPanel>();
        // The page is looked up once, straight after Controls is activated. If the panel isn't
        // there yet, page stays null and the wait below fails after 3 s instead of finding it
        // later.
        var page = panel != null ? panel.Controls : null;
        yield return ctx.WaitUntil(() => page != null && page.IsOpen, 3f, "the Controls row opens the Controls page");
        if (!ctx.Passed) yield break;
        ctx.Check(HarnessFlows.HoverName() == "Confirm_Key", "the cursor starts on Confirm's key", HarnessFlows.HoverName());
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("controls");

        // --- Rebind by this keyboard's key: the next press becomes the action.
        yield return NavigateTo(ctx, "OpenCombatLog_Key", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        ctx.Check(page.CapturingName == "OpenCombatLog_Key", "Confirm waits for the new key",
            page.CapturingName ?? "not waiting");
        yield return ctx.Screenshot("controls_waiting");

        // While it waits nothing else reacts: the arrows, the cancel, are all
        // the new key until it's bound or Escape says no.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        // The NavigateDown and Cancel presses above must be taken as candidate keys. The page
        // stays open, still waiting, with the cursor where it was.
        ctx.Check(page.IsOpen && page.CapturingName == "OpenCombatLog_Key"
                  && HarnessFlows.HoverName() == "OpenCombatLog_Key",
            "nothing else reacts while it waits",
            $"waiting on {page.CapturingName ?? "nothing"}, cursor on {HarnessFlows.HoverName()}");

        // The key is injected into the page rather than pressed, and three frames let it take
        // effect.
        page.InjectKey(KeyCode.K);
        yield return ctx.Frames(3);
        // Slot 0 is the key, slot 1 the alternate and slot 2 the controller button, matching the
        // _Key, _AltKey and _Controller cells.
        ctx.Check(page.CapturingName == null && bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 0) == KeyCode.K,
            "K becomes the combat log key", ControlsPage.KeyName(bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 0)));
        // The slot stays lit after the press: the cursor never left it.
        var keySlot = UnityEngine.GameObject.Find("OpenCombatLog_Key")?.GetComponent<UnityEngine.UI.Image>();
        ctx.Check(keySlot != null && keySlot.color.a > 0.5f,
            "the slot stays lit under the cursor", keySlot != null ? keySlot.color.ToString() : "missing");

        // --- A key that Battle Speed already uses binds, with a warning.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        // A cursor that moves again shows capture ended after K was bound.
        ctx.Check(HarnessFlows.HoverName() == "ToggleBattleSpeed_Key", "the cursor moves again once it's bound",
            HarnessFlows.HoverName());
        yield return NavigateTo(ctx, "OpenCombatLog_Key", KeyBindingManager.GameAction.NavigateUp);
        yield return NavigateTo(ctx, "OpenCombatLog_AltKey", KeyBindingManager.GameAction.NavigateRight);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        page.InjectKey(KeyCode.F);
        yield return ctx.Frames(3);
        // F binds even though Battle Speed uses it: the conflict only changes the hint text, which
        // has to name the other action.
        ctx.Check(bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 1) == KeyCode.F
                  && page.HintText.Contains("Battle Speed"), "a key Battle Speed uses binds, with a warning",
            page.HintText);
        yield return ctx.Screenshot("controls_conflict");

        // --- From a controller.
        yield return NavigateTo(ctx, "OpenCombatLog_Controller", KeyBindingManager.GameAction.NavigateRight);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        page.InjectKey(KeyCode.JoystickButton9); // R3
        yield return ctx.Frames(3);
        ctx.Check(bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 2) == KeyCode.JoystickButton9,
            "R3 becomes the combat log button",
            ControlsPage.KeyName(bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 2)));

        // Escape keeps what was there.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // Escape ends the capture without binding. Slot 2 keeps the button bound just before.
        page.InjectKey(KeyCode.Escape);
        yield return ctx.Frames(3);
        ctx.Check(page.CapturingName == null
                  && bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 2) == KeyCode.JoystickButton9,
            "Escape keeps what was there");

        // --- Clearing an alternate. Navigate Up starts with exactly two, so
        // one clear is allowed and the next is refused, with the hint saying
        // why nothing went away.
        yield return NavigateTo(ctx, "OpenCombatLog_AltKey", KeyBindingManager.GameAction.NavigateLeft);
        yield return NavigateTo(ctx, "NavigateUp_AltKey", KeyBindingManager.GameAction.NavigateUp);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        page.InjectKey(KeyCode.Backspace);
        yield return ctx.Frames(3);
        ctx.Check(bindings.GetKey(KeyBindingManager.GameAction.NavigateUp, 1) == KeyCode.None,
            "Backspace clears Up's alternate key");

        // The main key sits left of the alternate. With the alternate gone it is Up's only key.
        yield return NavigateTo(ctx, "NavigateUp_Key", KeyBindingManager.GameAction.NavigateLeft);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        page.InjectKey(KeyCode.Backspace);
        yield return ctx.Frames(3);
        // The refused clear leaves UpArrow in place, and the hint must explain why ("needs").
        ctx.Check(bindings.GetKey(KeyBindingManager.GameAction.NavigateUp, 0) == KeyCode.UpArrow
                  && page.HintText.Contains("needs"), "Up's last key can't be cleared", page.HintText);
        yield return ctx.Screenshot("controls_rebound");

        // --- Back to the config screen, which now says so, and reset puts it back.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !page.IsOpen, 3f, "Cancel goes back to the Config rows");
        if (!ctx.Passed) yield break;
        ctx.Check(HarnessFlows.HoverName() == "Controls", "on the Controls row", HarnessFlows.HoverName());
        var row = UnityEngine.GameObject.Find("Controls")?.transform.Find("Value")?.GetComponent<TMP_Text>()?.text;
        // The row reads CUSTOM while any binding differs from the defaults.
        ctx.Check(row == "CUSTOM", "the Controls row says CUSTOM", row ?? "missing");

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => page.IsOpen, 3f, "the Controls page opens again");
        if (!ctx.Passed) yield break;
        // ResetControls lies further down than the default 12 presses reach.
        yield return NavigateTo(ctx, "ResetControls", KeyBindingManager.GameAction.NavigateDown, 20);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // These are the defaults for the three slots that were changed above: log key J, log
        // controller button JoystickButton3, and Up's alternate W.
        ctx.Check(!bindings.HasRebinds
                  && bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 0) == KeyCode.J
                  && bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 2) == KeyCode.JoystickButton3
                  && bindings.GetKey(KeyBindingManager.GameAction.NavigateUp, 1) == KeyCode.W,
            "Reset to Defaults puts every control back");
        yield return ctx.Screenshot("controls_reset");

        // The first Cancel leaves the Controls page and the second leaves the Config rows.
        // Hovering neither Controls nor SoundVolume is taken to mean the rows are gone.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !page.IsOpen, 3f, "Cancel leaves the Controls page");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);
        ctx.Check(HarnessFlows.HoverName() != "Controls" && HarnessFlows.HoverName() != "SoundVolume",
            "and then the Config screen", HarnessFlows.HoverName());
    }

    // ------------------------------------------------------------------
    static IEnumerator NavigateTo(HarnessContext ctx, string name, KeyBindingManager.GameAction direction, int maxPresses = 12)
    {
        // Stops as soon as the cursor is on the target, so no presses are sent when it is already
        // there. It gives up after maxPresses.
        for (var i = 0; i < maxPresses && HarnessFlows.HoverName() != name; i++)
            yield return ctx.Press(direction);
        // A miss is recorded here, but the coroutine doesn't stop the scenario. Callers test
        // ctx.Passed themselves.
        ctx.Check(HarnessFlows.HoverName() == name, $"cursor reaches {name}", $"on {HarnessFlows.HoverName()}");
    }
}
