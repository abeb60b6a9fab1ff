using UnityEngine;
using UnityEngine.SceneManagement;

/// The end-of-run summary, shown on defeat or on victory. Leaving it either starts a new
/// run or returns to the main menu.
public class GameOverWindow : MonoBehaviour
{
    /// <summary>
    /// Set only by Present and cleared by Teardown, so at most one summary exists at a time.
    /// </summary>
    private static GameOverWindow instance;

    /// True while the summary is on screen.
    public static bool IsShowing => instance != null;

    /// <summary>
    /// The defeat summary. A second call while a summary is already up is ignored, so the run end
    /// is recorded only once.
    /// </summary>
    public static void Show()
    {
        if (instance != null) return;

        // Record the run's end before the summary captures its stats.
        ProfileService.RecordRunEnd();

        // A fallen run cannot be resumed.
        RunSaveService.DeleteSave();

        Present(RunSummaryReport.Capture());
    }

    /// The expedition's last boss is beaten: the victory summary. Re-entry while a summary
    /// is already up is ignored.
    public static void ShowVictory()
    {
        if (instance != null) return;

        // Like Show, the run is over; the save goes whether or not ascension is promised.
        RunSaveService.DeleteSave();

        ProfileService.NotifyActCleared();
        ProfileService.NotifyRunWon();

        // The award needs the level that was actually played, so read it first.
        int flown = ExpeditionState.Instance != null ? ExpeditionState.Instance.AscensionLevel : 0;
        // True only when this win unlocks a new ascension level. The summary then reports that
        // level.
        bool unlocked = ProfileService.NotifyAscensionWon(flown);

        ProfileService.RecordRunEnd();

        RunSummaryReport report = RunSummaryReport.CaptureVictory();
        if (unlocked)
        {
            // The summary reports the newly unlocked ascension level.
            report.unlockedAscension = Ascension.Clamp(flown + 1);
        }

        Present(report);
    }

    // Both verdicts share one summary screen.
    private RunSummaryScreen screen;

    private static void Present(RunSummaryReport report)
    {
        // The window carries its own object, and DontDestroyOnLoad lets it outlive the scene
        // change that a relaunch starts.
        GameObject go = new GameObject("GameOverWindow");
        GameOverWindow window = go.AddComponent<GameOverWindow>();
        instance = window;
        DontDestroyOnLoad(go);

        // Captured now, before the next run resets the expedition state.
        string retrySeed = ExpeditionState.Instance?.seed;
        // Retry keeps the flown level. A new run takes the unlocked level if there is one, for
        // example flown 2 and unlocked 3 starts the new run at 3.
        int ascension = ExpeditionState.Instance != null ? ExpeditionState.Instance.AscensionLevel : 0;
        // A new run after a win starts at the unlocked ascension level.
        int newRunAscension = report.unlockedAscension > 0 ? report.unlockedAscension : ascension;

        // The summary screen lives on the window's own object.
        window.screen = go.AddComponent<RunSummaryScreen>();
        // The three callbacks are retry with the same seed, a new run with a fresh seed, and
        // return to the main menu.
        window.screen.Build(
            report,
            () => window.Launch(retrySeed, ascension),
            () => window.Launch(null, newRunAscension),
            () =>
            {
                window.Teardown();
                RunLauncher.ReturnToMainMenu();
            });
    }

    /// <summary>
    /// The summary is torn down before the launch, so IsShowing is already false when the new run
    /// begins loading.
    /// </summary>
    private void Launch(string seed, int ascension)
    {
        Teardown();
        RunLauncher.BeginRun(launchSlayMap: true, forcedSeed: seed, ascension: ascension);
    }

    // Releases the summary screen and destroys the window. Returning to the main menu and
    // starting over both end the screen.
    private void Teardown()
    {
        screen?.Release();
        if (instance == this) instance = null;
        // Deactivated first, because Destroy only takes effect at the end of the frame and the
        // summary should disappear at once.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }
}
