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
