using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Unity's part of each scene the game loads: puts the scene's root objects in place with the
/// components the game finds there (through Instance, FindObjectOfType or GetSceneByName), and
/// gives Bootstrap the persistent-data prefab. No scene content is written here: what a scene
/// would wire is left to the stand-in's blank placeholders.
/// </summary>
public static class GameScenes
{
    /// <summary>The scene the game starts on: the title screen.</summary>
    public const string First = "StartScene";

    private static GameObject persistentData;

    /// <summary>Registers every scene's builder with the stand-in's SceneManager.</summary>
    public static void RegisterAll()
    {
        SceneManager.Register("StartScene", BuildStartScene);
        SceneManager.Register("Bootstrap", BuildBootstrap);
        SceneManager.Register("SlayMapScene", BuildSlayMapScene);
        SceneManager.Register("Battle", BuildBattle);
        SceneManager.Register("SlayRecruit", BuildSlayRecruit);
        SceneManager.Register("Field", BuildField);
    }

    /// <summary>
    /// The managers that survive scene loads, which Bootstrap instantiates once per run. Options
    /// sit after MasterSettings, whose values they read.
    /// </summary>
    public static GameObject PersistentData
    {
        get
        {
            if (persistentData != null) return persistentData;
            persistentData = Engine.Prefab("PersistentData",
                typeof(MasterSettings), typeof(GameDatabase), typeof(ExpeditionState), typeof(LuaExecutor),
                typeof(KeyBindingManager), typeof(OptionsManager), typeof(FieldCursorNavigator),
                typeof(GameFlowController), typeof(TransitionManager), typeof(ZoomTransition),
                typeof(PixelateTransition), typeof(BoxCloseTransition), typeof(TwirlTransition));
            WireTransitionEffects(persistentData);
            return persistentData;
        }
    }

    private static void BuildStartScene()
    {
        Engine.PlaceRoot<Camera>("Main Camera");
        // The title screen reads keys and moves its cursor before any run brings the persistent data.
        Engine.PlaceRoot<KeyBindingManager>();
        Engine.PlaceRoot<FieldCursorNavigator>();
        Engine.PlaceRoot<StartScreen>();
    }

    private static void BuildBootstrap()
    {
        Engine.PlaceRoot<Bootstrap>(setup: b => b.persistentDataPrefab = PersistentData);
    }

    private static void BuildSlayMapScene()
    {
        CodeUIBuilder.EnsureEventSystem();
        Engine.PlaceRoot<Camera>("Main Camera");
        var view = Engine.PlaceRoot<Map.MapView>();
        // The map's layout comes from its JSON config; a blank config would hide it.
        var manager = Engine.PlaceRoot<Map.MapManager>(setup: m => m.view = view);
        manager.config = null;
        Engine.PlaceRoot<Map.MapPlayerTracker>(setup: t =>
        {
            t.mapManager = manager;
            t.view = view;
        });
        Engine.PlaceRoot<SlayRecruitSceneTransition>();
        Engine.PlaceRoot<FloorCounterUI>();
        PlaceFieldMenu();
        Engine.PlaceRoot<ShopMenu>();
    }

    private static void BuildBattle()
    {
        CodeUIBuilder.EnsureEventSystem();
        Engine.PlaceRoot<Camera>("Main Camera");
        var fieldMenu = Engine.PlaceRoot<FieldMenu>();
        var controller = Engine.PlaceRoot<BattleController>(setup: c => CodeUIBuilder.Wire(c, "fieldMenu", fieldMenu));
        Engine.PlaceRoot<InfoBoxController>(setup: box => box.gameObject.AddComponent<SmoothScaler>());
        Engine.PlaceRoot<CombatNumberManager>();
        Engine.PlaceRoot<SpriteBattleStage>();
        Engine.PlaceRoot<BattleView>();
        Engine.PlaceRoot<BattleSceneLoader>(setup: l => CodeUIBuilder.Wire(l, "controller", controller));
        Engine.PlaceRoot<ScreenFlashManager>();
        Engine.PlaceRoot<BattleHoverPrompts>();
        var hud = Engine.PlaceRoot<WorldBoundsHudInset>();
        hud.gameObject.AddComponent<FastForwardButton>();
        hud.gameObject.AddComponent<BattleMenuButton>();
        hud.gameObject.AddComponent<BattleLogButton>();
    }

    private static void BuildSlayRecruit()
    {
        Engine.PlaceRoot<Camera>("Main Camera");
        var root = new GameObject("SlayRecruit", typeof(RectTransform));
        var menu = new GameObject("RecruitMenu", typeof(RectTransform));
        menu.transform.SetParent(root.transform, false);
        menu.AddComponent<RecruitSlayMenu>();
        root.AddComponent<RecruitSlayMenuController>();
        root.AddComponent<SlayRecruitSceneController>();
        PlaceFieldMenu();
    }

    /// <summary>
    /// The screen transitions the code names, in TransitionManager's list: Zoom and Twirl for battles,
    /// Pixelate and BoxClose for a room change. The twirl's material is blank art.
    /// </summary>
    private static void WireTransitionEffects(GameObject prefab)
    {
        var twirl = prefab.GetComponent<TwirlTransition>();
        CodeUIBuilder.Wire(twirl, "twirlMaterial", new Material((Shader)null));
        CodeUIBuilder.Wire(prefab.GetComponent<TransitionManager>(), "effects", new System.Collections.Generic.List<MonoBehaviour>
        {
            prefab.GetComponent<ZoomTransition>(), prefab.GetComponent<PixelateTransition>(), prefab.GetComponent<BoxCloseTransition>(), twirl
        });
    }

    /// <summary>
    /// A field room: the floor with its tilemaps, the loader that builds it from the run's floor,
    /// the hero on the floor's collision map with the SpriteAnimator it requires, and the field menu.
    /// </summary>
    private static void BuildField()
    {
        CodeUIBuilder.EnsureEventSystem();
        Engine.PlaceRoot<Camera>("Main Camera");
        var floor = Engine.PlaceRoot<FloorController>();
        Engine.PlaceRoot<FieldSceneLoader>();
        Engine.PlaceRoot<RoomPlayerController>("Player", p =>
        {
            p.animator = p.GetComponent<SpriteAnimator>();
            p.collisionTilemap = floor.collisionTilemap;
        });
        Engine.PlaceRoot<StepCounterUI>();
        PlaceFieldMenu();
    }

    /// <summary>The field menu and the key handler that opens it.</summary>
    private static void PlaceFieldMenu()
    {
        var menu = Engine.PlaceRoot<FieldMenu>();
        Engine.PlaceRoot<FieldInputHandler>("FieldInput", h => CodeUIBuilder.Wire(h, "fieldMenu", menu));
    }
}
