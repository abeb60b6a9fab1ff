/*
 * Runs the battle's pause menu. Install puts one into the battle scene and Awake builds every page
 * hidden under one canvas. Open saves the time scale, the controller's pause flag and the cursor
 * focus, then freezes them; Close puts all three back and notes its frame for BlocksBattleInput.
 * While open, Update reads the bound keys once a frame and acts according to PageName, and
 * ShowPage switches which page is visible. The Map page borrows the map view's root and scroll
 * position, and HandBackMap must run before the page leaves Map. CombatLogPage fills, sizes and
 * scrolls the log text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The battle's pause menu. The menu key (or the corner plate) opens it over a frozen fight: game
/// time stops and the battle loop parks until it closes. Its pages are Main (RESUME, PARTY, MAP,
/// COMBAT LOG, RETRY, MAIN MENU), Party (the read-only field menu), Map (the hidden map, borrowed
/// and handed back as it was), Log (the combat log) and Confirm (for RETRY and MAIN MENU).
/// Cancel steps back a page; the log key or the LOG plate opens the log on its own.
/// </summary>
public class BattlePauseMenu : MonoBehaviour
{
    private static readonly Color PanelColor = new Color(0.04f, 0.04f, 0.09f, 0.92f);
    private static readonly Color ButtonColor = new Color(0.15f, 0.15f, 0.25f, 1f);
    private static readonly Color HighlightColor = new Color(0.35f, 0.35f, 0.6f, 1f);
    private static readonly Vector2 ButtonSize = new Vector2(360f, 64f);
    /// <summary>
    /// Local units per unscaled second; at 60 frames a second one held key moves the scroll about
    /// 0.1 a frame.
    /// </summary>
    private const float MapPanSpeed = 6f;

    /// <summary>
    /// Set by the latest Awake and cleared in OnDestroy only while it still points at that menu.
    /// </summary>
    public static BattlePauseMenu Instance { get; private set; }

    /// <summary>
    /// Battle input waits while the menu or a tutorial tip shows, and on the frame it closes, so the
    /// key that closed it does nothing more underneath.
    /// </summary>
    public static bool BlocksBattleInput => TutorialTips.BlocksInput || Instance != null && (Instance.IsShowing || Instance.closedOnFrame == Time.frameCount);

    public bool IsShowing { get; private set; }
    public string PageName { get; private set; } = "Main";
    public CombatLogPage LogPage { get; private set; }

    private Canvas canvas;
    private RectTransform panel, mainPage, confirmPage;
    private TextMeshProUGUI confirmText;
    private CodeUIButton resumeButton, partyButton, mapButton, logButton, retryButton, mainMenuButton, confirmButton, backButton;
    /// <summary>
    /// Kept until CONFIRM runs it; confirmFrom is the button that gets the hover back after BACK or
    /// Cancel.
    /// </summary>
    private Action onConfirm;
    private CodeUIButton confirmFrom;
    /// <summary>Opened on the log itself, so leaving the log closes the menu.</summary>
    private bool logOnly;
    /// <summary>
    /// Filled by Open just before it freezes the game, and written back by Close.
    /// </summary>
    private float timeScaleBefore = 1f;
    private bool pausedBefore;
    /// <summary>
    /// -1 never equals Time.frameCount, so a menu that has not closed yet blocks nothing.
    /// </summary>
    private int closedOnFrame = -1;
    /// <summary>
    /// The map root, its active flag and its scroll position as they were before the Map page
    /// borrowed it.
    /// </summary>
    private GameObject borrowedMap;
    private bool mapWasActive;
    private Vector3 mapScrollFrom;

    /// <summary>Puts a pause menu into the battle scene, so it goes when the battle unloads.</summary>
    public static void Install(Scene scene)
    {
        var go = new GameObject("BattlePauseMenu");
        // Tying the object to the battle scene means the menu is destroyed with it, and OnDestroy
        // restores time if needed.
        SceneManager.MoveGameObjectToScene(go, scene);
        go.AddComponent<BattlePauseMenu>();
    }

    private void Awake()
    {
        Instance = this;
        canvas = CodeUIBuilder.CreateCanvas(transform, "PauseCanvas", 800);
        panel = CodeUIBuilder.CreatePanel(canvas.transform, "Panel", PanelColor).rectTransform;
        CodeUIBuilder.AddHoverBlocker(panel.GetComponent<UnityEngine.UI.Image>());

        mainPage = CodeUIBuilder.CreateRect(panel, "Main");
        CodeUIBuilder.Stretch(mainPage);
        // Rows 0 to 5 stack the buttons top to bottom; see AddButton.
        resumeButton = AddButton(mainPage, "ResumeButton", "RESUME", 0, Close);
        partyButton = AddButton(mainPage, "PartyButton", "PARTY", 1, ShowParty);
        mapButton = AddButton(mainPage, "MapButton", "MAP", 2, ShowMap);
        logButton = AddButton(mainPage, "CombatLogButton", "COMBAT LOG", 3, () => ShowLog(false));
        // The lambda reads the retryButton field when clicked, by which time it holds this button.
        retryButton = AddButton(mainPage, "RetryButton", "RETRY", 4, () => ShowConfirm(
            "Restart this battle?", RunLauncher.RetryBattle, retryButton));
        mainMenuButton = AddButton(mainPage, "MainMenuButton", "MAIN MENU", 5, () => ShowConfirm(
            "Leave the battle for the title screen? The run stays saved from before it.", RunLauncher.ReturnToMainMenu, mainMenuButton));

        confirmPage = CodeUIBuilder.CreateRect(panel, "Confirm");
        CodeUIBuilder.Stretch(confirmPage);
        confirmText = CodeUIBuilder.CreateText(confirmPage, "Question", "", 34f, Color.white, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(confirmText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 120f), new Vector2(1200f, 120f));
        // Close runs first, so game time and the controller's pause are back before the confirmed
        // action runs.
        confirmButton = AddButton(confirmPage, "ConfirmButton", "CONFIRM", 2, () => { var run = onConfirm; Close(); run?.Invoke(); });
        backButton = AddButton(confirmPage, "BackButton", "BACK", 3, () => ShowMain(confirmFrom));

        LogPage = new CombatLogPage(panel);
        // Hidden until Open turns it on; Close turns it off again.
        canvas.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instance != this) return;
        // If the menu is destroyed while open, restoring the scale keeps game time from staying at
        // 0.
        if (IsShowing) Time.timeScale = timeScaleBefore;
        Instance = null;
    }

    private static CodeUIButton AddButton(RectTransform page, string name, string label, int row, Action onClick)
    {
        var button = CodeUIBuilder.CreateButton(page, name, label, ButtonSize, 30f, ButtonColor, HighlightColor, Color.white, onClick);
        // y = 200 - row * 80: row 0 sits at 200 and row 5 at -200, while CONFIRM and BACK on rows
        // 2 and 3 sit at 40 and -40.
        CodeUIBuilder.Place((RectTransform)button.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0f, 200f - row * (ButtonSize.y + 16f)), ButtonSize);
        return button;
    }

    /// <summary>Opens on the given page ("Main" or "Log"); an open menu just turns to it.</summary>
    public void Open(string page)
    {
        // Only the first open saves and freezes state; a second Open just changes the page.
        if (!IsShowing)
        {
            // Something else froze the game (the game-over window): the menu stays shut.
            if (Time.timeScale <= 0f) return;
            IsShowing = true;
            // Saved before zeroing, so Close brings back whatever scale was running, not simply 1.
            timeScaleBefore = Time.timeScale;
            Time.timeScale = 0f;
            var controller = BattleController.Instance;
            if (controller != null)
            {
                pausedBefore = controller.IsPaused;
                controller.IsPaused = true;
            }
            // Matched by PopFocus in Close.
            if (FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.PushFocus(this);
            canvas.gameObject.SetActive(true);
        }
        // Any page name other than "Log" opens Main with RESUME hovered.
        if (page == "Log") ShowLog(true);
        else ShowMain(resumeButton);
    }

    public void Close()
    {
        if (!IsShowing) return;
        // This must happen before PageName is reset below, or the map would stay borrowed.
        if (PageName == "Map") HandBackMap();
        IsShowing = false;
        PageName = "Main";
        // For this frame BlocksBattleInput still holds, so the key that closed the menu does not
        // also act in battle.
        closedOnFrame = Time.frameCount;
        canvas.gameObject.SetActive(false);
        Time.timeScale = timeScaleBefore;
        if (BattleController.Instance != null) BattleController.Instance.IsPaused = pausedBefore;
        if (FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.PopFocus(this);
    }

    private void ShowPage(string page, bool showPanel)
    {
        PageName = page;
        // Party and Map hide the panel so the overlay or the map shows uncovered; they match
        // neither page below, so both pages hide as well.
        panel.gameObject.SetActive(showPanel);
        mainPage.gameObject.SetActive(page == "Main");
        confirmPage.gameObject.SetActive(page == "Confirm");
        if (page == "Log") LogPage.Show();
        else LogPage.Hide();
    }

    private void Focus(IEnumerable<CodeUIButton> buttons, CodeUIButton hover)
    {
        if (!FieldCursorNavigator.HasInstance) return;
        var nav = FieldCursorNavigator.Instance;
        // Only active buttons become hover targets, so a hidden RETRY is skipped.
        nav.SetHoverTargets(buttons.Where(b => b.gameObject.activeSelf).Cast<MonoBehaviour>().ToList());
        // When the requested button is hidden, no hover is forced.
        if (hover != null && hover.gameObject.activeSelf) nav.ForceHover(hover, true);
    }

    private void ShowMain(CodeUIButton hover)
    {
        ShowPage("Main", true);
        // Checked each time Main shows, so RETRY appears only while a retry is possible.
        retryButton.gameObject.SetActive(RunLauncher.CanRetryBattle);
        Focus(new[] { resumeButton, partyButton, mapButton, logButton, retryButton, mainMenuButton }, hover ?? resumeButton);
    }

    private void ShowConfirm(string question, Action confirmed, CodeUIButton from)
    {
        confirmText.text = question;
        onConfirm = confirmed;
        // Both BACK and Cancel return to Main hovering this button.
        confirmFrom = from;
        ShowPage("Confirm", true);
        Focus(new[] { confirmButton, backButton }, backButton);
    }

    private void ShowLog(bool only)
    {
        // True only from Open("Log"); the COMBAT LOG button and the log key on Main pass false.
        logOnly = only;
        ShowPage("Log", true);
        Focus(Array.Empty<CodeUIButton>(), null);
    }

    private void ShowParty()
    {
        ShowPage("Party", false);
        Focus(Array.Empty<CodeUIButton>(), null);
        FieldMenuInspectOverlay.Show();
    }

    private void ShowMap()
    {
        var view = Map.MapView.Instance;
        // Without a map view or root the MAP button does nothing and Main stays up.
        if (view == null || view.MapRoot == null) return;
        borrowedMap = view.MapRoot;
        mapWasActive = borrowedMap.activeSelf;
        // Saved so HandBackMap can undo any panning done on the page.
        mapScrollFrom = view.Scroll.transform.localPosition;
        borrowedMap.SetActive(true);
        ShowPage("Map", false);
        Focus(Array.Empty<CodeUIButton>(), null);
    }

    private void HandBackMap()
    {
        var view = Map.MapView.Instance;
        // Scroll and active flag are restored separately, so a missing view still lets the root's
        // active flag be put back.
        if (view != null && view.Scroll != null) view.Scroll.transform.localPosition = mapScrollFrom;
        if (borrowedMap != null) borrowedMap.SetActive(mapWasActive);
        borrowedMap = null;
    }

    private void Update()
    {
        var keys = KeyBindingManager.Instance;
        // Without key bindings the menu ignores keys; clicks on the plates and buttons still work.
        if (keys == null) return;
        if (!IsShowing)
        {
            // If both keys are pressed on one frame, the menu key wins and Main opens.
            if (keys.IsPressed(KeyBindingManager.GameAction.FieldMenu)) Open("Main");
            else if (keys.IsPressed(KeyBindingManager.GameAction.OpenCombatLog)) Open("Log");
            return;
        }

        // Read once before the switch, so one press acts on only the page that was showing.
        bool cancel = keys.IsPressed(KeyBindingManager.GameAction.Cancel);
        bool menuKey = keys.IsPressed(KeyBindingManager.GameAction.FieldMenu);
        bool logKey = keys.IsPressed(KeyBindingManager.GameAction.OpenCombatLog);
        switch (PageName)
        {
            case "Party":
                // The overlay takes its own keys; the menu comes back once it has closed.
                if (FieldMenuInspectOverlay.Instance == null
                    || (!FieldMenuInspectOverlay.Instance.IsOpen && !FieldMenuInspectOverlay.Instance.IsBusy))
                    ShowMain(partyButton);
                break;
            case "Map":
                PanMap(keys);
                // The map is handed back before Main shows, and the hover returns to MAP.
                if (cancel || menuKey)
                {
                    HandBackMap();
                    ShowMain(mapButton);
                }
                break;
            case "Log":
                // Up alone gives 1 (older lines), down alone -1, and both or neither give 0.
                float direction = (keys.IsHeld(KeyBindingManager.GameAction.NavigateUp) ? 1f : 0f)
                    - (keys.IsHeld(KeyBindingManager.GameAction.NavigateDown) ? 1f : 0f);
                // Unscaled time, because the scaled delta is 0 while the menu holds the time scale
                // at 0.
                LogPage.Scroll(direction, Time.unscaledDeltaTime);
                if (cancel || logKey)
                {
                    // A log opened on its own closes the whole menu; one reached from Main goes
                    // back to Main.
                    if (logOnly) Close();
                    else ShowMain(logButton);
                }
                break;
            case "Confirm":
                // Only Cancel leaves Confirm; the menu and log keys do nothing here.
                if (cancel) ShowMain(confirmFrom);
                break;
            default:
                // Main: Cancel or the menu key resumes, and the log key turns to the log.
                if (cancel || menuKey) Close();
                else if (logKey) ShowLog(false);
                break;
        }
    }

    private void PanMap(KeyBindingManager keys)
    {
        var view = Map.MapView.Instance;
        if (view == null || view.Scroll == null) return;
        Vector3 pan = Vector3.zero;
        // Each held key moves the scroll content the opposite way on screen from the direction the
        // key names.
        if (keys.IsHeld(KeyBindingManager.GameAction.NavigateLeft)) pan.x += 1f;
        if (keys.IsHeld(KeyBindingManager.GameAction.NavigateRight)) pan.x -= 1f;
        if (keys.IsHeld(KeyBindingManager.GameAction.NavigateUp)) pan.y -= 1f;
        if (keys.IsHeld(KeyBindingManager.GameAction.NavigateDown)) pan.y += 1f;
        view.Scroll.transform.localPosition += pan * MapPanSpeed * Time.unscaledDeltaTime;
    }

    /// <summary>
    /// The combat log page: every line of the fight in one scrolling column, newest at the
    /// bottom. It opens on the newest lines; scrolling back raises the position towards 1.
    /// </summary>
    public sealed class CombatLogPage
    {
        private const float LineHeight = 30f;
        private const float LinesPerSecond = 24f;

        private readonly RectTransform root;
        private readonly RectTransform viewport;
        private readonly RectTransform content;
        private readonly TextMeshProUGUI text;

        /// <summary>How many log lines the page drew when it last opened.</summary>
        public int DrawnEntries { get; private set; }

        /// <summary>0 shows the newest lines, 1 the fight's first.</summary>
        public float ScrollPosition { get; private set; }

        internal CombatLogPage(RectTransform parent)
        {
            root = CodeUIBuilder.CreateRect(parent, "Log");
            CodeUIBuilder.Stretch(root);
            var title = CodeUIBuilder.CreateText(root, "Title", "COMBAT LOG", 40f, Color.white, TextAlignmentOptions.Center);
            CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(800f, 60f));
            viewport = CodeUIBuilder.CreateRect(root, "Viewport");
            CodeUIBuilder.Place(viewport, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -30f), new Vector2(1600f, 840f));
            content = CodeUIBuilder.CreateRect(viewport, "Content");
            // Anchored and pivoted on the viewport's bottom edge, the content grows upward, so at
            // position 0 its last (newest) line sits at the viewport's bottom.
            content.anchorMin = new Vector2(0f, 0f);
            content.anchorMax = new Vector2(1f, 0f);
            content.pivot = new Vector2(0.5f, 0f);
            text = CodeUIBuilder.CreateText(content, "Lines", "", 24f, Color.white, TextAlignmentOptions.BottomLeft);
            CodeUIBuilder.Stretch(text.rectTransform);
            root.gameObject.SetActive(false);
        }

        internal void Show()
        {
            var entries = BattleLog.Entries;
            text.text = string.Join("\n", entries.Select(e =>
                $"{BattleLog.Seconds(e.Time),7}  {new string(' ', 2 * e.Depth)}{e.Text}"));
            DrawnEntries = entries.Count;
            // 30 units a line: 50 entries make the content 1500 high.
            content.sizeDelta = new Vector2(0f, DrawnEntries * LineHeight);
            // Every opening starts back on the newest lines.
            ScrollPosition = 0f;
            Apply();
            root.gameObject.SetActive(true);
        }

        internal void Hide()
        {
            root.gameObject.SetActive(false);
        }

        /// <summary>Scrolls back (positive) or forward by a steady number of lines a second.</summary>
        internal void Scroll(float direction, float deltaTime)
        {
            if (direction == 0f) return;
            // A viewport 840 high shows 28 lines, so 50 entries hide 22. The floor of 1 keeps
            // short logs from dividing by zero or less.
            float hiddenLines = Mathf.Max(1f, DrawnEntries - viewport.rect.height / LineHeight);
            // With 22 lines hidden, 24 lines a second raise the position by about 1.09 a second,
            // so a full scroll back takes just under a second.
            ScrollPosition = Mathf.Clamp01(ScrollPosition + direction * LinesPerSecond * deltaTime / hiddenLines);
            Apply();
        }

        private void Apply()
        {
            // With a 1500-high content and an 840-high viewport, overflow is 660, so position 0.5
            // moves the content down 330 and brings older lines into view.
            float overflow = Mathf.Max(0f, content.sizeDelta.y - viewport.rect.height);
            content.anchoredPosition = new Vector2(0f, -overflow * ScrollPosition);
        }
    }
}
