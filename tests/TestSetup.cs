// The engine stand-in and the game's singletons are static: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A clean start as the program makes one: no objects, a new profile folder, tips off, the
/// game's own battle presenter and every scene registered.</summary>
public static class TestStart
{
    public static void Fresh(string tag)
    {
        UnityEngine.Engine.Reset();
        ProfileService.Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rj-" + tag + "-" + System.IO.Path.GetRandomFileName());
        TutorialTips.ForceEnabled = false;
        // Other tests leave the headless presenter in place; the start runs with the game's own.
        BattleController.PresenterOverride = null;
        GameScenes.RegisterAll();
    }
}

/// <summary>Keys as a player or the harness presses them: down for a frame, then up while the game runs on.</summary>
public static class TestKeys
{
    /// <summary>A key on the stand-in keyboard, then <paramref name="frames"/> frames (half a second by default).</summary>
    public static void Tap(UnityEngine.KeyCode key, int frames = 30)
    {
        UnityEngine.Input.Press(key);
        UnityEngine.Engine.Step();
        UnityEngine.Input.Release(key);
        UnityEngine.Engine.RunFrames(frames);
    }

    /// <summary>An action pressed the way the harness does it, through KeyBindingManager's injected keys.</summary>
    public static void Press(KeyBindingManager.GameAction action)
    {
        KeyBindingManager.Instance.InjectPress(action);
        UnityEngine.Engine.Step();
        KeyBindingManager.Instance.InjectRelease(action);
        UnityEngine.Engine.Step();
    }
}
