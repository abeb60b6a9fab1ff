using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static TestKeys;

/// <summary>
/// Keys, the field cursor and options through the game's own classes: an action pressed through
/// the injected keys moves and clicks the cursor, a rebind on the controls page and an option set
/// by name are what the game reads, also after a restart (the controls page's refusals and
/// warnings are driven from the start by the controls_rebind scenario). Bindings and options live
/// in a temporary profile folder.
/// </summary>
public class InputTests
{
    private static GameObject StartInput()
    {
        Engine.Reset();
        ProfileService.Folder = Path.Combine(Path.GetTempPath(), "rj-input-" + Path.GetRandomFileName());
        var persistent = new GameObject("PersistentData");
        persistent.AddComponent<KeyBindingManager>();
        persistent.AddComponent<FieldCursorNavigator>();
        CodeUIBuilder.EnsureEventSystem();
        return persistent;
    }


    private static void Click(GameObject target)
    {
        ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
            ExecuteEvents.pointerClickHandler);
    }

    [Fact]
    public void AnInjectedPressMovesTheCursorAndConfirmClicks()
    {
        StartInput();
        Canvas canvas = CodeUIBuilder.CreateCanvas(null, "Canvas", 0);
        int clicked = 0;
        CodeUIButton top = CodeUIBuilder.CreateButton(canvas.transform, "Top", "TOP", new Vector2(200f, 60f), 24f,
            Color.black, Color.white, Color.white, () => clicked = 1);
        CodeUIButton bottom = CodeUIBuilder.CreateButton(canvas.transform, "Bottom", "BOTTOM", new Vector2(200f, 60f), 24f,
            Color.black, Color.white, Color.white, () => clicked = 2);
        CodeUIBuilder.Place((RectTransform)top.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 50f), new Vector2(200f, 60f));
        CodeUIBuilder.Place((RectTransform)bottom.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -50f), new Vector2(200f, 60f));

        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        // Listed bottom first, so the move follows the screen, not the list.
        nav.SetHoverTargets(new MonoBehaviour[] { bottom, top });
        nav.ForceHover(top, true);
        Engine.Step();

        Press(KeyBindingManager.GameAction.NavigateDown);
        Assert.Same(bottom, nav.CurrentHover);
        Assert.Equal(0, clicked);

        Press(KeyBindingManager.GameAction.Confirm);
        Assert.Equal(2, clicked);
    }

    /// <summary>Picks a slot on the controls page and gives it the key, as a player does.</summary>
    private static void Rebind(ControlsPage page, string slot, KeyCode key)
    {
        Click(GameObject.Find(slot));
        Engine.Step();
        page.InjectKey(key);
        Engine.RunFrames(2);
    }

    [Fact]
    public void ARebindLastsIntoTheNextSession()
    {
        StartInput();
        ControlsPage page = ControlsPage.Create(CodeUIBuilder.CreateCanvas(null, "Canvas", 0).transform);
        page.Open();
        Engine.Step();
        KeyBindingManager keys = KeyBindingManager.Instance;

        // The combat log's key becomes K, and Up's alternate is cleared.
        Rebind(page, "OpenCombatLog_Key", KeyCode.K);
        Rebind(page, "NavigateUp_AltKey", KeyCode.Backspace);
        Assert.Equal(KeyCode.K, keys.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 0));
        Assert.Equal(KeyCode.None, keys.GetKey(KeyBindingManager.GameAction.NavigateUp, 1));
        Assert.True(keys.HasRebinds);

        // A new session reads the bindings back.
        string folder = ProfileService.Folder;
        Engine.Reset();
        ProfileService.Folder = folder;
        keys = new GameObject("PersistentData").AddComponent<KeyBindingManager>();
        Assert.Equal(KeyCode.K, keys.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 0));
        Assert.Equal(KeyCode.UpArrow, keys.GetKey(KeyBindingManager.GameAction.NavigateUp, 0));
        Assert.Equal(KeyCode.None, keys.GetKey(KeyBindingManager.GameAction.NavigateUp, 1));
    }

    [Fact]
    public void AnOptionSetByNameIsWhatTheGameReads()
    {
        GameObject persistent = StartInput();
        persistent.AddComponent<MasterSettings>();
        OptionsManager options = persistent.AddComponent<OptionsManager>();

        Assert.True(options.SetOption("instant_enemy_turns", "true"));
        Assert.True(MasterSettings.Instance.gameplayOptions.instantEnemyTurns);
        Assert.True(options.GetField("instantEnemyTurns").Boolean);
        Assert.False(options.SetOption("no_such_option", "true"));

        // The next session starts with the option already set.
        string folder = ProfileService.Folder;
        Engine.Reset();
        ProfileService.Folder = folder;
        persistent = new GameObject("PersistentData");
        persistent.AddComponent<MasterSettings>();
        persistent.AddComponent<OptionsManager>();
        Assert.True(MasterSettings.Instance.gameplayOptions.instantEnemyTurns);
    }
}
