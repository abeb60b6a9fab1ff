using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// How a run's beginning is asked for, and how one is left: starting a new run through the
/// Bootstrap scene, continuing a save, retrying the latest battle, and returning to the
/// main menu.
/// </summary>
public static class RunLauncher
{
    // The save taken when the latest battle began, and that battle's formation.
    private static string battleStartSave;
    /// <summary>
    /// Set only when a snapshot was taken, so a formation is never stored without a save to retry
    /// from.
    /// </summary>
    private static string battleStartFormation;

    /// <summary>
    /// Begin a run. Bootstrap builds a run from nothing.
    /// </summary>
    public static void BeginRun(bool launchSlayMap, string forcedSeed = null, int ascension = 0, string seed = null)
    {
        forcedSeed ??= seed;
        LeaveBattle();
        // Bootstraps run for a new run, while PrepareResume turns them off when loading a save.
        BootstrapSettings.DisableBootstraps = false;
        BootstrapSettings.LaunchSlayMap = launchSlayMap;
        // An empty seed counts as no seed, the same as null.
        BootstrapSettings.PendingSeed = string.IsNullOrEmpty(forcedSeed) ? null : forcedSeed;
        BootstrapSettings.PendingAscension = Ascension.Clamp(ascension);

        // Time scale may have been changed before the run ended, so it is reset to keep the load
        // coroutines running at normal speed.
        Time.timeScale = 1f;
        DefeatSnapshot.Clear();

        // Reset here, before the load, so every way into a run - a menu button, the
        // victory summary, the defeat summary - arrives reset the same way.
        if (ExpeditionState.Instance != null) ExpeditionState.Instance.ResetRunState();

        // A battle's retry target belongs to the run it was taken in (see RecordBattleStart).
        ForgetBattleStart();

        // Starting fresh is never a retry.
        IsRetryingBattle = false;

        // The load runs on its own host object, because this class is static and cannot run
        // coroutines.
        StartLoad().Begin();
    }

    /// <summary>Continue a saved run, wherever it stood.</summary>
    public static void ContinueRun(RunSaveData data)
    {
        if (data == null) return;
        PrepareResume();
        // ClearLiveRun is read now, before the loaded scene starts, so it still reflects whether a
        // run was live.
        StartLoad().BeginContinue(data, ClearLiveRun);
    }

    /// <summary>Back to the main menu: nothing to restore and nothing to resume.</summary>
    public static void ReturnToMainMenu()
    {
        LeaveBattle();
        Time.timeScale = 1f;

        // A pending seed must not carry into the next run.
        BootstrapSettings.PendingSeed = null;

        DefeatSnapshot.Clear();
        ForgetBattleStart();

        // Leaving is not a retry either; the next run starts with nothing to come back to.
        IsRetryingBattle = false;

        SceneManager.LoadScene("StartScene");
    }

    // ---------------------------------------------------------------------
    // Retrying a battle.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Remembers the run as it stands at the start of a battle, so the battle can be
    /// retried. Nothing is kept without a formation or a snapshot.
    /// </summary>
    public static void RecordBattleStart(string formationId)
    {
        ForgetBattleStart();
        // ForgetBattleStart has already run, so an empty formation leaves retry turned off.
        if (string.IsNullOrEmpty(formationId)) return;

        battleStartSave = RunSaveService.Snapshot();
        if (battleStartSave != null)
            battleStartFormation = formationId;
    }

    /// <summary>Drops any recorded battle start.</summary>
    public static void ForgetBattleStart()
    {
        battleStartSave = null;
        battleStartFormation = null;
    }

    /// True when a battle start has been recorded for the current run.
    public static bool CanRetryBattle => battleStartSave != null;

    /// <summary>True between <see cref="RetryBattle"/> and the battle it re-arms coming up.</summary>
    public static bool IsRetryingBattle { get; private set; }

    /// <summary>
    /// Throw this run away, restore the snapshot taken when the latest battle began, and
    /// meet that battle again.
    ///
    /// No-op unless <see cref="CanRetryBattle"/>.
    /// </summary>
    public static void RetryBattle()
    {
        // Read before PrepareResume and the load, which both touch run state.
        RunSaveData data = RunSaveService.FromSnapshot(battleStartSave);
        string formationId = battleStartFormation;
        // If the snapshot cannot be read back, the current run is left untouched.
        if (data == null || string.IsNullOrEmpty(formationId)) return;

        PrepareResume();

        // Set just before the load and cleared by EndRetry once the battle is entered or the wait
        // times out.
        IsRetryingBattle = true;
        StartLoad().BeginRetryBattle(data, ClearLiveRun, formationId);
    }

    /// <summary>Called by the launcher host once the re-armed battle has come up.</summary>
    internal static void EndRetry() => IsRetryingBattle = false;

    /// Shared setup before loading a save: ends any earlier retry, disables the bootstraps
    /// and clears the pending seed.
    private static void PrepareResume()
    {
        LeaveBattle();
        // Continuing ends any earlier retry.
        IsRetryingBattle = false;

        // The save, not Bootstrap's own startup, is meant to set up the run's state.
        BootstrapSettings.DisableBootstraps = true;
        BootstrapSettings.PendingSeed = null;

        Time.timeScale = 1f;
        DefeatSnapshot.Clear();
    }

