/*
 * Builds and runs the end-of-run screen from a RunSummaryReport and four callers' actions. Build
 * lays out a header, a run-summary column, a right column chosen by victory or defeat, a party
 * column and a button row inside one design-size rect scaled to the canvas. It then starts
 * PresentRoutine, which waits out a held Confirm, takes input focus from the battle, fades the
 * canvas in and fills each party JP bar. The presented and actionTaken flags are shared by that
 * routine and Fire, so buttons do nothing until the fade is done and only one exiting action runs.
 * Release stops the routine and hands focus back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The end-of-run summary: a "RUN OVER" / "VICTORY" screen, shown when a run ends in
/// defeat (with a Cause of Death column) or in victory (with a Final Foe column).
///
/// Built procedurally in code. While it is up it pushes a FieldCursorNavigator focus
/// layer, so the keyboard pointer cannot escape into the battle behind it; the Retry
/// Seed button is the default selection.
///
///   RETRY SEED - restarts the run that just ended with the same seed.
///   NEW RUN    - rolls a fresh seed.
///   COLLECTION - opens the Collection overlay (only when it can be opened).
///   MAIN MENU  - back to the menu.
/// </summary>
public class RunSummaryScreen : MonoBehaviour
{
    /// <summary>
    /// Passed to CreateCanvas as the canvas sorting order, both for the normal build and for the
    /// fallback canvas.
    /// </summary>
    private const int SortingOrder = 3000;

    /// <summary>Fade-in length, in unscaled seconds.</summary>
    private const float FadeDuration = 0.35f;

    /// <summary>Bar fill length, in unscaled seconds.</summary>
    private const float BarFillDuration = 0.6f;

    // -- layout ----------------------------------------------------------

    /// <summary>The design resolution the columns are laid out at; the strip shrinks to
    /// fit a smaller canvas.</summary>
    private const float DesignWidth = 1920f;
    /// <summary>
    /// Content is this size, scaled as a whole in BuildInternal. All column and button offsets
    /// below are measured in these units.
    /// </summary>
    private const float DesignHeight = 1080f;

    /// <summary>
    /// Top of all three columns, 196 units below the content top. The side columns sit 70 units in
    /// from each edge: left spans 70..520, centre (860 wide) spans 530..1390, right spans
    /// 1400..1850, leaving 10-unit gaps.
    /// </summary>
    private const float ColumnTop = -196f;
    private const float ButtonRowY = 76f;
    /// <summary>
    /// Height kept clear at the bottom for the buttons when the party rows are sized. It is also
    /// reused as the width taken off a stat label, and as the party panel height when there are no
    /// members.
    /// </summary>
    private const float ButtonRowReserve = 150f;
    private const float SideColumnWidth = 450f;
    private const float SideColumnHeight = 430f;
    private const float CentreColumnWidth = 860f;
    private const float PanelPadding = 26f;

    /// <summary>The widest vertical allotment per party member.</summary>
    private const float MaxRowStride = 96f;

    /// <summary>Enemy lines the panel has room for.</summary>
    private const int MaxEnemyLines = 6;

    // -- runtime ---------------------------------------------------------

    private Canvas canvas;
    /// <summary>
    /// Created on the canvas with alpha 0. PresentRoutine raises it to 1 and then keeps it there.
    /// </summary>
    private CanvasGroup canvasGroup;
    private RectTransform content;
    /// <summary>
    /// Buttons in creation order. Element 0 (RETRY SEED, or MAIN MENU in the fallback) gets the
    /// default hover. An empty list after building is what triggers the escape hatch.
    /// </summary>
    private readonly List<MonoBehaviour> navTargets = new List<MonoBehaviour>();
    /// <summary>
    /// One entry per party member, added in BuildPartyRow and animated from 0 to each target in
    /// PresentRoutine.
    /// </summary>
    private readonly List<BarAnim> bars = new List<BarAnim>();
    /// <summary>
    /// True only after PushFocus succeeds, so Release asks the navigator to drop only a layer this
    /// screen actually pushed.
    /// </summary>
    private bool focusPushed;
    /// <summary>
    /// Makes Build run at most once per instance.
    /// </summary>
    private bool built;
    /// <summary>
    /// Set by the first exiting action that gets through Fire. After that, Fire and OpenCollection
    /// ignore every press.
    /// </summary>
    private bool actionTaken;
    /// <summary>
    /// Set during the fade once t reaches FadeDuration, about 0.25 s before the bars finish. Button
    /// presses before then are dropped.
    /// </summary>
    private bool presented;

    // ===================== lifecycle =====================================

    /// <summary>Builds the full screen and arms navigation. A build failure still leaves a
    /// MAIN MENU escape hatch rather than a dead end.</summary>
    public void Build(RunSummaryReport report, Action onRetrySeed, Action onNewRun, Action onMainMenu)
    {
        // A second call, even with a different report, is ignored.
        if (built) { return; }
        built = true;

        // Errors anywhere in the layout are logged here rather than thrown, so the steps below
        // still run.
        try
        {
            // A null report is replaced by a default-constructed one, so every builder can read
            // its fields without null checks on the report itself.
            BuildInternal(report ?? new RunSummaryReport(), onRetrySeed, onNewRun, onMainMenu);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[{nameof(RunSummaryScreen)}] Build failed: {ex}");
        }

        // Runs after the try block on purpose: if the layout threw, or made no buttons, this still
        // leaves a MAIN MENU button.
        EnsureEscapeHatch(onMainMenu);
        // Presentation starts only after both the normal build and any fallback have been tried,
        // so navigation sees the final button list.
        StartCoroutine(PresentRoutine());
    }

    /// <summary>Stops the presentation and stands the focus layer down.</summary>
    public void Release()
    {
        // Halts PresentRoutine mid-fade or mid-fill, and before it registers navigation if it is
        // still waiting on a held Confirm.
        StopAllCoroutines();

        // Clears the flag before touching the navigator, so a repeated Release does nothing.
        if (!focusPushed) { return; }
        focusPushed = false;

        // HasInstance is checked before Instance, so releasing during teardown does not go through
        // Instance when no navigator exists.
        if (!FieldCursorNavigator.HasInstance) { return; }
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null) { return; }

        // Hover targets are cleared before the focus layer is released, so this screen's buttons
        // are not left as hover targets.
        navigator.SetHoverTargets(null);
        navigator.ReleaseFocusOwnedBy(this);
    }

    // ===================== construction ==================================

    private void BuildInternal(RunSummaryReport report, Action onRetrySeed, Action onNewRun,
        Action onMainMenu)
    {
        // Buttons need an EventSystem to receive clicks, so it is ensured before anything is
        // built.
        CodeUIBuilder.EnsureEventSystem();

        canvas = CodeUIBuilder.CreateCanvas(transform, "RunSummaryCanvas", SortingOrder);
        canvasGroup = canvas.gameObject.AddComponent<CanvasGroup>();
        canvasGroup.alpha = 0f; // PresentRoutine eases it in

        // May be null. Every colour lookup below goes through Pick with a built-in fallback.
        ColorSettings colors = MasterSettings.Instance?.colorSettings;

        // Blocks the battle behind it outright.
        Image backdrop = CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop",
            new Color(0f, 0f, 0f, 0.9f), receivesRaycasts: true, raycastTarget: true);
        // The backdrop covers the whole canvas and takes raycasts and hover, so pointer input
        // cannot reach the battle behind it.
        CodeUIBuilder.AddHoverBlocker(backdrop);

        // The column strip lives in a fixed design-size rect, centred, and shrinks to fit
        // what the canvas actually gives it.
        content = CodeUIBuilder.CreateRect(canvas.transform, "Content");
        // Centre-anchored at the design size, so the columns keep their design positions and only
        // the uniform scale changes.
        CodeUIBuilder.Place(content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(DesignWidth, DesignHeight));

        Vector2 canvasSize = CanvasReferenceSize();
        // Never scales above 1. For example, a 1600x900 canvas gives min(0.833, 0.833) = 0.833,
        // while a 2560x1080 canvas gives min(1.333, 1) = 1.
        float stripScale = Mathf.Min(1f, Mathf.Min(canvasSize.x / DesignWidth,
            canvasSize.y / DesignHeight));
        content.localScale = new Vector3(stripScale, stripScale, 1f);

        BuildHeader(report, colors);
        BuildRunSummaryColumn(report, colors);
        // Only one right-hand column is built: Final Foe on victory, Cause of Death otherwise.
        if (report.victory)
        {
            BuildFinalFoeColumn(report, colors);
        }
        else
        {
            BuildCauseOfDeathColumn(report, colors);
        }
        BuildPartyColumn(report, colors);
        BuildButtonRow(colors, onRetrySeed, onNewRun, onMainMenu);
    }

    // -- header -----------------------------------------------------------

    private void BuildHeader(RunSummaryReport report, ColorSettings colors)
    {
        // The victory title reuses the near-miss colour. Both titles fall back to fixed colours
        // when the setting is missing or fully transparent.
        TextMeshProUGUI title = report.victory
            ? CodeUIBuilder.CreateText(content, "Title", "VICTORY", 72, Pick(colors?.nearMissColor,
                new Color(1f, 0.82f, 0.2f, 1f)), TextAlignmentOptions.Center)
            : CodeUIBuilder.CreateText(content, "Title", "RUN OVER", 72, Pick(colors?.gameOverTitleColor,
                new Color(0.9f, 0.2f, 0.2f, 1f)), TextAlignmentOptions.Center);
        CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -46f), new Vector2(1500f, 88f));

        // The victory line reads as "cleared" and never shows the map layer.
        string locale = report.victory
            ? $"Act {report.act} cleared  -  Floor {report.floor}"
            : $"Act {report.act}  -  Floor {report.floor}";
        // A negative bossLayer means no layer progress is shown. Both values are displayed
        // 1-based, so mapLayer 3 with bossLayer 9 reads "Layer 4 / 10".
        if (report.bossLayer >= 0 && !report.victory)
        {
            locale += $"  -  Layer {report.mapLayer + 1} / {report.bossLayer + 1}";
        }
        // The ascension label is prepended, so it comes before the act and floor.
        if (report.ascension > 0)
        {
            locale = Ascension.Label(report.ascension) + "  -  " + locale;
        }
        // Shown only when the report marks a new deepest run and the floor is above 0. The earlier
        // best is added only when it was above 0.
        if (report.isDeepestRunYet && report.floor > 0)
        {
            // ToHtmlStringRGB drops the alpha, giving the six hex digits used in the rich-text
            // colour tags.
            string gold = ColorUtility.ToHtmlStringRGB(Pick(colors?.nearMissColor,
                new Color(1f, 0.82f, 0.2f, 1f)));
            locale += report.previousBestFloor > 0
                ? $"  -  <color=#{gold}>DEEPEST RUN YET</color> <color=#{gold}>(best was {report.previousBestFloor})</color>"
                : $"  -  <color=#{gold}>DEEPEST RUN YET</color>";
        }
        TextMeshProUGUI subtitle = CodeUIBuilder.CreateText(content, "Subtitle", locale, 28,
            DimText, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(subtitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -140f), new Vector2(1500f, 38f));
    }

    // -- run summary (left) ----------------------------------------------

    private void BuildRunSummaryColumn(RunSummaryReport report, ColorSettings colors)
    {
        // Anchored and pivoted at the top-left, 70 units in from the left edge of the content.
        Transform panel = CreateColumnPanel("RunSummaryPanel", colors, new Vector2(0f, 1f),
            new Vector2(0f, 1f), new Vector2(70f, ColumnTop), new Vector2(SideColumnWidth,
            SideColumnHeight));
        // The usable width inside the padding: 450 - 2*26 = 398.
        float inner = SideColumnWidth - PanelPadding * 2f;
        CreateHeading(panel, "RUN SUMMARY", inner);

        // The first stat row sits below the heading. Each AddStatLine call moves y down 44, so
        // seven lines end with the last row at -74 - 6*44 = -338.
        float y = -74f;
        AddStatLine(panel, "Battles won", report.battlesWon.ToString(), inner, ref y, 44f);
        AddStatLine(panel, "Time", report.runTimeText, inner, ref y, 44f);
        AddStatLine(panel, "Gold held", report.gold.ToString(), inner, ref y, 44f);
        AddStatLine(panel, "EXP earned", report.totalExp.ToString(), inner, ref y, 44f);
        AddStatLine(panel, "JP earned", report.totalJp.ToString(), inner, ref y, 44f);
        // The run number line is shown only when the report has a positive count.
        if (report.runsPlayed > 0)
        {
            AddStatLine(panel, "Run", $"#{report.runsPlayed}", inner, ref y, 44f);
        }
        // The count is highlighted only when it is above 0. Otherwise a null colour passes
        // through, and AddStatLine uses BodyText.
        AddStatLine(panel, "New discoveries", report.newDiscoveries.ToString(), inner, ref y, 44f,
            report.newDiscoveries > 0 ? Pick(colors?.jpTextColor, new Color(0.78f, 0.92f,
            BarFillDuration, 1f)) : (Color?)null);

        // Without a seed, the seed line is skipped.
        if (string.IsNullOrEmpty(report.seed)) { return; }

        // Pinned to the panel's own bottom edge.
        TextMeshProUGUI seed = CodeUIBuilder.CreateText(panel, "Seed", "seed " + report.seed,
            17f, FaintText, TextAlignmentOptions.BottomLeft);
        // Kept to one line, with an ellipsis, so a long seed cannot wrap into the stat rows above.
        seed.textWrappingMode = TextWrappingModes.NoWrap;
        seed.overflowMode = TextOverflowModes.Ellipsis;
        // Bottom-left anchored, so it stays 20 units above the panel's bottom edge whatever number
        // of stat lines were added.
        CodeUIBuilder.Place(seed.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
            new Vector2(PanelPadding, 20f), new Vector2(inner, PanelPadding));
    }

    // -- cause of death / boss (right) ------------------------------------

    private void BuildCauseOfDeathColumn(RunSummaryReport report, ColorSettings colors)
    {
        // This panel mirrors the summary column, anchored at the top-right, 70 units in from the
        // right edge.
        Transform panel = CreateColumnPanel("CauseOfDeathPanel", colors, new Vector2(1f, 1f),
            new Vector2(1f, 1f), new Vector2(-70f, ColumnTop), new Vector2(SideColumnWidth,
            SideColumnHeight));
        float inner = SideColumnWidth - PanelPadding * 2f;
        CreateHeading(panel, "CAUSE OF DEATH", inner);

        // A running cursor down the panel. Each optional block below lowers it, and the enemy list
        // uses whatever height is left.
        float y = -76f;
        TextMeshProUGUI killer = CodeUIBuilder.CreateText(panel, "Killer", report.causeOfDeath,
            34f, Pick(colors?.expTextColor, new Color(0.62f, 0.84f, 1f, 1f)),
            TextAlignmentOptions.TopLeft);
        killer.overflowMode = TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(killer.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(PanelPadding, y), new Vector2(inner, 82f));
        // Reserves the killer line's 82-unit box plus a 6-unit gap.
        y -= 88f;

        // The HP line appears only when the report holds a record of the final fight.
        if (report.hasFinalFightRecord)
        {
            CodeUIBuilder.Place(CodeUIBuilder.CreateText(panel, "EnemyHp",
                    $"Left standing at {report.enemyHpRemainingPercent}% HP", 22f, BodyText,
                    TextAlignmentOptions.TopLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y),
                new Vector2(inner, 28f));
            y -= 36f;
        }

        // The near-miss block takes 98 units of height, which shortens the enemy list below.
        if (report.nearMiss)
        {
            Color gold = Pick(colors?.nearMissColor, new Color(1f, 0.82f, 0.2f, 1f));
            CodeUIBuilder.Place(CodeUIBuilder.CreateText(panel, "NearMiss", "SO CLOSE.", 30f, gold,
                    TextAlignmentOptions.TopLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y),
                new Vector2(inner, 36f));
            y -= 38f;
            CodeUIBuilder.Place(CodeUIBuilder.CreateText(panel, "NearMissDetail",
                    "One more turn and this run was yours.", 21f, gold,
                    TextAlignmentOptions.TopLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y),
                new Vector2(inner, 54f));
            y -= 60f;
        }

        Color hpColor = Pick(colors?.hpTextColor, new Color(1f, 0.48f, 0.44f, 1f));
        // Counts 30-unit rows that fit above a 12-unit bottom margin, capped at MaxEnemyLines.
        // With no optional blocks y = -164 gives floor(254/30) = 8, clamped to 6. With the HP line
        // and the near-miss block y = -298 gives floor(120/30) = 4.
        int room = Mathf.Clamp(Mathf.FloorToInt((SideColumnHeight + y - 12f) / 30f), 0,
            MaxEnemyLines);
        int shown = 0;
        foreach (RunSummaryReport.EnemyLine enemy in report.enemies)
        {
            // Enemies beyond the room are not shown, and nothing says they were cut.
            if (shown >= room) { break; }

            // Row names use the shown index, so each row gets a distinct name even if two enemies
            // share one.
            RectTransform row = CodeUIBuilder.CreateRect(panel, $"Enemy{shown}");
            CodeUIBuilder.Place(row, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(PanelPadding, y), new Vector2(inner, PanelPadding));

            TextMeshProUGUI name = CodeUIBuilder.CreateText(row, "Name", enemy.name, 20f,
                hpColor, TextAlignmentOptions.Left);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.overflowMode = TextOverflowModes.Ellipsis;
            CodeUIBuilder.Place(name.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, new Vector2(inner - 130f, PanelPadding));

            // HP is rounded up for display, so 12.2/40 reads "13/40" and a foe with a sliver of HP
            // left never shows 0.
            TextMeshProUGUI hp = CodeUIBuilder.CreateText(row, "Hp",
                $"{Mathf.CeilToInt(enemy.currHp)}/{Mathf.CeilToInt(enemy.maxHp)}", 20f, hpColor,
                TextAlignmentOptions.Right);
            hp.textWrappingMode = TextWrappingModes.NoWrap;
            CodeUIBuilder.Place(hp.rectTransform, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f),
                Vector2.zero, new Vector2(126f, PanelPadding));

            // Matches the 30-unit row height used in the room calculation above.
            y -= 30f;
            shown++;
        }

        // The placeholder is shown only when there were no enemy rows and no HP line. A recorded
        // fight with an empty enemy list shows the HP line alone.
        if (shown == 0 && !report.hasFinalFightRecord)
        {
            CodeUIBuilder.Place(CodeUIBuilder.CreateText(panel, "NoRecord", "No record of " +
                    "the final fight.", 20f, FaintText, TextAlignmentOptions.TopLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y),
                new Vector2(inner, 28f));
        }
    }

    /// <summary>
    /// Uses the same frame and cursor scheme as the Cause of Death column. This column has no enemy
    /// list, so it needs no room calculation.
    /// </summary>
    private void BuildFinalFoeColumn(RunSummaryReport report, ColorSettings colors)
    {
        Transform panel = CreateColumnPanel("FinalFoePanel", colors, new Vector2(1f, 1f),
            new Vector2(1f, 1f), new Vector2(-70f, ColumnTop), new Vector2(SideColumnWidth,
            SideColumnHeight));
        float inner = SideColumnWidth - PanelPadding * 2f;
        CreateHeading(panel, "FINAL FOE", inner);

        float y = -76f;
        TextMeshProUGUI killer = CodeUIBuilder.CreateText(panel, "Boss", report.finalBossName,
            34f, Pick(colors?.expTextColor, new Color(0.62f, 0.84f, 1f, 1f)),
            TextAlignmentOptions.TopLeft);
        killer.overflowMode = TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(killer.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(PanelPadding, y), new Vector2(inner, 82f));
        y -= 88f;

        CodeUIBuilder.Place(CodeUIBuilder.CreateText(panel, "Defeated", "Defeated. The run is won.",
                22f, BodyText, TextAlignmentOptions.TopLeft).rectTransform,
            new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y),
            new Vector2(inner, 28f));
        // Steps past the 28-unit line with a wider gap before the optional stat and unlock lines.
        y -= 60f;

        // The runs-won stat is shown only when the count is positive, in the gold near-miss
        // colour.
        if (report.runsWon > 0)
        {
            AddStatLine(panel, "Runs won", report.runsWon.ToString(), inner, ref y, 44f,
                Pick(colors?.nearMissColor, new Color(1f, 0.82f, 0.2f, 1f)));
        }

        // An unlocked ascension always shows its label. The descriptive blurb also needs LayerAt
        // to return a layer.
        if (report.unlockedAscension > 0)
        {
            Ascension.Layer layer = Ascension.LayerAt(report.unlockedAscension);
            CodeUIBuilder.Place(CodeUIBuilder.CreateText(panel, "AscensionUnlocked",
                    Ascension.Label(report.unlockedAscension).ToUpperInvariant() + " UNLOCKED", 26f,
                    Pick(colors?.nearMissColor, new Color(1f, 0.82f, 0.2f, 1f)),
                    TextAlignmentOptions.TopLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y),
                new Vector2(inner, 32f));
            y -= 36f;

            // The blurb wraps inside a 110-unit box, sized for a description longer than one line.
            if (layer != null)
            {
                TextMeshProUGUI blurb = CodeUIBuilder.CreateText(panel, "AscensionUnlockedLayer",
                    layer.name + ": " + layer.description, 20f, BodyText,
                    TextAlignmentOptions.TopLeft);
                blurb.textWrappingMode = TextWrappingModes.Normal;
                CodeUIBuilder.Place(blurb.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(PanelPadding, y), new Vector2(inner, 110f));
            }
        }
    }

    // -- the party (centre) -----------------------------------------------

    private void BuildPartyColumn(RunSummaryReport report, ColorSettings colors)
    {
        int count = report.members.Count;
        // Height between the column top and the button reserve: 1080 - 196 - 150 = 734.
        float available = DesignHeight + ColumnTop - ButtonRowReserve;

        // Rows shrink to fit the height left between the column top and the button row.
        const float HeaderBlock = 72f;
        // Rows share the remaining 662 units, capped at 96 each. Four members get 96 each. Eight
        // members get 662/8 = 82.75 each. No members gives 0, which avoids dividing by zero.
        float stride = count > 0 ? Mathf.Min(MaxRowStride, (available - HeaderBlock) / count) : 0f;
        // Leaves an 8-unit gap between rows, but never goes below 28 units: 96 gives 88, and 82.75
        // gives 74.75.
        float rowHeight = Mathf.Max(28f, stride - 8f);
        // The panel grows to fit its rows. Four members give 72 + 4*96 = 456. With eight, the
        // panel fills the full 734.
        float panelHeight = count > 0 ? HeaderBlock + count * stride : ButtonRowReserve;

        Transform panel = CreateColumnPanel("PartyPanel", colors, new Vector2(0.5f, 1f),
            new Vector2(0.5f, 1f), new Vector2(0f, ColumnTop), new Vector2(CentreColumnWidth,
            panelHeight));
        float inner = CentreColumnWidth - PanelPadding * 2f;
        CreateHeading(panel, "THE PARTY", inner);

        // With no members, the panel keeps the 150-unit height from above and shows only a note.
        if (count == 0)
        {
            CodeUIBuilder.Place(CodeUIBuilder.CreateText(panel, "NoParty", "No party data recorded.",
                    22f, FaintText, TextAlignmentOptions.TopLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, -74f),
                new Vector2(inner, 30f));
            return;
        }

        // Text and bar heights in each row scale with row height against the full 88-unit row,
        // kept within 0.6..1. For example, 74.75/88 gives about 0.85.
        float jobScale = Mathf.Clamp(rowHeight / 88f, 0.6f, 1f);
        for (int i = 0; i < count; i++)
        {
            BuildPartyRow(panel, report.members[i], i, inner, HeaderBlock, stride, rowHeight,
                jobScale, colors);
        }
    }

    /// <summary>
    /// Lays out one member row at its slot. The jobScale passed in as u multiplies the row's font
    /// sizes and vertical offsets, so a shorter row shrinks its contents together.
    /// </summary>
    private void BuildPartyRow(Transform panel, RunSummaryReport.MemberLine member, int index,
        float inner, float headerBlock, float stride, float rowHeight, float u,
        ColorSettings colors)
    {
        RectTransform row = CodeUIBuilder.CreateRect(panel, $"Member{index}");
        // Rows start 8 units above the end of the header block and step down by stride. Index 2
        // with stride 96 sits at -64 - 192 = -256.
        float y = -(headerBlock - 8f) - index * stride;
        CodeUIBuilder.Place(row, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(PanelPadding, y), new Vector2(inner, rowHeight));

        Color alive = Pick(colors?.expTextColor, new Color(0.62f, 0.84f, 1f, 1f));
        Color fallen = Pick(colors?.hpTextColor, new Color(1f, 0.48f, 0.44f, 1f));

        // The name is coloured by whether the member was alive at the wipe: alive members use the
        // alive colour, others the fallen colour.
        TextMeshProUGUI name = CodeUIBuilder.CreateText(row, "Name", member.name,
            PanelPadding * u, member.aliveAtWipe ? alive : fallen, TextAlignmentOptions.TopLeft);
        name.textWrappingMode = TextWrappingModes.NoWrap;
        name.overflowMode = TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(name.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            Vector2.zero, new Vector2(inner - 200f, 30f * u));

        // A member not in the battle is RESERVE in dim text, whatever its alive flag. Otherwise it
        // is STOOD or FELL.
        string status = !member.wasInBattle ? "RESERVE" : member.aliveAtWipe ? "STOOD" : "FELL";
        Color statusColor = !member.wasInBattle ? DimText : member.aliveAtWipe ? alive : fallen;
        TextMeshProUGUI statusText = CodeUIBuilder.CreateText(row, "Status", status, 19f * u,
            statusColor, TextAlignmentOptions.TopRight);
        statusText.textWrappingMode = TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(statusText.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
            Vector2.zero, new Vector2(196f, 30f * u));

        // The detail line sits one name-line (30*u) below the top of the row.
        TextMeshProUGUI detail = CodeUIBuilder.CreateText(row, "Detail",
            $"{member.jobName}  JL {member.jobLevel}   -   LV {member.level}   -   " +
            $"{member.personalityName}", 19f * u, DimText, TextAlignmentOptions.TopLeft);
        detail.textWrappingMode = TextWrappingModes.NoWrap;
        detail.overflowMode = TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(detail.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(0f, -30f * u), new Vector2(inner, PanelPadding * u));

        // -- JP progress bar, animated by PresentRoutine --

        float barY = -60f * u;
        // The bar takes the row width minus 300 units for the caption, with a 120-unit minimum. In
        // the 808-unit inner width that gives 508.
        float barWidth = Mathf.Max(120f, inner - 300f);
        Color barBack = Pick(colors?.bottomMenuColor, new Color(0.05f, 0.05f, 0.07f, 1f));
        Color barFill = Pick(colors?.jpBarColor, new Color(0.55f, 0.82f, 0.35f, 1f));
        // The fill image comes back through the out parameter, so the reveal can drive it later.
        RectTransform barRow = CodeUIBuilder.CreateBar(row, "JpBar",
            new Vector2(barWidth, 12f * u), WithAlpha(barBack, 0.9f), barFill,
            out Image barFillImage);
        CodeUIBuilder.Place(barRow, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, barY),
            new Vector2(barWidth, 12f * u));
        CodeUIBuilder.SetBarFill(barFillImage, 0f); // empty until the reveal begins
        // The target is clamped to 0..1, so an out-of-range fraction cannot overfill or invert the
        // bar.
        bars.Add(new BarAnim { fill = barFillImage,
            target = Mathf.Clamp01(member.jpFraction) });

        // With no JP requirement the caption is just a dash.
        string jpNeeded = member.jpNeeded > 0
            ? $"{member.jpCurrent}/{member.jpNeeded} JP to JL {member.nextJobLevel}"
            : "-";
        TextMeshProUGUI jpText = CodeUIBuilder.CreateText(row, "JpCaption", jpNeeded,
            17f * u, Pick(colors?.jpTextColor, new Color(0.78f, 0.92f, BarFillDuration, 1f)),
            TextAlignmentOptions.TopLeft);
        jpText.textWrappingMode = TextWrappingModes.NoWrap;
        jpText.overflowMode = TextOverflowModes.Ellipsis;
        // The caption sits 16 units right of the bar and takes the rest of the row width.
        CodeUIBuilder.Place(jpText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(barWidth + 16f, barY + 6f * u), new Vector2(inner - barWidth - 16f,
            PanelPadding * u));

    }

    // -- navigation buttons ------------------------------------------------

    private void BuildButtonRow(ColorSettings colors, Action onRetrySeed, Action onNewRun,
        Action onMainMenu)
    {
        // The panel colour, made 96% opaque. The highlight uses the pending-selection colour at
        // full opacity.
        Color bg = WithAlpha(Pick(colors?.topMenuColor, new Color(0.13f, 0.13f, 0.17f, 1f)), 0.96f);
        Color border = WithAlpha(Pick(colors?.pendingSelectionColor, new Color(0.85f, 0.68f, 0.25f,
            1f)), 1f);
        // All buttons share one size, so 330-unit spacing leaves 30-unit gaps between them.
        Vector2 size = new Vector2(300f, 68f);

        // The COLLECTION button only appears when the Collection overlay can be opened.
        if (CollectionLogGateway.CanOpen)
        {
            // Four buttons centred on the content: x = -495, -165, 165, 495.
            AddButton("RetrySeedButton", "RETRY SEED", -495f, size, bg, border, onRetrySeed);
            AddButton("NewRunButton", "NEW RUN", -165f, size, bg, border, onNewRun);
            AddButton("CollectionButton", "COLLECTION", 165f, size, bg, border, OpenCollection,
                exitsScreen: false);
            AddButton("MainMenuButton", "MAIN MENU", 495f, size, bg, border, onMainMenu);
        }
        else
        {
            // Three buttons centred: x = -330, 0, 330. The insertion order still makes RETRY SEED
            // the default.
            AddButton("RetrySeedButton", "RETRY SEED", -330f, size, bg, border, onRetrySeed);
            AddButton("NewRunButton", "NEW RUN", 0f, size, bg, border, onNewRun);
            AddButton("MainMenuButton", "MAIN MENU", 330f, size, bg, border, onMainMenu);
        }
    }

    /// <summary>
    /// <paramref name="exitsScreen"/> wraps the action in Fire, which lets only one
    /// exiting action run per screen. COLLECTION does not exit, so it keeps its own guard
    /// and leaves the screen usable afterwards.
    /// </summary>
    private void AddButton(string name, string label, float x, Vector2 size, Color background,
        Color highlight, Action action, bool exitsScreen = true)
    {
        // Exiting actions go through Fire. Non-exiting ones, such as COLLECTION, are passed as is
        // and rely on their own checks.
        Action wrapped = exitsScreen ? () => Fire(action) : action;

        CodeUIButton button = CodeUIBuilder.CreateButton(content, name, label, size, PanelPadding,
            background, highlight, Color.white, wrapped);
        // A missing button is left out of navTargets. If every button is missing, the escape hatch
        // takes over.
        if (button == null)
        {
            return;
        }

        // Anchored to the bottom centre, so each button's centre sits 76 units above the content's
        // bottom edge at its x offset.
        CodeUIBuilder.Place((RectTransform)button.transform, new Vector2(0.5f, 0f),
            new Vector2(0.5f, 0.5f), new Vector2(x, ButtonRowY), size);
        navTargets.Add(button);
    }

    private void OpenCollection()
    {
        // Uses the same gate as Fire, but never sets actionTaken, so the screen stays usable after
        // the overlay.
        if (!presented || actionTaken) { return; }
        // If the gateway has no overlay action assigned, the press does nothing.
        CollectionLogGateway.OpenOverlay?.Invoke(3100, null);
    }

    /// <summary>Every exiting action goes through here: one fire per screen, and never
    /// before the screen has finished presenting, so a stray early press cannot start a
    /// run.</summary>
    private void Fire(Action action)
    {
        // Drops presses before the fade has reached FadeDuration and any press after the first
        // exit.
        if (!presented || actionTaken) { return; }
        // The flag is set before the callback runs, so a press made during that callback is also
        // ignored.
        actionTaken = true;
        if (action != null) { action(); }
    }

    // -- escape hatch -------------------------------------------------------

    /// <summary>If the normal build produced no buttons, adds a minimal RUN OVER title and
    /// a MAIN MENU button so the player is never stuck.</summary>
    private void EnsureEscapeHatch(Action onMainMenu)
    {
        // Any button from the normal build means no fallback is needed.
        if (navTargets.Count > 0) { return; }

        try
        {
            CodeUIBuilder.EnsureEventSystem();

            // Each piece is created only if the normal build failed before making it. A content
            // rect that already exists keeps its scaling.
            if (canvas == null)
            {
                canvas = CodeUIBuilder.CreateCanvas(transform, "RunSummaryCanvas", SortingOrder);
            }
            if (canvasGroup == null)
            {
                canvasGroup = canvas.gameObject.AddComponent<CanvasGroup>();
            }
            // A newly created content rect is stretched over the canvas instead of using the
            // design size, so the fallback centres on the real screen.
            if (content == null)
            {
                content = CodeUIBuilder.CreateRect(canvas.transform, "Content");
                CodeUIBuilder.Stretch(content);
            }

            // The fallback title always reads RUN OVER, even for a victory.
            TextMeshProUGUI title = CodeUIBuilder.CreateText(content, "FallbackTitle", "RUN OVER",
                64, Color.white, TextAlignmentOptions.Center);
            CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f,
                0.5f), new Vector2(0f, 60f), new Vector2(900f, 90f));

            Vector2 size = new Vector2(300f, 68f);
            // Uses fixed colours, because the colour settings may be what made the normal build
            // fail. MAIN MENU still goes through Fire, so it waits for the fade.
            CodeUIButton main = CodeUIBuilder.CreateButton(content, "MainMenuButton", "MAIN MENU",
                size, PanelPadding, new Color(0.13f, 0.13f, 0.17f, 0.96f), new Color(0.85f, 0.68f,
                0.25f, 1f), Color.white, () => Fire(onMainMenu));
            CodeUIBuilder.Place((RectTransform)main.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(0f, -60f), size);
            // As the only nav target, this button receives the default hover.
            navTargets.Add(main);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[{nameof(RunSummaryScreen)}] Could not build the fallback exit: {ex}");
        }
    }

    // ===================== presentation ==================================

    private IEnumerator PresentRoutine()
    {
        // Skips the frame Build was called on before any input is read.
        yield return null;

        // Held Confirm from the fight's last frame must not land on the default selection.
        // Bounded, so a key the OS has swallowed cannot strand the screen shut.
        float held = 0f;
        // Without a binding manager the wait is skipped entirely.
        KeyBindingManager bindings = KeyBindingManager.Instance;
        // Waits while Confirm is held, for at most 2 unscaled seconds. After that, navigation is
        // armed even if the key still reads as held.
        while (bindings != null && held < 2f && bindings.IsHeld(KeyBindingManager.GameAction.Confirm))
        {
            held += Time.unscaledDeltaTime;
            yield return null;
        }

        // Registration errors are logged, and the fade and bars still run.
        try
        {
            RegisterNavigation();
        }
        catch (Exception ex)
        {
            Debug.LogError($"[{nameof(RunSummaryScreen)}] Navigation registration failed: {ex}");
        }

        // Time is unscaled throughout, so the reveal still plays when the game's time scale is 0.
        float t = 0f;
        // One loop drives both effects for the longer of the two, 0.6 s. The fade finishes at 0.35
        // s and the bars keep filling.
        float duration = Mathf.Max(FadeDuration, BarFillDuration);
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;

            // At t = 0.175 the alpha is 0.5.
            if (canvasGroup != null) { canvasGroup.alpha = Mathf.Clamp01(t / FadeDuration); }
            // The buttons come alive once the fade completes, while the bars are still moving.
            if (t >= FadeDuration) { presented = true; }

            // All bars share one progress value. At t = 0.3 each bar shows half of its own target.
            float fill = Mathf.Clamp01(t / BarFillDuration);
            for (int b = 0; b < bars.Count; b++)
            {
                CodeUIBuilder.SetBarFill(bars[b].fill, Mathf.Lerp(0f, bars[b].target, fill));
            }

            yield return null;
        }

        // After the loop, exact final values are set, because the last frame's t may stop just
        // short of or past the end.
        if (canvasGroup != null) { canvasGroup.alpha = 1f; }
        presented = true;

        // Every bar is set to its exact target, whatever the last frame left.
        for (int b = 0; b < bars.Count; b++)
        {
            CodeUIBuilder.SetBarFill(bars[b].fill, bars[b].target);
        }
    }

    /// <summary>One source of hover: the screen's own. The battle behind it owns a
    /// cursor navigator and input listeners, any of which could otherwise win the input
    /// back.</summary>
    private void RegisterNavigation()
    {
        // Without buttons the battle's input is left alone, because nothing here could take focus.
        if (navTargets.Count == 0) { return; }

        // The battle navigator and the scene's listeners are disabled before this screen claims
        // focus, so they cannot answer the same keys.
        StandDownBattleNavigator();
        StandDownSceneInputListeners();

        // With no field navigator, the EventSystem selection is used for the default button
        // instead.
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
        {
            MonoBehaviour fallback = navTargets[0];
            if (fallback != null && UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(
                    fallback.gameObject);
            }
            return;
        }

        // The focus layer is pushed with this screen as owner, which Release uses to remove it.
        navigator.PushFocus(this);
        focusPushed = true;
        // Hover targets are limited to this screen's buttons, and the first one is hovered at
        // once.
        navigator.SetHoverTargets(navTargets);
        navigator.ForceHover(navTargets[0], true);
    }

    /// <summary>
    /// Disables the scene's key item bars, battle input handlers and field input
    /// handlers, so none of them can react to Confirm or navigation keys while this
    /// screen is up.
    /// </summary>
    private static void StandDownSceneInputListeners()
    {
        // Each instance found is disabled. The three loops work the same way for key item bars,
        // battle input and field input.
        KeyItemBarController[] bars =
            UnityEngine.Object.FindObjectsByType<KeyItemBarController>(
                FindObjectsSortMode.None);
        for (int i = 0; i < bars.Length; i++)
        {
            if (bars[i] != null) { bars[i].enabled = false; }
        }

        BattleInputHandler[] inputs =
            UnityEngine.Object.FindObjectsByType<BattleInputHandler>(FindObjectsSortMode.None);
        for (int i = 0; i < inputs.Length; i++)
        {
            if (inputs[i] != null) { inputs[i].enabled = false; }
        }

        FieldInputHandler[] fieldInputs =
            UnityEngine.Object.FindObjectsByType<FieldInputHandler>(FindObjectsSortMode.None);
        for (int i = 0; i < fieldInputs.Length; i++)
        {
            if (fieldInputs[i] != null) { fieldInputs[i].enabled = false; }
        }
    }

    // Clears the battle cursor's hover and disables it while this screen is up.
    private static void StandDownBattleNavigator()
    {
        // Hover is cleared before disabling, so no battle target is left highlighted behind the
        // screen.
        BattleCursorNavigator battleNavigator = BattleCursorNavigator.Instance;
        if (battleNavigator == null) { return; }
        battleNavigator.ClearHover();
        battleNavigator.enabled = false;
    }

    // ===================== helpers =======================================

    private static Color Pick(Color? value, Color fallback)
    {
        // An alpha at or below 0.001 counts as unset, so a missing or fully transparent setting
        // falls back to the built-in colour.
        return value.HasValue && value.Value.a > 0.001f ? value.Value : fallback;
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        // Color is a struct, so only the local copy changes and the caller's value is untouched.
        color.a = alpha;
        return color;
    }

    /// <summary>The canvas size in reference units: the reference resolution widened or
    /// heightened by the screen's aspect ratio.</summary>
    private static Vector2 CanvasReferenceSize()
    {
        Vector2 reference = CodeUIBuilder.ReferenceResolution;

        // A zero screen dimension, as can happen before the window is ready, falls back to the
        // reference size.
        float width = Screen.width > 0 ? Screen.width : reference.x;
        float height = Screen.height > 0 ? Screen.height : reference.y;
        // This is the scale that fits the reference inside the screen. For example, a 1920x1080
        // reference on a 2560x1080 screen gives min(1.333, 1) = 1.
        float scale = Mathf.Min(width / reference.x, height / reference.y);
        // A scale that is effectively zero would blow up the division below, so the reference size
        // is returned as is.
        if (scale <= 1e-4f) { return reference; }

        // Dividing by the fit scale gives the canvas size in reference units. The example above
        // gives 2560x1080: wider than the reference, at the reference height.
        return new Vector2(width / scale, height / scale);
    }

    private Transform CreateColumnPanel(string name, ColorSettings colors, Vector2 anchor,
        Vector2 pivot, Vector2 position, Vector2 size)
    {
        // The panel is drawn at 88% opacity with raycasts and hover both off, so the backdrop
        // beneath still blocks clicks.
        Image panel = CodeUIBuilder.CreatePanel(content, name,
            WithAlpha(Pick(colors?.topMenuColor, new Color(0.1f, 0.1f, 0.14f, 1f)), 0.88f),
            false, false);
        CodeUIBuilder.Place(panel.rectTransform, anchor, pivot, position, size);
        return panel.transform;
    }

    private static void CreateHeading(Transform panel, string text, float inner)
    {
        // Headings share one position, 20 units down and one padding in from the panel's top-left,
        // at the padding value as font size.
        TextMeshProUGUI heading = CodeUIBuilder.CreateText(panel, "Heading", text, PanelPadding,
            DimText, TextAlignmentOptions.TopLeft);
        heading.textWrappingMode = TextWrappingModes.NoWrap;
        // The heading row takes 32 units below that 20-unit offset, which is why content starts
        // near y = -74 in the columns.
        CodeUIBuilder.Place(heading.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(PanelPadding, -20f), new Vector2(inner, 32f));
    }

    /// <summary>A stat line: the label on the left, the value on the right; moves
    /// <paramref name="y"/> down by <paramref name="stride"/>.</summary>
    private static void AddStatLine(Transform panel, string label, string value, float inner,
        ref float y, float stride, Color? valueColor = null)
    {
        // The row name includes the label, so each stat row is named after what it shows.
        RectTransform row = CodeUIBuilder.CreateRect(panel, "Stat_" + label);
        CodeUIBuilder.Place(row, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(PanelPadding, y), new Vector2(inner, 34f));

        TextMeshProUGUI name = CodeUIBuilder.CreateText(row, "Label", label, 24f, DimText,
            TextAlignmentOptions.Left);
        name.textWrappingMode = TextWrappingModes.NoWrap;
        // The label box is the inner width minus 150 units. The 146-unit value box is
        // right-aligned into that space.
        CodeUIBuilder.Place(name.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
            Vector2.zero, new Vector2(inner - ButtonRowReserve, 34f));

        // The value uses the given colour when there is one, or BodyText otherwise.
        TextMeshProUGUI amount = CodeUIBuilder.CreateText(row, "Value", value, PanelPadding,
            valueColor ?? BodyText, TextAlignmentOptions.Right);
        amount.textWrappingMode = TextWrappingModes.NoWrap;
        amount.overflowMode = TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(amount.rectTransform, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f),
            Vector2.zero, new Vector2(146f, 34f));

        // The caller's cursor moves by the given stride, which may be larger than the 34-unit row
        // height.
        y -= stride;
    }

    /// <summary>
    /// Three fixed greys from light to dark, used when a colour does not depend on the settings.
    /// </summary>
    private static readonly Color BodyText = new Color(0.88f, 0.88f, 0.84f, 1f);
    private static readonly Color DimText = new Color(0.66f, 0.66f, 0.63f, 1f);
    private static readonly Color FaintText = new Color(0.48f, 0.48f, 0.46f, 1f);

    /// <summary>
    /// Pairs one bar's fill image with the clamped fraction it ends at.
    /// </summary>
    private struct BarAnim
    {
        public Image fill;
        public float target;
    }
}
