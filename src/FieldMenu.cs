using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The party menu: main buttons on the left, the party's cards beside them, and the page of the
/// current state (status, jobs, equipment, items, config, a sigil pick) on the right, over a tooltip
/// strip. Pages that need a member first ask for one from the cards. The menu builds itself on first
/// wake and is closed by being switched off, so "open" is simply its object being active.
/// </summary>
public class FieldMenu : MonoBehaviour
{
    public enum FieldMenuState
    {
        Main,
        Status,
        Passives,
        Equipment,
        Jobs,
        Abilities,
        PickSigil,
        Items,
        Config
    }

    private const int SortingOrder = 600;
    private static readonly Color ButtonColor = new Color(0.13f, 0.13f, 0.17f, 0.96f);
    private static readonly Color ButtonHighlight = new Color(0.85f, 0.68f, 0.25f, 1f);
    private static readonly Color DimmedTint = new Color(0.5f, 0.5f, 0.5f, 1f);

    /// <summary>The main buttons in column order: object name, label, and the state each opens.</summary>
    private static readonly (string name, string label, FieldMenuState state)[] MainButtons =
    {
        ("Status", "Status", FieldMenuState.Status),
        ("Jobs", "Jobs", FieldMenuState.Jobs),
        ("Equipment", "Equip", FieldMenuState.Equipment),
        ("Items", "Items", FieldMenuState.Items),
        ("Config", "Config", FieldMenuState.Config),
    };

    /// <summary>The main buttons beside the party list, which the menu dims as a set.</summary>
    public class MainButtonSet
    {
        /// <summary>
        /// Dimmed not for a set time but for as long as a page is open or waits for a member; the
        /// button of that page stays lit. Dimmed buttons still switch pages.
        /// </summary>
        public readonly List<Button> indefinitelyDimmableButtons = new List<Button>();

        public void Dim(FieldMenuState? lit)
        {
            foreach (Button button in indefinitelyDimmableButtons)
            {
                ColorBlock colors = button.colors;
                colors.normalColor = lit == null || TryGetMainButtonState(button.name, out FieldMenuState state) && state == lit
                    ? Color.white : DimmedTint;
                button.colors = colors;
            }
        }
    }

    /// <summary>The menu the game opens; set by the menu that opened last.</summary>
    public static FieldMenu Instance { get; set; }

    // Built in code at wake, so none of these is scene data.
    [NonSerialized] public FieldMenuPartyList partyList;
    [NonSerialized] public TMP_Text destinationText;
    public FieldMenuState currentState;
    /// <summary>The state waiting for a member to be picked, if any.</summary>
    public FieldMenuState? pendingState;
    [NonSerialized] public FieldMenuPartyEntry selectedEntry;
    public readonly MainButtonSet PartiesList = new MainButtonSet();
    /// <summary>The split push's member selection while it is open over the main screen, otherwise null.</summary>
    [NonSerialized] public MonoBehaviour splitPushCharacterSelection;

    [SerializeField] private StatePanelBinding[] statePanels;

    /// <summary>The main column: a FieldMenuMainButton per page, then Exit.</summary>
    private readonly List<MonoBehaviour> mainButtons = new List<MonoBehaviour>();
    private CodeUIButton exitButton;
    private bool exitArmed;
    private AdvancedTextDisplayer tooltip;
    private GameObject metaData;
    private TMP_Text levelUpBanner;
    private PostVictoryContinueButton continueButton;
    private RectTransform sigilChoices;
    private readonly List<CodeUIButton> sigilButtons = new List<CodeUIButton>();
    private GameObject backdrop;
    private RenderTexture backdropTexture;
    private bool focusPushed;
    private bool startSession;

    /// <summary>True for the read-only copy the battle pause menu shows.</summary>
    public bool IsInspectCopy { get; internal set; }
    /// <summary>Nothing can be changed: no points spent, no gear or jobs swapped.</summary>
    public bool IsReadOnlyInspect => IsInspectCopy;
    /// <summary>Opened by an event (the inn) to change jobs.</summary>
    public bool IsJobSwitchSession { get; private set; }
    /// <summary>Opened by an event to spend one member's stat points.</summary>
    public bool IsStatAllocationSession { get; private set; }
    /// <summary>The stat points prompt is up: points wait to be spent on the core stat rows.</summary>
    public bool IsLevelUpPanelActive { get; private set; }
    /// <summary>A tutorial tip owns the screen, so hovering the menu shows nothing.</summary>
    public bool IsHoverBlocked => TutorialTips.BlocksInput;

