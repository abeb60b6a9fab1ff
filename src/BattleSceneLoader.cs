/*
 * Loads the "Battle" scene additively, either at once or as a preload held back from activation,
 * and makes it the active scene once it is loaded. The static preload handle is shared by
 * BeginPreload, LoadBattle and ActivatePreloadedBattle, and is cleared when activation is
 * released. A component in that scene keeps itself as the single persistent instance. One frame
 * after waking, it builds players and enemies from the expedition state and database, hands them
 * to the controller, picks a background and builds the battlefield.
 */
using MoonSharp.Interpreter;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class BattleSceneLoader : MonoBehaviour
{
    private static AsyncOperation pendingLoad;

    /// <summary>
    /// Unity holds an async load at 0.9 progress while scene activation is disallowed, so 0.9 here
    /// means fully loaded and waiting to be activated.
    /// </summary>
    public static bool IsPreloadReady => pendingLoad == null || pendingLoad.progress >= 0.9f;

    [Header("Scene References")]
    [Tooltip("Controller that runs the battle loop")]
    [SerializeField] private BattleController controller;

    public static BattleSceneLoader Instance { get; private set; }

    /* ==========================================================
       STATIC LOAD METHOD
       ========================================================== */
    public static void LoadBattle()
    {
        // A pending preload is finished through the activation path rather than starting a second
        // load of the same scene.
        if (pendingLoad != null)
        {
            ActivatePreloadedBattle();
            return;
        }

        var battleScene = SceneManager.GetSceneByName("Battle");
        if (battleScene.IsValid() && battleScene.isLoaded)
        {
            SceneManager.SetActiveScene(battleScene);
            return;
        }

        var op = SceneManager.LoadSceneAsync(
            "Battle",
            LoadSceneMode.Additive
        );

        // The loaded scene is made active only from the completion callback, after the async load
        // has finished.
        op.completed += _ => ActivateBattleScene();
    }

    public static void BeginPreload()
    {
        var battleScene = SceneManager.GetSceneByName("Battle");
        // Returns early when the scene is already loaded or a preload is in flight, so repeated
        // calls never queue another additive copy.
        if ((battleScene.IsValid() && battleScene.isLoaded) || pendingLoad != null)
        {
            return;
        }

        pendingLoad = SceneManager.LoadSceneAsync("Battle", LoadSceneMode.Additive);
        if (pendingLoad == null)
        {
            Debug.LogError("BattleScene failed to begin loading!");
            return;
        }

        // With activation held, the scene stays parked at 0.9 until ActivatePreloadedBattle
        // releases it.
        pendingLoad.allowSceneActivation = false;
    }

    public static void ActivatePreloadedBattle()
    {
        var battleScene = SceneManager.GetSceneByName("Battle");
        if (battleScene.IsValid() && battleScene.isLoaded)
        {
            // For a scene that is already loaded, every root object is re-enabled before the scene
            // is made active and the audio listener guard is refreshed.
            foreach (var root in battleScene.GetRootGameObjects())
            {
                root.SetActive(true);
            }
            SceneManager.SetActiveScene(battleScene);
            AudioListenerGuard.Refresh();
            return;
        }

        if (pendingLoad == null)
        {
            LoadBattle();
            return;
        }

        var op = pendingLoad;
        // The handle is cleared before activation is released, so IsPreloadReady reports true and
        // a later BeginPreload can start a fresh load. The completion handler is attached before
        // activation is allowed.
        pendingLoad = null;
        op.completed += _ => ActivateBattleScene();
        op.allowSceneActivation = true;
    }

    private static void ActivateBattleScene()
    {
        var battleScene = SceneManager.GetSceneByName("Battle");
        if (battleScene.IsValid() && battleScene.isLoaded)
        {
            SceneManager.SetActiveScene(battleScene);
            return;
        }

        Debug.LogError("BattleScene failed to load!");
    }

    /* ==========================================================
       UNITY LIFECYCLE
       ========================================================== */
    private void Awake()
    {
        // A second loader destroys its own object, so only the first instance survives.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        BattlePauseMenu.Install(gameObject.scene);
        // Install receives the battle scene before DontDestroyOnLoad moves this object out of it.
        // The move means unloading the scene does not destroy this object, which is why
        // UnloadBattle destroys it explicitly.
        DontDestroyOnLoad(gameObject);

        StartCoroutine(InitializeNextFrame());
    }

    private IEnumerator InitializeNextFrame()
    {
        // Waiting one frame lets other objects in the scene run their startup before combatants
        // are built and the battle starts.
        yield return null; // wait 1 frame
        InitializeCombatants();
        
        controller.BattleStart();
    }

    /// <summary>
    /// Transforms ExpeditionState data into BattlePlayers and BattleEnemies.
    /// </summary>
    private void InitializeCombatants()
    {
        if (controller == null)
        {
            Debug.LogError("[BattleSceneLoader] controller reference is missing");
            return;
        }

        var players = new List<BattlePlayer>();
        var enemies = new List<BattleEnemy>();

        // 1. Initialize Players from current Party
        foreach (var partyMember in ExpeditionState.Instance.party.PartyMembers.Take(4))
        {
            // At most the first four party members become battle players.
            BattlePlayer bp = new BattlePlayer(partyMember);
            players.Add(bp);

            // Inject learned actions
            foreach (var action in partyMember.AllKnownActions.Values)
            {
                // Actions are keyed by actionId, so an equipment action with the same id as a
                // learned one replaces it.
                bp.AllKnownActions[action.actionId] = action;
                bp.GetOrCreateActionInstance(action.actionId);
            }

            foreach (var action in partyMember.GetEquipmentActionMembers())
            {
                bp.AllKnownActions[action.actionId] = action;
                bp.GetOrCreateActionInstance(action.actionId);
            }
        }

        // 2. Initialize Enemies from selected Formation
        var formation = GameDatabase.Instance.GetFormation(
            ExpeditionState.Instance.currentFormation)?.Json;
        DynValue beforeBattleDamage = ExpeditionState.Instance.GetExpeditionVars(
            "prebattle_formation_damage", null);
        // Any non-number value, including the null default, counts as no damage. The variable is
        // cleared right after reading, so the damage applies to one battle only.
        float prebattleFormationDamage = beforeBattleDamage.Type == DataType.Number
            ? (float)beforeBattleDamage.Number
            : 0f;
        ExpeditionState.Instance.ClearExpeditionVar("prebattle_formation_damage");

        if (formation == null)
        {
            Debug.LogError(
                $"Formation '{ExpeditionState.Instance.currentFormation}' not found in database.");
        }
        else
        {
            foreach (var slot in formation.enemySlots)
            {
                var enemyTemplate = GameDatabase.Instance.GetEnemy(slot.enemyId);
                if (enemyTemplate == null)
                {
                    Debug.LogError($"Enemy ID '{slot.enemyId}' not found.");
                    continue;
                }

                var member = new EnemyMember();
                member.InitializeFromHeader(enemyTemplate);
                
                var battleEnemy = new BattleEnemy(member);                
                if (prebattleFormationDamage > 0f)
                {
                    // The result is floored at 1, so prebattle damage never kills. For example, 12
                    // damage against 10 HP gives Max(1, -2) = 1.
                    battleEnemy.CurrHP = Mathf.Max(1f, battleEnemy.CurrHP - prebattleFormationDamage);
                }
                battleEnemy.SetPosition(Side.Enemy, slot.row, slot.column, slot.customX, slot.customY);
                
                enemies.Add(battleEnemy);
            }
        }

        // 3. Hand data to the Controller
        controller.InitializeUnits(players, enemies);

        //Update backgrounds and build battlefield
        var room = string.IsNullOrEmpty(ExpeditionState.Instance.currentRoom)
            ? null
            : GameDatabase.Instance.GetRoom(ExpeditionState.Instance.currentRoom);
        // The background comes from the formation first, then the current room, then the formation
        // pool.
        string backgroundPath = formation != null ? formation.battleBackground : null;
        if (string.IsNullOrEmpty(backgroundPath))
        {
            backgroundPath = room?.Json.battleBackground;
        }
        if (string.IsNullOrEmpty(backgroundPath))
        {
            backgroundPath = FormationPools.GetBackgroundForFormation(
                ExpeditionState.Instance.currentFormation);
        }

        controller.Presenter.BuildBattlefield(
            controller.Roster, backgroundPath);

        if (prebattleFormationDamage > 0f)
        {
            foreach (var enemy in enemies)
            {
                // Flashing happens only after BuildBattlefield has been called with the roster.
                controller.Presenter.FlashUnit(enemy, Color.red, 0.15f, 0.5f);
            }
        }
    }
    
    public void UnloadBattle()
    {
        SceneManager.UnloadSceneAsync("Battle");
        // The scene unload is asynchronous, while this persistent object is destroyed right away.
        Destroy(gameObject);                 // remove this object as well
    }

    private void OnDestroy()
    {
        // Only the current instance clears the static reference, so a duplicate destroyed in Awake
        // leaves the surviving instance in place.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