    /// <summary>
    /// Leaves a fight still standing (a lost one, or one left from the pause menu) through its
    /// loader, as the battle's own end does: the loader outlives scene loads, and the next fight's
    /// loader gives way to one still standing.
    /// </summary>
    private static void LeaveBattle()
    {
        if (BattleSceneLoader.Instance != null) BattleSceneLoader.Instance.UnloadBattle();
    }

    // There is no live run to throw away when the game is being opened cold.
    private static bool ClearLiveRun => ExpeditionState.Instance != null;

    private static RunLauncherHost StartLoad()
    {
        GameObject go = new GameObject("RunLauncher");
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<RunLauncherHost>();
    }
}

/// <summary>
/// Runs a load on its own object, which survives the scene changes and destroys itself
/// once the load is done.
/// </summary>
public class RunLauncherHost : MonoBehaviour
{
    /// <summary>
    /// Each host runs one load and destroys itself when it finishes.
    /// </summary>
    public void Begin() => StartCoroutine(LoadBootstrap());

    /// <summary>Continue a save, as distinct from beginning a new run.</summary>
    public void BeginContinue(RunSaveData data, bool clearLiveRun) => StartCoroutine(LoadSave(data, clearLiveRun));

    /// <summary>Throw the run away and meet its latest battle again, on its old formation.</summary>
    public void BeginRetryBattle(RunSaveData data, bool clearLiveRun, string formationId) =>
        StartCoroutine(RetryBattle(data, clearLiveRun, formationId));

    /// <summary>
    /// A new run: the Bootstrap scene builds it, behind the loading screen.
    /// </summary>
    private IEnumerator LoadBootstrap()
    {
        GameObject loadingObj = ShowLoadingScreen();

        // One frame for the loading screen to paint.
        yield return null;

        AsyncOperation op = SceneManager.LoadSceneAsync("Bootstrap");
        while (!op.isDone)
            yield return null;

        Destroy(loadingObj);
        Destroy(gameObject);
    }

    /// <summary>
    /// A retry lands on the map and is then sent into the battle it carries. The map may
    /// not be ready at once, so entering the battle is re-attempted each frame until it
    /// succeeds or the timeout passes.
    /// </summary>
    private IEnumerator RetryBattle(RunSaveData data, bool clearLiveRun, string formationId)
    {
        yield return LoadOntoMap(data, clearLiveRun);

        // Give the map one frame to start before the battle is named.
        yield return null;

        float waited = 0f;
        // Entry is tried on every frame, with no wait between tries, until it reports success.
        while (!Map.MapPlayerTracker.EnterBattle(formationId))
        {
            // Unscaled time is used, so a changed time scale cannot stretch or freeze the timeout.
            waited += Time.unscaledDeltaTime;
            if (waited >= RetryTimeout)
            {
                Debug.LogWarning("[RunLauncher] The map never came up to retry '" + formationId + "'; leaving the player on it.");
                break;
            }

            yield return null;
        }

        // Cleared whether the battle was entered or not, so IsRetryingBattle never stays set.
        RunLauncher.EndRetry();
        Destroy(gameObject);
    }

    // A map that cannot be reached means something is badly wrong; the player is left on it
    // rather than stranded behind a loading screen that would never close.
    private const float RetryTimeout = 10f;

    /// <summary>
    /// Continue a save: load it onto the map and finish.
    /// </summary>
    private IEnumerator LoadSave(RunSaveData data, bool clearLiveRun)
    {
        yield return LoadOntoMap(data, clearLiveRun);
        Destroy(gameObject);
    }

    /// <summary>
    /// Two scenes, in order: Bootstrap first, then the save's state is applied over the
    /// defaults it built and, once that has landed, the map scene is loaded.
    ///
    /// Used by both a continued save and a retried battle - the only difference between
    /// the two is what happens once the map is up.
    /// </summary>
    private IEnumerator LoadOntoMap(RunSaveData data, bool clearLiveRun)
    {
        GameObject loadingObj = ShowLoadingScreen();

        // One frame for the loading screen to paint.
        yield return null;

        // Bootstrap runs first to build the defaults that the save is then applied over.
        AsyncOperation op = SceneManager.LoadSceneAsync("Bootstrap");
        while (!op.isDone)
            yield return null;

        // Wait for the expedition state to exist before applying the save to it.
        while (ExpeditionState.Instance == null)
            yield return null;

        // A run still live from before is reset so none of its state mixes with the save.
        if (clearLiveRun) ExpeditionState.Instance.ResetRunState();
        RunSaveService.ApplyToExpeditionState(data, ExpeditionState.Instance);
        
        AsyncOperation mapOp = SceneManager.LoadSceneAsync("SlayMapScene");
        while (!mapOp.isDone)
            yield return null;

        Destroy(loadingObj);
    }

    // ---------------------------------------------------------------------

    private static GameObject ShowLoadingScreen()
    {
        // Stops and removes any earlier loading screens that survived a scene change, so only one
        // is showing.
        foreach (LoadingScreen old in Object.FindObjectsByType<LoadingScreen>(FindObjectsSortMode.None))
        {
            if (old == null) continue;
            old.Stop();
            Object.Destroy(old.gameObject);
        }

        GameObject go = new GameObject("LoadingScreen");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<LoadingScreen>().Show();
        return go;
    }
}
