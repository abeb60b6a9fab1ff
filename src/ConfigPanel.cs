/*
 * Builds a config screen in code on first use: a dark backing, two volume bars, tutorial-tip
 * toggle and reset rows, a controls row, a hint line and a separate controls page.
 * FocusSoundSettings is the entry point: it builds if needed, refreshes each row's label and hands
 * the five rows to the shared cursor navigator. Opening the controls page hides the rows and gives
 * the navigator the page's targets, and TryCloseControls reverses that. A serialized toggle drives
 * the step counter setting in reverse.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ConfigPanel : FieldMenuSubPanelFullscreen
{
    [Header("Gameplay Options")]
    [SerializeField] private Toggle disableStepCounterToggle;

    /// <summary>
    /// Rows are anchored top-centre. The container sits at FirstRowY and each row is offset a
    /// further RowStride down inside it, so row 4 sits at -400 relative to the container.
    /// </summary>
    private const float FirstRowY   = -330f;
    private const float RowStride   = 100f;
    private const int   RowCount    = 5;
    private const float ControlsTopY = -250f;
    private const float BackingPadding = 40f;
    private static readonly Color HintColor    = new Color(0.66f, 0.66f, 0.63f, 1f);
    private static readonly Color BackingColor = new Color(0f, 0f, 0f, 0.6f);

    private VolumeBarEntry     soundBar;
    private VolumeBarEntry     menuBar;
    private ConfigOptionEntry  tipsToggle;
    private ConfigOptionEntry  resetTips;
    private ConfigOptionEntry  controlsRow;
    /// <summary>
    /// Set by the reset row's action so its label reads DONE. FocusSoundSettings clears it, so the
    /// label is blank again on the next visit.
    /// </summary>
    private bool               tipsJustReset;
    private RectTransform      rows;
    private ControlsPage       controls;
    private TMP_Text           title;

    public ControlsPage Controls => controls;

    private void OnEnable()
    {
        if (disableStepCounterToggle == null)
            return;
        // Removing before adding keeps exactly one listener across repeated enables.
        // SetIsOnWithoutNotify syncs the checkbox without running the handler. The checkbox shows
        // on when counters are disabled.
        disableStepCounterToggle.onValueChanged.RemoveListener(OnDisableStepCounterToggled);
        disableStepCounterToggle.SetIsOnWithoutNotify(!StepCounterUI.AreCountersEnabled);
        disableStepCounterToggle.onValueChanged.AddListener(OnDisableStepCounterToggled);
    }

    private void OnDisable()
    {
        if (disableStepCounterToggle != null)
            disableStepCounterToggle.onValueChanged.RemoveListener(OnDisableStepCounterToggled);
        // Closing the page here lets the panel reopen on the rows rather than on a hidden
        // container.
        if (controls != null && controls.IsOpen)
            ShowControls(false);
        // A panel can close with a bar still mid-nudge; flush whatever that
        // left unwritten.
        ProfileService.FlushIfDirty();
    }

    public void FocusSoundSettings()
    {
        EnsureBuilt();
        // This makes the rows container active even if the controls page was left open.
        ShowControls(false);
        soundBar.Refresh();
        menuBar.Refresh();
        tipsJustReset = false;
        tipsToggle.Refresh();
        resetTips.Refresh();
        controlsRow.Refresh();
        FocusRows(soundBar);
    }

    // Every row in top-to-bottom order.
    private void FocusRows(MonoBehaviour hover)
    {
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        // The array order matches the Place indices 0 to 4, so the navigator's order follows the
        // rows on screen.
        nav.SetHoverTargets(new MonoBehaviour[] { soundBar, menuBar, tipsToggle, resetTips, controlsRow });
        nav.ForceHover(hover, false);
    }

    // Steps the controls page back down without closing the panel; false when
    // nothing was open. Hover goes back onto the row it was opened from.
    public bool TryCloseControls()
    {
        if (controls == null || !controls.IsOpen)
            return false;
        ShowControls(false);
        ProfileService.FlushIfDirty();
        controlsRow.Refresh();
        FocusRows(controlsRow);
        return true;
    }

    private void OpenControls()
    {
        ShowControls(true);
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        nav.SetHoverTargets(controls.HoverTargets);
        // Hover starts on the page's first target.
        nav.ForceHover(controls.HoverTargets[0], false);
    }

    private void ShowControls(bool show)
    {
        if (controls == null)
            return;
        if (show)
            controls.Open();
        else
            controls.Close();
        // Rows and controls page are mutually exclusive: one is hidden whenever the other shows.
        rows.gameObject.SetActive(!show);
        if (title != null)
            title.text = show ? "CONTROLS" : "CONFIG";
    }

    private void EnsureBuilt()
    {
        // A non-null soundBar doubles as the built flag, so the build runs once per panel
        // instance.
        if (soundBar != null)
            return;

        Transform header = transform.Find("Header");
        title = header != null ? header.GetComponentInChildren<TMP_Text>(true) : null;
        if (title != null)
            title.text = "CONFIG";
        // The container is RowCount * RowStride = 500 tall, which holds five rows of height 80.
        rows = CodeUIBuilder.CreateRect(transform, "SoundSettings");
        CodeUIBuilder.Place(
            rows,
            new Vector2(0.5f, 1f),
            new Vector2(0.5f, 1f),
            new Vector2(0f, FirstRowY),
            new Vector2(VolumeBarEntry.RowWidth, RowCount * RowStride));

        Image backing = CodeUIBuilder.CreatePanel(rows, "Backing", BackingColor, true, false);
        // The backing reaches 40 past the sides and top and 80 below the bottom. With the hint
        // placed at -510 to -550, the backing bottom at -580 still covers the hint.
        backing.rectTransform.offsetMin = new Vector2(-BackingPadding, -80f);
        backing.rectTransform.offsetMax = new Vector2(BackingPadding, BackingPadding);

        soundBar = VolumeBarEntry.Create(rows, "SoundVolume", "Sound",
            () => SoundSettings.SoundVolume, SoundSettings.SetSoundVolume,
            () => SoundPlayer.Play("battle/hit", 1f, 1f));
        Place(soundBar, 0);

        menuBar = VolumeBarEntry.Create(rows, "MenuSoundVolume", "Menu Sounds",
            () => SoundSettings.MenuSoundVolume, SoundSettings.SetMenuSoundVolume, UiSounds.Confirm);
        Place(menuBar, 1);

        tipsToggle = ConfigOptionEntry.Create(rows, "TutorialTips", "Tutorial Tips",
            () => TutorialTips.Enabled ? "ON" : "OFF",
            _ => TutorialTips.SetEnabled(!TutorialTips.Enabled),
            leftAlsoSelects: true);
        Place(tipsToggle, 2);

        resetTips = ConfigOptionEntry.Create(rows, "ResetTips", "Reset Tips",
            () => tipsJustReset ? "DONE" : string.Empty,
            _ => {
                TutorialTips.ResetSeen();
                tipsJustReset = true;
            });
        Place(resetTips, 3);

        controlsRow = ConfigOptionEntry.Create(rows, "Controls", "Controls",
            () => KeyBindingManager.Instance != null && KeyBindingManager.Instance.HasRebinds
                ? "CUSTOM" : string.Empty,
            _ => OpenControls());
        Place(controlsRow, 4);

        // The page is parented to the panel, not to rows, so hiding rows does not hide it.
        controls = ControlsPage.Create(transform);
        CodeUIBuilder.Place(
            (RectTransform)controls.transform,
            new Vector2(0.5f, 1f),
            new Vector2(0.5f, 1f),
            new Vector2(0f, ControlsTopY),
            new Vector2(1250f, 660f));

        CodeUIBuilder.Place(
            CodeUIBuilder.CreateText(rows, "Hint", "Left / Right to change",
                30f, HintColor, TextAlignmentOptions.Center).rectTransform,
            new Vector2(0.5f, 1f),
            new Vector2(0.5f, 1f),
            new Vector2(0f, -510f),
            new Vector2(VolumeBarEntry.RowWidth, BackingPadding));
    }

    /// <summary>
    /// The y offset is -index * RowStride, so index 2 lands at -200 in the rows container.
    /// </summary>
    private static void Place(Component entry, int index)
    {
        CodeUIBuilder.Place(
            (RectTransform)entry.transform,
            new Vector2(0.5f, 1f),
            new Vector2(0.5f, 1f),
            new Vector2(0f, -index * RowStride),
            new Vector2(VolumeBarEntry.RowWidth, 80f));
    }

    private void OnDisableStepCounterToggled(bool disabled)
    {
        GameplayOptions opts = MasterSettings.Instance?.gameplayOptions;
        if (opts == null)
            return;

        // The toggle carries "disabled", so the stored flag is its inverse. When it already
        // matches, the method returns early and skips a redundant refresh.
        bool show = !disabled;
        if (opts.showStepCounter == show)
            return;

        opts.showStepCounter = show;
        StepCounterUI.RefreshAllVisibility();
        // The step count comes from expedition state when present, otherwise from the floor
        // controller, otherwise 0.
        StepCounterUI.UpdateAllDisplays(ExpeditionState.Instance != null
            ? ExpeditionState.Instance.floorStepCount
            : FloorController.Instance != null ? FloorController.Instance.stepCount : 0);
    }
}
