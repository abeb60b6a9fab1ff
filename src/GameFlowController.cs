using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Moves the run between scenes. A battle loads on top of the scene it starts from, whose root
/// objects are hidden meanwhile and shown again when the battle ends, so the map comes back as it
/// was; the recruit page slides over the map the same way. Lives with the run's persistent data.
/// </summary>
public class GameFlowController : MonoBehaviour
{
    public static GameFlowController Instance { get; private set; }

    private const string BattleScene = "Battle";
    private const string MapScene = "SlayMapScene";
    private const string RecruitScene = "SlayRecruit";
    private const string FieldScene = "Field";

    /// <summary>The roots hidden when the current battle started.</summary>
    private readonly List<GameObject> hiddenRoots = new List<GameObject>();

    private void Awake()
    {
        // Bootstrap builds the persistent data again for every run; only the first survives.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Builds a field floor (the generated bar and the rooms its floor rules draw) and starts
    /// loading the Field scene.
    /// </summary>
    public AsyncOperation BeginEnterGeneratedBar(int width, int height)
    {
        ExpeditionState state = ExpeditionState.Instance;
        FloorRules.FloorRule rule = FloorRules.ForFloor(state.currentFloorNumber);
        state.generatedMap = SimpleMapGenerator.Generate(width, height);
        state.currentRoomPool = rule?.roomPool;
        state.currentFloor = new Floor { roomIds = RoomPools.DrawRooms(rule?.roomPool, rule?.roomCount ?? 1) };
        state.currentFloor.exitPoints.Add(state.generatedMap.entry);
        // Every room but the last leaves through the bar's exit.
        for (int i = 1; i < state.currentFloor.roomIds.Count; i++)
            state.currentFloor.exitPoints.Add(state.generatedMap.exit);
        state.currentRoom = state.currentFloor.roomIds.FirstOrDefault();
        state.floorStepCount = 0;
        return SceneManager.LoadSceneAsync(FieldScene);
    }

    /// <summary>Walks into the next room of the floor, behind the room transition when there is one.</summary>
    public void EnterField(string roomId)
    {
        ExpeditionState.Instance.currentRoom = roomId;
        if (TransitionManager.Instance != null)
            TransitionManager.Instance.PlayRoomTransition(() => SceneManager.LoadSceneAsync(FieldScene));
        else
            SceneManager.LoadScene(FieldScene);
    }

    /// <summary>
    /// Starts a fight against the formation: records the run for a retry, hides the scene the
    /// fight starts from and brings up the (possibly preloaded) battle scene.
    /// </summary>
    public void StartBattle(string formationId)
    {
        ExpeditionState.Instance.currentFormation = formationId;
        RunLauncher.RecordBattleStart(formationId);

        Scene from = SceneManager.GetActiveScene();
        if (from.IsValid() && from.name != BattleScene)
        {
            hiddenRoots.Clear();
            foreach (GameObject root in from.GetRootGameObjects())
            {
                if (!root.activeSelf) continue;
                root.SetActive(false);
                hiddenRoots.Add(root);
            }
        }
        BattleSceneLoader.ActivatePreloadedBattle();
    }

    /// <summary>
    /// Leaves a won fight for the scene named by the run's "battle_return_scene" (the map by
    /// default): unloads the battle, shows the hidden scene again, frees the map for the next step
    /// and plays the battle transition backwards. A return scene no longer loaded is loaded anew.
    /// </summary>
    public void EndBattle()
    {
        DynValue target = ExpeditionState.Instance.GetExpeditionVars("battle_return_scene");
        string returnScene = target.Type == DataType.String && !string.IsNullOrEmpty(target.String) ? target.String : MapScene;

        if (BattleSceneLoader.Instance != null)
            BattleSceneLoader.Instance.UnloadBattle();
        else if (SceneManager.GetSceneByName(BattleScene).isLoaded)
            SceneManager.UnloadSceneAsync(BattleScene);

        Scene back = SceneManager.GetSceneByName(returnScene);
        if (!back.IsValid() || !back.isLoaded)
        {
            hiddenRoots.Clear();
            SceneManager.LoadScene(returnScene);
            return;
        }

        foreach (GameObject root in hiddenRoots)
        {
            if (root != null)
                root.SetActive(true);
        }
        hiddenRoots.Clear();
        SceneManager.SetActiveScene(back);

        if (Map.MapPlayerTracker.Instance != null)
            Map.MapPlayerTracker.Instance.Locked = false;
        if (TransitionManager.Instance != null)
            TransitionManager.Instance.StartCoroutine(TransitionManager.Instance.PlayLastBattleReverse());
    }

    /// <summary>Opens the recruit page over the map, or on its own when the map has no transition for it.</summary>
    public void EnterSlayRecruit()
    {
        if (SlayRecruitSceneTransition.Instance != null)
            SlayRecruitSceneTransition.Instance.PlayEnter();
        else
            SceneManager.LoadScene(RecruitScene, LoadSceneMode.Single);
    }

    /// <summary>Closes the recruit page back onto the map, loading the map when the page stood alone.</summary>
    public void ReturnToSlayMapFromRecruit()
    {
        if (SlayRecruitSceneTransition.Instance != null)
            SlayRecruitSceneTransition.Instance.PlayExit();
        else
            SceneManager.LoadScene(MapScene);
    }
}