    /// <summary>This is the battle's menu, up after a won battle for the level-ups.</summary>
    public bool IsVictoryFlowActive =>
        gameObject.activeInHierarchy && BattleController.Instance != null
        && BattleController.Instance.fieldMenu == this && !BattleController.Instance.battleInProgress;

    /// <summary>The run whose party the menu shows.</summary>
    public ExpeditionState Expedition => ExpeditionState.Instance;
    public FieldMenuSubPanel EquipmentScreen => GetPanel<EquipmentPanel>(FieldMenuState.Equipment);
    public FieldMenuSubPanel ItemsScreen => GetPanel<ItemsPanel>(FieldMenuState.Items);

    /// <summary>Jobs can be changed at the start of a run, on recruiting and at the inn.</summary>
    public bool CanChangeJobs => !IsReadOnlyInspect && (startSession || IsJobSwitchSession);

    /// <summary>The field menu the UI element belongs to, or null outside one.</summary>
    public static FieldMenu For(MonoBehaviour element) =>
        element != null ? element.GetComponentInParent<FieldMenu>(true) : null;

    /// <summary>The state a main button opens, found by the button's object name.</summary>
    public static bool TryGetMainButtonState(string buttonName, out FieldMenuState state)
    {
        foreach (var button in MainButtons)
        {
            if (button.name != buttonName) continue;
            state = button.state;
            return true;
        }
        state = FieldMenuState.Main;
        return false;
    }

