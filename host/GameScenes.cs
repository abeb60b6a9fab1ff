using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Unity's part of each scene the game loads: puts the scene's root objects in place with the
/// components the game finds there (through Instance, FindObjectOfType or GetSceneByName), and
/// gives Bootstrap the persistent-data prefab. It joins what a scene joins to other real objects
/// (buttons to their clicks, menus to their controller); art and layout are left to the stand-in's
/// blank placeholders.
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
            // The prefab's pending-selection gold, the colour the screens that lack it fall back to.
            persistentData.GetComponent<MasterSettings>().colorSettings.pendingSelectionColor = new Color(0.85f, 0.68f, 0.25f, 1f);
            return persistentData;
        }
    }

    private static void BuildStartScene()
    {
        Engine.PlaceRoot<Camera>("Main Camera");
        // The title screen reads keys and moves its cursor before any run brings the persistent data.
        // They are the first of the persistent managers, of which only the first instance stays, so
        // they outlive the title.
        if (KeyBindingManager.Instance == null)
        {
            GameObject input = Engine.PlaceRoot<KeyBindingManager>().gameObject;
            input.AddComponent<FieldCursorNavigator>();
            Object.DontDestroyOnLoad(input);
        }
        Engine.PlaceRoot<StartScreen>(setup: PlaceTitleButtons);
    }

    /// <summary>
    /// The title's canvas with its NEW RUN and CONTINUE buttons, joined to the screen's clicks as the
    /// scene joins them; the screen builds COLLECTION under them, in their size, by itself.
    /// </summary>
    private static void PlaceTitleButtons(StartScreen screen)
    {
        Canvas canvas = CodeUIBuilder.CreateCanvas(screen.transform, "Canvas", 0);
        CodeUIBuilder.Wire(screen, "uiGroup", canvas.gameObject.AddComponent<CanvasGroup>());
        CodeUIBuilder.Wire(screen, "newRunButtonObject", TitleButton(canvas, "NewRunButton", "NEW RUN", 2, screen.StartSlayMapRun));
        CodeUIBuilder.Wire(screen, "continueButtonObject", TitleButton(canvas, "ContinueButton", "CONTINUE", 1, screen.ContinueRun));
    }

    /// <summary>A title button <paramref name="rowsAbove"/> rows above COLLECTION's place.</summary>
    private static GameObject TitleButton(Canvas canvas, string name, string label, int rowsAbove, System.Action onClick)
    {
        var size = new Vector2(217.06f, 87.36f);
        CodeUIButton button = CodeUIBuilder.CreateButton(canvas.transform, name, label, size, 36f, Color.clear,
            new Color(0.85f, 0.68f, 0.25f, 1f), Color.white, onClick);
        CodeUIBuilder.Place((RectTransform)button.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0f, -305.76f + rowsAbove * size.y), size);
        return button.gameObject;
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
        var camera = Engine.PlaceRoot<Camera>("Main Camera");
        var fieldMenu = Engine.PlaceRoot<FieldMenu>();
        var controller = Engine.PlaceRoot<BattleController>(setup: c => CodeUIBuilder.Wire(c, "fieldMenu", fieldMenu));
        Engine.PlaceRoot<InfoBoxController>(setup: box => box.gameObject.AddComponent<SmoothScaler>());
        var numbers = Engine.PlaceRoot<CombatNumberManager>();
        var stage = Engine.PlaceRoot<SpriteBattleStage>();
        var view = Engine.PlaceRoot<BattleView>(setup: v => PlaceBattleMenus(v, controller, camera));
        Engine.PlaceRoot<BattleSceneLoader>(setup: l => CodeUIBuilder.Wire(l, "controller", controller));
        Engine.PlaceRoot<ScreenFlashManager>();
        Engine.PlaceRoot<BattleHoverPrompts>();
        var hud = Engine.PlaceRoot<WorldBoundsHudInset>();
        hud.gameObject.AddComponent<FastForwardButton>();
        hud.gameObject.AddComponent<BattleMenuButton>();
        hud.gameObject.AddComponent<BattleLogButton>();
        PlaceBattleHud(view, stage, numbers);
    }

    /// <summary>Entries in the battle's turn-order row (BattleView.turnEntries).</summary>
    private const int TurnEntryCount = 8;

    /// <summary>
    /// The battle HUD parts the scene and its prefabs held beside the roots above: the hotkeys
    /// (speed, ticks, Target All, status lock), the status display with its inspect menu, the Target
    /// All prompt, BattleView's row of turn entries, the actors' outline pulse and the combat
    /// numbers' bouncing digit (on the blank prefabs the stage and the numbers clone).
    /// </summary>
    private static void PlaceBattleHud(BattleView view, SpriteBattleStage stage, CombatNumberManager numbers)
    {
        Engine.PlaceRoot<BattleInputHandler>();
        Engine.PlaceRoot<UnitStatusDisplay>();
        Canvas canvas = CodeUIBuilder.CreateCanvas(null, "BattleHud", 10);

        // Each entry as TurnEntry finds its parts: ContentWrapper (its background) and under it
        // OffsetContainer/Name, Action, TickText and Sprite.
        RectTransform turns = CodeUIBuilder.CreateRect(canvas.transform, "TurnsList");
        CodeUIBuilder.StackChildren(turns, 4f, 56f);
        var entries = new GameObject[TurnEntryCount];
        for (int i = 0; i < entries.Length; i++)
        {
            RectTransform entry = CodeUIBuilder.CreateRect(turns, "TurnEntry" + i);
            Image wrapper = CodeUIBuilder.CreatePanel(entry, "ContentWrapper", Color.white);
            RectTransform offset = CodeUIBuilder.CreateRect(wrapper.transform, "OffsetContainer");
            foreach (string text in new[] { "Name", "Action", "TickText" })
                CodeUIBuilder.CreateText(offset, text, "", 22f, Color.white, TextAlignmentOptions.Left);
            CodeUIBuilder.CreatePanel(offset, "Sprite", Color.white, false);
            entries[i] = entry.gameObject;
            entry.gameObject.AddComponent<TurnEntry>();
        }
        CodeUIBuilder.Wire(view, "turnEntries", entries);

        // The prompt hides its root, not itself, so it keeps watching the target cursor.
        RectTransform prompt = CodeUIBuilder.CreateRect(canvas.transform, "MultiTargetPrompt");
        RectTransform promptRoot = CodeUIBuilder.CreateRect(prompt, "TargetAllPrompt");
        var targetAll = prompt.gameObject.AddComponent<MultiTargetPrompt>();
        CodeUIBuilder.Wire(targetAll, "root", promptRoot.gameObject);
        CodeUIBuilder.Wire(targetAll, "promptIcon", CodeUIBuilder.CreatePanel(promptRoot, "Icon", Color.white, false));

        // The inspect menu finds its panels by type and its tooltip and metadata parts by name.
        RectTransform inspect = CodeUIBuilder.CreateRect(canvas.transform, "BattleInspectMenu");
        CodeUIBuilder.CreateRect(inspect, "CoreStats").gameObject.AddComponent<CoreStatsPanel>();
        CodeUIBuilder.CreateRect(inspect, "Passives").gameObject.AddComponent<PassivesPanel>();
        RectTransform statuses = CodeUIBuilder.CreateRect(inspect, "Statuses");
        CodeUIBuilder.StackChildren(statuses, 2f, 34f);
        var statusPanel = statuses.gameObject.AddComponent<StatusesPanel>();
        RectTransform templates = CodeUIBuilder.CreateRect(inspect, "Templates");
        templates.gameObject.SetActive(false);
        RectTransform row = CodeUIBuilder.CreateRect(templates, "Status");
        CodeUIBuilder.CreateText(row, "Name", "", 24f, Color.white, TextAlignmentOptions.Left);
        CodeUIBuilder.CreateText(row, "Value", "", 24f, Color.white, TextAlignmentOptions.Right);
        row.gameObject.AddComponent<FieldMenuTooltipTarget>();
        CodeUIBuilder.Wire(statusPanel, "statusContentRoot", statuses);
        CodeUIBuilder.Wire(statusPanel, "statusEntryPrefab", row.gameObject);
        CodeUIBuilder.CreatePanel(inspect, "Tooltip", Color.clear).gameObject.AddComponent<AdvancedTextDisplayer>();
        CodeUIBuilder.CreateRect(inspect, "MetaData");
        // The status display reads the menu as shown while its object is active.
        inspect.gameObject.AddComponent<SmoothScaler>().DeactivateWhenHidden = true;
        inspect.gameObject.AddComponent<BattleInspectMenu>();

        // The actor the blank prefab carries gets its status-icon entry (a background sprite, the
        // "Icon" sprite and the "Stacks" turn count), which the cursor hovers, and the outline
        // pulse on its sprite.
        GameObject iconEntry = Engine.Prefab("EffectIconEntry", typeof(SpriteRenderer));
        new GameObject("Icon", typeof(SpriteRenderer)).transform.SetParent(iconEntry.transform, false);
        new GameObject("Stacks", typeof(TextMeshProUGUI)).transform.SetParent(iconEntry.transform, false);
        foreach (string name in new[] { "playerActorPrefab", "enemyActorPrefab" })
        {
            GameObject prefab = stage.transform.Find(name).gameObject;
            // Each prefab carries its side's actor (a party member's holds the command menu anchor).
            BattleActor actor = name == "playerActorPrefab" ? prefab.GetComponent<BattlePlayerActor>() : prefab.GetComponent<BattleEnemyActor>();
            CodeUIBuilder.Wire(actor, "effectIconEntryPrefab", iconEntry);
            CodeUIBuilder.Wire(prefab.AddComponent<OutlinePulseController>(), "_renderer", actor.spriteRenderer);
        }
        numbers.transform.Find("digitPrefab").gameObject.AddComponent<DigitBounce>();
    }

    /// <summary>Button sizes and spacing of the battle's menus, in HUD canvas units.</summary>
    private static readonly Vector2 CommandSize = new Vector2(180f, 44f);

    /// <summary>
    /// The battle's menus as the scene joins them to the view, on a world-space canvas the HUD camera
    /// (the scene's camera) draws: the fingers manager the command buttons point with, the command
    /// menu joined to the real controller (ATTACK, ABILITY, ITEM and DEF in the column that Up and
    /// Down walk; ROW, STALL and PASS beside it), the ability and item list with its entry prefabs,
    /// and the rewards panel's continue button, whose click goes on with the controller's victory
    /// flow. The menus and the panel start hidden; the view shows them.
    /// </summary>
    private static void PlaceBattleMenus(BattleView view, BattleController controller, Camera camera)
    {
        Canvas canvas = CodeUIBuilder.CreateCanvas(view.transform, "HudCanvas", 10);
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = camera;
        canvas.transform.localScale = new Vector3(0.01f, 0.01f, 1f);
        ((RectTransform)canvas.transform).sizeDelta = CodeUIBuilder.ReferenceResolution;

        var fingers = CodeUIBuilder.CreateRect(canvas.transform, "BattleFingers").gameObject.AddComponent<BattleFingersManager>();
        CodeUIBuilder.Wire(view, "battleFingers", fingers);

        RectTransform menuRoot = HiddenPanel(canvas, "CommandMenu");
        var menu = menuRoot.gameObject.AddComponent<CommandMenu>();
        CodeUIBuilder.Wire(menu, "battleController", controller);
        CodeUIBuilder.Wire(menu, "fingerManager", fingers);
        var commands = new (string field, string label, float x, float y)[]
        {
            ("attackButton", "ATTACK", 0f, 0f), ("abilityButton", "ABILITY", 0f, -1f), ("itemButton", "ITEM", 0f, -2f),
            ("defendButton", "DEF", 0f, -3f), ("rowButton", "ROW", 1f, 0f), ("stallButton", "STALL", 1f, -1f),
            ("passTurnButton", "PASS", 1f, -2f),
        };
        foreach (var (field, label, x, y) in commands)
        {
            Button button = LabelledButton(menuRoot, field, label, new Vector2(x * CommandSize.x, y * CommandSize.y));
            button.gameObject.AddComponent<CommandButton>();
            CodeUIBuilder.Wire(menu, field, button);
        }
        CodeUIBuilder.Wire(view, "commandMenu", menuRoot);

        RectTransform listRoot = HiddenPanel(canvas, "CommandListMenu");
        CodeUIBuilder.Place(listRoot, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(520f, 320f));
        var list = listRoot.gameObject.AddComponent<CommandListMenu>();
        RectTransform entries = CodeUIBuilder.CreateRect(listRoot, "Entries");
        CodeUIBuilder.Stretch(entries);
        CodeUIBuilder.StackChildren(entries, 4f, CommandSize.y);
        var scroll = listRoot.gameObject.AddComponent<ScrollRect>();
        scroll.content = entries;
        scroll.viewport = listRoot;
        CodeUIBuilder.Wire(list, "entriesContainer", entries);
        CodeUIBuilder.Wire(list, "scrollRect", scroll);
        CodeUIBuilder.Wire(list, "abilityEntryPrefab", Engine.Prefab("AbilityEntry", typeof(RectTransform), typeof(BattleAbilityListMenuEntry)));
        CodeUIBuilder.Wire(list, "itemEntryPrefab", Engine.Prefab("ItemEntry", typeof(RectTransform), typeof(BattleItemListMenuEntry)));
        CodeUIBuilder.Wire(view, "commandListMenu", listRoot);

        RectTransform victory = HiddenPanel(canvas, "VictoryPanel");
        Button next = LabelledButton(victory, "VictoryContinueButton", "CONTINUE", new Vector2(0f, -400f));
        next.onClick.AddListener(controller.PostVictoryFlow);
        CodeUIBuilder.Wire(view, "victoryPanel", victory);
        CodeUIBuilder.Wire(view, "victoryContinueButton", next.gameObject);
    }

    /// <summary>A panel that eases in and out with its input, built hidden.</summary>
    private static RectTransform HiddenPanel(Canvas canvas, string name)
    {
        RectTransform panel = CodeUIBuilder.CreateRect(canvas.transform, name);
        panel.gameObject.AddComponent<CanvasGroup>().interactable = false;
        panel.gameObject.AddComponent<SmoothScaler>();
        panel.localScale = Vector3.zero;
        return panel;
    }

    /// <summary>A UI button with its label, at <paramref name="position"/> in its parent.</summary>
    private static Button LabelledButton(RectTransform parent, string name, string label, Vector2 position)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        CodeUIBuilder.Place((RectTransform)go.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 1f), position, CommandSize);
        CodeUIBuilder.Stretch(CodeUIBuilder.CreateText(go.transform, "Label", label, 28f, Color.white, TextAlignmentOptions.Left).rectTransform);
        CodeUIBuilder.MakeSelectable(go);
        return go.GetComponent<Button>();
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