    private void Awake()
    {
        if (Instance == null && !IsInspectCopy) Instance = this;
        Build();
        if (!IsInspectCopy) gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        ScreenSnapshotBlur.DestroyRuntimeObject(ref backdrop);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref backdropTexture);
    }

    // ---- building --------------------------------------------------------------------------

    private void Build()
    {
        Canvas canvas = CodeUIBuilder.CreateCanvas(transform, "FieldMenuCanvas", SortingOrder);
        CodeUIBuilder.AddHoverBlocker(CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", new Color(0f, 0f, 0f, 0.85f)));
        RectTransform templates = CodeUIBuilder.CreateRect(transform, "Templates");
        templates.gameObject.SetActive(false);

        // The pointer a hovered entry shows beside itself, for this menu's entries and other screens' alike.
        RectTransform pointer = CodeUIBuilder.CreateRect(templates, "Pointer");
        pointer.sizeDelta = new Vector2(32f, 32f);
        CodeUIBuilder.CreatePanel(pointer, "Arrow", ButtonHighlight);
        pointer.gameObject.AddComponent<FieldMenuPointer>();
        CodeUIBuilder.Wire(gameObject.AddComponent<FieldMenuPointerManager>(), "pointerPrefab", pointer.gameObject);

        RectTransform column = Area(canvas.transform, "MainButtons", new Vector2(0f, 0.16f), new Vector2(0.18f, 1f));
        CodeUIBuilder.StackChildren(column, 8f, 64f);
        foreach (var entry in MainButtons)
            mainButtons.Add(MainButton(column, entry.name, entry.label, entry.state));
        // Exit takes its question back when the hover leaves, so it stays a code button.
        exitButton = CodeUIBuilder.CreateButton(column, "Exit", "Main Menu", new Vector2(0f, 64f), 30f, ButtonColor, ButtonHighlight, Color.white, OnExitClicked);
        exitButton.Unhovered = DisarmExit;
        Dimmable(exitButton.gameObject);
        mainButtons.Add(exitButton);

        RectTransform partyArea = Area(canvas.transform, "PartyList", new Vector2(0.18f, 0.16f), new Vector2(0.45f, 1f));
        Canvas partyCanvas = partyArea.gameObject.AddComponent<Canvas>();
        partyList = partyArea.gameObject.AddComponent<FieldMenuPartyList>();
        partyList.rootCanvas = partyCanvas;
        partyList.contentArea = Area(partyArea, "Content", Vector2.zero, Vector2.one);
        var entryTemplate = new GameObject("PartyEntry", typeof(RectTransform));
        entryTemplate.transform.SetParent(templates, false);
        entryTemplate.AddComponent<FieldMenuPartyEntry>();
        CodeUIBuilder.Wire(partyList, "partyEntryPrefab", entryTemplate);

        RectTransform info = Area(canvas.transform, "InfoBar", new Vector2(0.18f, 0f), new Vector2(1f, 0.16f));
        tooltip = CodeUIBuilder.CreatePanel(info, "Tooltip", new Color(1f, 1f, 1f, 0.05f)).gameObject.AddComponent<AdvancedTextDisplayer>();
        metaData = CodeUIBuilder.CreateRect(info, "MetaData").gameObject;
        CodeUIBuilder.Stretch((RectTransform)metaData.transform);
        destinationText = CodeUIBuilder.CreateText(metaData.transform, "Destination", "", 28f, Color.white, TextAlignmentOptions.Left);
        CodeUIBuilder.Stretch(destinationText.rectTransform);
        TextMeshProUGUI gold = CodeUIBuilder.CreateText(metaData.transform, "Gold", "", 28f, new Color(1f, 0.82f, 0.2f, 1f), TextAlignmentOptions.Right);
        CodeUIBuilder.Stretch(gold.rectTransform);
        gold.gameObject.AddComponent<GoldCounterUI>();

        statePanels = new[]
        {
            Bind(FieldMenuState.Status, BuildStatusPage(canvas.transform, templates)),
            Bind(FieldMenuState.Jobs, BuildJobsPage(canvas.transform, templates)),
            Bind(FieldMenuState.Equipment, Page<EquipmentPanel>(canvas.transform, "EquipmentPanel")),
            Bind(FieldMenuState.Items, BuildItemsPage(canvas.transform)),
            Bind(FieldMenuState.Config, BuildConfigPage(canvas.transform)),
            Bind(FieldMenuState.PickSigil, BuildSigilPage(canvas.transform)),
        };

        // The battle's own prompt, which moves the victory flow on by itself on a click or Confirm.
        RectTransform prompt = CodeUIBuilder.CreateRect(canvas.transform, "ContinueButton");
        CodeUIBuilder.Place(prompt, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-32f, 32f), new Vector2(260f, 64f));
        continueButton = prompt.gameObject.AddComponent<PostVictoryContinueButton>();
        prompt.gameObject.SetActive(false);
    }

    /// <summary>
    /// A page's button: its Button opens the page when clicked, and the FieldMenuMainButton on it
    /// shows the pointer while hovered, clicks on Confirm while selected and tints it while the page
    /// waits for a member.
    /// </summary>
    private FieldMenuMainButton MainButton(Transform parent, string name, string label, FieldMenuState state)
    {
        Image image = CodeUIBuilder.CreatePanel(parent, name, ButtonColor, false, true);
        image.rectTransform.sizeDelta = new Vector2(0f, 64f);
        CodeUIBuilder.Stretch(CodeUIBuilder.CreateText(image.transform, "Label", label, 30f, Color.white, TextAlignmentOptions.Center).rectTransform);
        Dimmable(image.gameObject).onClick.AddListener(() => OnMainButton(state));
        CodeUIBuilder.MakeSelectable(image.gameObject);
        return image.gameObject.AddComponent<FieldMenuMainButton>();
    }

    /// <summary>A Button whose colours the set dims; moves stay with the cursor navigator.</summary>
    private Button Dimmable(GameObject go)
    {
        Button button = go.AddComponent<Button>();
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        PartiesList.indefinitelyDimmableButtons.Add(button);
        return button;
    }

    private static RectTransform Area(Transform parent, string name, Vector2 min, Vector2 max)
    {
        RectTransform rect = CodeUIBuilder.CreateRect(parent, name);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = new Vector2(16f, 16f);
        rect.offsetMax = new Vector2(-16f, -16f);
        return rect;
    }

    private static StatePanelBinding Bind(FieldMenuState state, FieldMenuSubPanel panel) =>
        new StatePanelBinding { state = state, panels = new[] { panel } };

    /// <summary>A page object, built switched off so its parts wake only once it first shows.</summary>
    private static T Page<T>(Transform parent, string name, Action<RectTransform> buildChildren = null) where T : FieldMenuSubPanel
    {
        RectTransform rect = CodeUIBuilder.CreateRect(parent, name);
        rect.gameObject.SetActive(false);
        buildChildren?.Invoke(rect);
        T page = rect.gameObject.AddComponent<T>();
        page.Layout();
        return page;
    }

    private FieldMenuSubPanel BuildStatusPage(Transform parent, Transform templates)
    {
        return Page<FieldMenuSubPanelBottom>(parent, "StatusPage", page =>
        {
            Area(page, "CoreStats", new Vector2(0f, 0.45f), new Vector2(0.48f, 0.9f)).gameObject.AddComponent<CoreStatsPanel>();
            Area(page, "Passives", Vector2.zero, new Vector2(0.48f, 0.42f)).gameObject.AddComponent<PassivesPanel>();
            Area(page, "DerivedStats", new Vector2(0.52f, 0.3f), Vector2.one).gameObject.AddComponent<DerivedStatsPanel>();
            RectTransform statuses = Area(page, "Statuses", new Vector2(0.52f, 0f), new Vector2(1f, 0.27f));
            CodeUIBuilder.StackChildren(statuses, 2f, 34f);
            var panel = statuses.gameObject.AddComponent<StatusesPanel>();
            Image row = CoreStatsPanel.CreateRow(templates, "Status", new Color(1f, 1f, 1f, 0.04f), out _, out _);
            CodeUIBuilder.CreatePanel(row.transform, "Background", Color.clear).transform.SetSiblingIndex(0);
            row.gameObject.AddComponent<FieldMenuTooltipTarget>();
            row.gameObject.SetActive(true);
            CodeUIBuilder.Wire(panel, "statusContentRoot", statuses);
            CodeUIBuilder.Wire(panel, "statusEntryPrefab", row.gameObject);
            levelUpBanner = CodeUIBuilder.CreateText(page, "LevelUpBanner", "", 30f, ButtonHighlight, TextAlignmentOptions.Center);
            CodeUIBuilder.Place(levelUpBanner.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(900f, 48f));
            levelUpBanner.gameObject.SetActive(false);
        });
    }

    private static FieldMenuSubPanel BuildJobsPage(Transform parent, Transform templates)
    {
        RectTransform jobs = null, sigils = null;
        AdvancedTextDisplayer info = null;
        JobsPanel panel = Page<JobsPanel>(parent, "JobsPanel", page =>
        {
            jobs = Area(page, "Jobs", new Vector2(0f, 0.35f), new Vector2(0.48f, 1f));
            sigils = Area(page, "Sigils", new Vector2(0.52f, 0.35f), Vector2.one);
            CodeUIBuilder.StackChildren(jobs, 6f, 52f);
            CodeUIBuilder.StackChildren(sigils, 4f, 40f);
            info = CodeUIBuilder.CreatePanel(Area(page, "JobInfo", Vector2.zero, new Vector2(1f, 0.32f)), "Box",
                new Color(1f, 1f, 1f, 0.05f)).gameObject.AddComponent<AdvancedTextDisplayer>();
        });
        CodeUIBuilder.Wire(panel, "jobContentRoot", jobs);
        CodeUIBuilder.Wire(panel, "sigilContentRoot", sigils);
        CodeUIBuilder.Wire(panel, "jobEntryPrefab", EntryTemplate(templates, "JobEntry", 52f));
        CodeUIBuilder.Wire(panel, "sigilEntryPrefab", EntryTemplate(templates, "SigilEntry", 40f));
        CodeUIBuilder.Wire(panel, "jobInfoDisplayer", info);
        return panel;
    }

    /// <summary>A blank row the jobs page copies and fills in.</summary>
    private static GameObject EntryTemplate(Transform templates, string name, float height)
    {
        Image row = CodeUIBuilder.CreatePanel(templates, name, Color.clear, false, true);
        row.rectTransform.sizeDelta = new Vector2(0f, height);
        return row.gameObject;
    }

    /// <summary>
    /// Tab contents under "ItemTabs" and the tab buttons under "Buttons", both named "Consumables",
    /// "Equipment" and "Key Items", which is how the items page finds them.
    /// </summary>
    private static FieldMenuSubPanel BuildItemsPage(Transform parent)
    {
        return Page<ItemsPanel>(parent, "ItemsPanel", page =>
        {
            RectTransform tabs = Area(page, "ItemTabs", Vector2.zero, new Vector2(1f, 0.88f));
            RectTransform buttons = Area(page, "Buttons", new Vector2(0f, 0.88f), Vector2.one);
            string[] names = { "Consumables", "Equipment", "Key Items" };
            for (int i = 0; i < names.Length; i++)
            {
                CodeUIBuilder.Stretch(CodeUIBuilder.CreateRect(tabs, names[i]));
                Image tab = CodeUIBuilder.CreatePanel(buttons, names[i], ButtonColor, false, true);
                CodeUIBuilder.Place(tab.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(i * 280f, 0f), new Vector2(260f, 56f));
                tab.gameObject.AddComponent<Button>();
                CodeUIBuilder.Stretch(CodeUIBuilder.CreateText(tab.transform, "Label", names[i], 26f, Color.white, TextAlignmentOptions.Center).rectTransform);
            }
        });
    }

    private static FieldMenuSubPanel BuildConfigPage(Transform parent)
    {
        return Page<ConfigPanel>(parent, "ConfigPanel", page =>
        {
            RectTransform header = CodeUIBuilder.CreateRect(page, "Header");
            CodeUIBuilder.Place(header, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(900f, 64f));
            CodeUIBuilder.Stretch(CodeUIBuilder.CreateText(header, "Title", "CONFIG", 44f, Color.white, TextAlignmentOptions.Center).rectTransform);
        });
    }

    private FieldMenuSubPanel BuildSigilPage(Transform parent)
    {
        return Page<FieldMenuSubPanelBottom>(parent, "SigilPickPage", page =>
        {
            TextMeshProUGUI title = CodeUIBuilder.CreateText(page, "Title", "Choose a sigil to learn", 34f, Color.white, TextAlignmentOptions.Center);
            CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(900f, 56f));
            sigilChoices = Area(page, "Choices", Vector2.zero, new Vector2(1f, 0.85f));
            CodeUIBuilder.StackChildren(sigilChoices, 8f, 64f);
        });
    }

    // ---- opening and closing ----------------------------------------------------------------

    public void Open()
    {
        if (!IsInspectCopy) Instance = this;
        gameObject.SetActive(true);
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (!focusPushed && navigator != null)
        {
            navigator.PushFocus(this);
            focusPushed = true;
        }
        foreach (MonoBehaviour button in mainButtons)
            button.gameObject.SetActive(!IsInspectCopy || TryGetMainButtonState(button.name, out FieldMenuState state) && state.RequiresSelectedUnit());
        ExpeditionState run = ExpeditionState.Instance;
        destinationText.text = run != null ? $"Floor {run.currentFloorNumber}" : "";
        partyList.Refresh();
        SetState(FieldMenuState.Main);
        UiSounds.Open();
    }

    public void Close()
    {
        if (!gameObject.activeSelf) return;
        if (focusPushed && FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
        focusPushed = false;
        pendingState = null;
        selectedEntry = null;
        startSession = false;
        IsJobSwitchSession = false;
        IsStatAllocationSession = false;
        IsLevelUpPanelActive = false;
        DisarmExit();
        ScreenSnapshotBlur.DestroyRuntimeObject(ref backdrop);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref backdropTexture);
        gameObject.SetActive(false);
        UiSounds.Close();
    }

    /// <summary>Blurs the map behind the menu, captured at the end of this frame, before the menu opens over it.</summary>
    public IEnumerator PrepareSlayMapBlurBackdrop()
    {
        yield return new WaitForEndOfFrame();
        ScreenSnapshotBlur.DestroyRuntimeObject(ref backdrop);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref backdropTexture);
        backdropTexture = ScreenSnapshotBlur.CaptureCameraView(Camera.main, "Field Menu Map Blur");
        if (backdropTexture == null) yield break;
        backdropTexture = ScreenSnapshotBlur.BakeBlur(backdropTexture, 5f);
        backdrop = ScreenSnapshotBlur.CreateSnapshotCanvas("Field Menu Map Blur", SortingOrder - 1, backdropTexture, true, true);
    }

    /// <summary>Opens for an event (the inn) to change jobs: pick a member, then their jobs.</summary>
    public void OpenJobSwitchSession()
    {
        IsJobSwitchSession = true;
        Open();
        OnMenuStateRequested(FieldMenuState.Jobs);
    }

    /// <summary>Opens for an event on one member's status, with their unspent points to place.</summary>
    public void OpenStatAllocationSession(PartyMember member)
    {
        IsStatAllocationSession = true;
        Open();
        EmulateClickPartyMember(member);
        OnMenuStateRequested(FieldMenuState.Status);
        if (member.UnspentStatPoints > 0) OnNotAllStatsPutIn();
    }

    // ---- states ------------------------------------------------------------------------------

    /// <summary>
    /// Goes to a state; one that needs a member and has none first asks for one. At the start of a
    /// run (<paramref name="isStart"/>) the menu also allows job changes until it closes.
    /// </summary>
    public void OnMenuStateRequested(FieldMenuState state, bool isStart = false)
    {
        if (isStart) startSession = true;
        if (state.RequiresSelectedUnit() && selectedEntry == null)
        {
            pendingState = state;
            PartiesList.Dim(state);
            ShowTooltip("Choose a party member.");
            Focus(partyList.GetEntries().Cast<MonoBehaviour>(), partyList.GetEntries().FirstOrDefault());
            return;
        }
        SetState(state);
    }

    public T GetPanel<T>(FieldMenuState state) where T : Component
    {
        foreach (StatePanelBinding binding in statePanels)
        {
            if (binding.state != state) continue;
            foreach (FieldMenuSubPanel panel in binding.panels)
            {
                T found = panel.GetComponentInChildren<T>(true);
                if (found != null) return found;
            }
        }
        return null;
    }

    public FieldMenuPartyEntry GetSelectedEntry() => selectedEntry;

    /// <summary>Picks the member's card as if it had been clicked, without changing the page.</summary>
    public void EmulateClickPartyMember(PartyMember member)
    {
        FieldMenuPartyEntry entry = EntryFor(member);
        if (entry == null)
        {
            partyList.Refresh();
            entry = EntryFor(member);
        }
        Select(entry);
    }

    /// <summary>Switches the shown member in place, e.g. from one level-up to the next.</summary>
    public void ShowUnitInstantly(PartyMember member)
    {
        EmulateClickPartyMember(member);
        if (currentState.RequiresSelectedUnit() && currentState != FieldMenuState.PickSigil) SetState(currentState);
    }

    /// <summary>A card was clicked: it answers a pending state, or opens the member's status.</summary>
    public void OnPartyEntryClicked(FieldMenuPartyEntry entry)
    {
        if (IsVictoryFlowActive) return;
        Select(entry);
        FieldMenuState target = pendingState ?? (currentState == FieldMenuState.Main ? FieldMenuState.Status : currentState);
        SetState(target);
    }

    private void Select(FieldMenuPartyEntry entry)
    {
        selectedEntry = entry;
        if (partyList.rootCanvas != null) partyList.rootCanvas.enabled = true;
    }

    private FieldMenuPartyEntry EntryFor(PartyMember member) =>
        partyList.GetEntries().FirstOrDefault(e => e != null && e.partyMember == member);

    private void SetState(FieldMenuState state)
    {
        pendingState = null;
        currentState = state;
        IsLevelUpPanelActive = false;
        levelUpBanner.gameObject.SetActive(false);
        continueButton.gameObject.SetActive(false);
        if (!state.RequiresSelectedUnit()) selectedEntry = null;

        bool coversParty = false;
        foreach (StatePanelBinding binding in statePanels)
        {
            foreach (FieldMenuSubPanel panel in binding.panels)
            {
                bool show = binding.state == state;
                panel.gameObject.SetActive(show);
                coversParty |= show && panel.CoversPartyList;
            }
        }
        ArrangeParty(coversParty);

        PartyMember member = selectedEntry?.partyMember;
        switch (state)
        {
            case FieldMenuState.Main:
                // The cards and the hover spots on them.
                Focus(mainButtons.Where(b => b.gameObject.activeSelf).Concat(partyList.GetEntries())
                    .Concat(partyList.GetEntries().SelectMany(e => e.GetComponentsInChildren<PartyMemberTooltipBase>(false))), mainButtons[0]);
                TutorialTips.OnPartyMenuMain(this);
                break;
            case FieldMenuState.Status:
                ShowStatus(member);
                break;
            case FieldMenuState.Jobs:
                GetPanel<JobsPanel>(state).ShowJobs(member);
                break;
            case FieldMenuState.Equipment:
                GetPanel<EquipmentPanel>(state).ShowEquipmentFor(member);
                break;
            case FieldMenuState.Items:
                GetPanel<ItemsPanel>(state).ShowItems();
                break;
            case FieldMenuState.Config:
                GetPanel<ConfigPanel>(state).FocusSoundSettings();
                break;
        }
        PartiesList.Dim(state == FieldMenuState.Main ? (FieldMenuState?)null : state);
        ShowMetaData();
    }

    /// <summary>All cards in their slots on the main screen; only the picked card, lifted to the top, on a member's page.</summary>
    private void ArrangeParty(bool hidden)
    {
        partyList.gameObject.SetActive(!hidden);
        if (hidden) return;
        if (selectedEntry == null)
        {
            partyList.ShowAllEntries();
            foreach (FieldMenuPartyEntry entry in partyList.GetEntries()) entry.LerpToPosition(partyList.GetTargetPositionForEntry(entry));
        }
        else
        {
            partyList.HideUnselectedEntries(selectedEntry);
            selectedEntry.LerpToPosition(Vector2.zero);
        }
    }

    private void ShowStatus(PartyMember member)
    {
        var core = GetPanel<CoreStatsPanel>(FieldMenuState.Status);
        core.DisplayCoreStats(member, null);
        GetPanel<DerivedStatsPanel>(FieldMenuState.Status).DisplayDerivedStats(member);
        GetPanel<PassivesPanel>(FieldMenuState.Status).DisplayPassives(member, true);
        GetPanel<StatusesPanel>(FieldMenuState.Status).DisplayStatuses(member);
        selectedEntry.RefreshVitals();
        var page = GetPanel<FieldMenuSubPanelBottom>(FieldMenuState.Status);
        // One target per row: a row can carry a tooltip target beside its entry.
        Focus(page.GetComponentsInChildren<MonoBehaviour>(false).Where(b => b is IHoverTarget && HoverTargetUtils.GetHoverTarget(b.gameObject) == b),
            core.Entries.FirstOrDefault());
    }

    private void OnMainButton(FieldMenuState state)
    {
        UiSounds.Confirm();
        OnMenuStateRequested(state);
    }

    /// <summary>The first press only asks; a second press while asking saves the run and leaves for the title screen.</summary>
    private void OnExitClicked()
    {
        if (!exitArmed)
        {
            exitArmed = true;
            exitButton.Label.text = "Confirm?";
            return;
        }
        RunSaveService.Save();
        Close();
        RunLauncher.ReturnToMainMenu();
    }

    private void DisarmExit()
    {
        exitArmed = false;
        exitButton.Label.text = "Main Menu";
    }

    /// <summary>
    /// Changes the member's job when jobs may change here; anywhere else the jobs page says where
    /// they can be changed.
    /// </summary>
    public bool ChangeJob(PartyMember member, JobInstance job)
    {
        JobsPanel jobs = GetPanel<JobsPanel>(FieldMenuState.Jobs);
        if (!CanChangeJobs)
        {
            UiSounds.Error();
            jobs.ShowInnOnlyNotice();
            return false;
        }
        member.currentJob = job;
        member.RecalculateDerivedStats();
        UiSounds.Confirm();
        jobs.RefreshEquippedJob(member);
        EntryFor(member)?.SetMember(member);
        return true;
    }

    // ---- level-ups and sigils -----------------------------------------------------------------

    /// <summary>Stat points wait: the prompt shows and the cursor goes to the core stat rows.</summary>
    public void OnNotAllStatsPutIn()
    {
        PartyMember member = selectedEntry?.partyMember;
        IsLevelUpPanelActive = true;
        continueButton.gameObject.SetActive(false);
        levelUpBanner.gameObject.SetActive(true);
        levelUpBanner.text = $"{member?.Name}: {member?.UnspentStatPoints} stat points to spend";
        var core = GetPanel<CoreStatsPanel>(FieldMenuState.Status);
        Focus(core.Entries, core.Entries.FirstOrDefault());
        TutorialTips.OnStatPointsToSpend();
    }

    /// <summary>The points are placed: an event's allocation ends, and after a battle Continue comes up.</summary>
    public void OnAllStatsPutIn()
    {
        IsLevelUpPanelActive = false;
        levelUpBanner.gameObject.SetActive(false);
        if (IsStatAllocationSession)
        {
            Close();
            return;
        }
        if (!IsVictoryFlowActive) return;
        // Nothing else takes the cursor while the prompt waits.
        Focus(new MonoBehaviour[0], null);
        StartCoroutine(ShowContinueNextFrame());
    }

    /// <summary>
    /// Up from the next frame, so the Confirm that placed the last point or picked the sigil does
    /// not also press it.
    /// </summary>
    private IEnumerator ShowContinueNextFrame()
    {
        yield return null;
        if (IsVictoryFlowActive && !IsLevelUpPanelActive && currentState == FieldMenuState.Status)
            continueButton.gameObject.SetActive(true);
    }

    /// <summary>A job level-up: the member learns one of <paramref name="sigilIds"/>, then their status shows.</summary>
    public void ShowSigilPick(PartyMember member, List<string> sigilIds)
    {
        EmulateClickPartyMember(member);
        SetState(FieldMenuState.PickSigil);
        foreach (CodeUIButton old in sigilButtons)
        {
            old.gameObject.SetActive(false);
            Destroy(old.gameObject);
        }
        sigilButtons.Clear();
        foreach (string id in sigilIds)
        {
            string sigilId = id;
            BaseJson json = (BaseJson)GameDatabase.Instance.GetAction(id)?.Json ?? GameDatabase.Instance.GetPassive(id)?.Json;
            CodeUIButton button = CodeUIBuilder.CreateListButton(sigilChoices, null, id, json?.displayName ?? id, () => PickSigil(member, sigilId));
            string description = json?.description;
            button.Hovered = () => ShowTooltip(description);
            button.Unhovered = ShowMetaData;
            sigilButtons.Add(button);
        }
        Focus(sigilButtons, sigilButtons.FirstOrDefault());
        TutorialTips.OnSigilPick();
    }

    private void PickSigil(PartyMember member, string sigilId)
    {
        new PartyMemberLua(member).learnSigil(sigilId);
        UiSounds.Confirm();
        SetState(FieldMenuState.Status);
        if (member.UnspentStatPoints > 0) OnNotAllStatsPutIn();
        else OnAllStatsPutIn();
    }

    // ---- tooltip strip -------------------------------------------------------------------------

    public void ShowTooltip(string description)
    {
        metaData.SetActive(false);
        tooltip.gameObject.SetActive(true);
        tooltip.DisplayText(description);
    }

    /// <summary>Back to the strip's standing info: where the party is and its gold.</summary>
    public void ShowMetaData()
    {
        tooltip.Clear();
        tooltip.gameObject.SetActive(false);
        metaData.SetActive(true);
    }

    // ---- input --------------------------------------------------------------------------------

    private void Update()
    {
        // Points spent down to none close the prompt on their own.
        if (IsLevelUpPanelActive && selectedEntry != null && selectedEntry.partyMember.UnspentStatPoints <= 0) OnAllStatsPutIn();

        KeyBindingManager keys = KeyBindingManager.Instance;
        if (TutorialTips.BlocksInput || keys == null || !keys.IsPressed(KeyBindingManager.GameAction.Cancel)) return;
        if (IsVictoryFlowActive) return;
        if (currentState == FieldMenuState.Items && GetPanel<ItemsPanel>(currentState).TryCancelConsumableSelection()) return;
        if (currentState == FieldMenuState.Config && GetPanel<ConfigPanel>(currentState).TryCloseControls()) return;
        if (currentState == FieldMenuState.Equipment && GetPanel<EquipmentPanel>(currentState).TryCloseSubmenu()) return;

        UiSounds.Cancel();
        if (pendingState != null && !IsJobSwitchSession) SetState(FieldMenuState.Main);
        else if (currentState == FieldMenuState.Main || IsJobSwitchSession || IsStatAllocationSession) Close();
        else SetState(FieldMenuState.Main);
    }

    /// <summary>
    /// Hands the cursor the given targets and puts it on <paramref name="hover"/>; a pointer user
    /// keeps whatever the pointer rests on.
    /// </summary>
    private void Focus(IEnumerable<MonoBehaviour> targets, MonoBehaviour hover)
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null) return;
        navigator.SetHoverTargets(targets);
        if (hover != null) navigator.ForceHover(hover, false, false);
    }
}
