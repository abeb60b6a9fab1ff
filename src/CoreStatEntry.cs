using MoonSharp.Interpreter;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Represents an individual core stat (STR, INT, AGI, STA) entry in the Core Meter UI.
/// Displays its name and current value, and supports hover, selection, and stat-spending interactions.
/// Can be initialized to participate in derived stat preview behavior (hover + interaction).
/// </summary>
[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class CoreStatEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler, ISubmitHandler
{
    [Header("UI References")]
    [SerializeField] private TextMeshProUGUI statNameText;  // Label for stat name
    [SerializeField] private TextMeshProUGUI valueText;    // Label for stat value
    [SerializeField] private Image backgroundImage;        // Background panel for visual feedback

    /// <summary>
    /// Lower-cased on every initialize, so stat lookups and the key passed to the Lua hook are
    /// always lower case whatever casing the caller used.
    /// </summary>
    private string baseStatKey;    // Stat identifier (e.g. “str”, “maxhp”)
    private float baseValue;       // Cached current stat value
    private Color baseColor = Color.clear;
    public Color hoverColor = Color.white;

    private PartyMember target;          // Reference to the actual PartyMember in the roster
    private PartyMember previewCopy;     // Clone used for live stat preview
    private bool isPreviewActive = false;// Tracks whether preview visuals are active
    /// <summary>
    /// Set when hovering with no unspent points; cleared on unhover together with isPreviewActive.
    /// </summary>
    private bool isPassivePreview = false; // No reward available; hover shows no-preview highlights only

    public string BaseStatKey => baseStatKey;
    /// <summary>
    /// One point is what a spend adds; the preview paths below add a literal 1 rather than reading
    /// this constant.
    /// </summary>
    private const int delta = 1;

    /// <summary>
    /// Initializes this entry with a stat key, user-facing name, and link to the PartyMember being edited.
    /// Caches the original color, clones the member for non-destructive preview, and applies label text.
    /// </summary>
    public void Initialize(PartyMember member, string statKey, string displayName)
    {
        target = member;
        baseStatKey = statKey.ToLowerInvariant();

        // Set the stat name on the label
        if (statNameText != null)
            statNameText.text = displayName;

        // Cache original background color for later restoration
        if (backgroundImage != null)
        {
            baseColor = backgroundImage.color;
        }

        // Clone the party member for safe modification during preview
        previewCopy = new PartyMember();
        // The clone is taken here so previewCopy is never null for an editable entry; OnHovered
        // copies into it again before each preview so it never shows stale data.
        target.CopyTo(previewCopy);
        isPreviewActive = false;
    }

    /// <summary>
    /// Read-only variant used by character info flows (battle inspect).
    /// Keeps hover visuals but disables stat spending and preview mutation.
    /// </summary>
    public void InitializeReadOnly(string statKey, string displayName)
    {
        // A null target makes OnHovered stop after the tooltip and makes click and submit do
        // nothing, so nothing can be spent from this entry.
        target = null;
        baseStatKey = statKey.ToLowerInvariant();

        if (statNameText != null)
            statNameText.text = displayName;

        if (backgroundImage != null)
        {
            baseColor = backgroundImage.color;
        }

        // previewCopy stays null here, which is only safe because every path that touches it
        // checks target first.
        previewCopy = null;
        isPreviewActive = false;
    }

    /// <summary>
    /// Sets the visible value of this stat without color change.
    /// Also stores the original value for restoration after preview/unfocus.
    /// </summary>
    public void SetValue(float value)
    {
        SetValue(value, Color.white);
    }

    /// <summary>
    /// Sets the visible value of this stat with a specified color (green, red, white).
    /// Also stores the original value for restoration after preview/unfocus.
    /// </summary>
    public void SetValue(float value, Color color)
    {
        // Only SetValue updates baseValue; SetPreview leaves it alone, so ClearPreview can always
        // return to the last committed value.
        baseValue = value;
        // "0.##" prints at most two decimals and drops trailing zeros, so 12.5 shows as "12.5",
        // 12.345 as "12.35" and 12 as "12".
        valueText.text = value.ToString("0.##"); // Maintains clean formatting
        valueText.color = color;
    }

    /// <summary>
    /// Temporarily sets this entry’s displayed value and color for preview purposes.
    /// Does not alter the cached baseValue.
    /// </summary>
    public void SetPreview(float value, Color color)
    {
        valueText.text = value.ToString("0.##");
        valueText.color = color;
    }

    /// <summary>
    /// Clears any temporary preview display and restores the original stat value and white color.
    /// </summary>
    public void ClearPreview()
    {
        valueText.text = baseValue.ToString("0.##");
        valueText.color = Color.white;
    }

    /// <summary>
    /// Called when this entry is hovered.
    /// Highlights background, shows tooltip (if available), and performs a live preview
    /// of how the derived stats would look after incrementing this stat.
    /// </summary>
    public void OnHovered()
    {
        // Claims the shared derived-stats preview before anything else, so a later Release tells
        // OnUnhovered whether this entry still owns the preview or another entry has taken it
        // over.
        DerivedStatsPreviewGuard.Claim(this);
        FieldMenu field = FieldMenu.For(this);
        RecruitMenu recruit = RecruitMenu.Instance;
        RecruitSlayMenu recruitSlay = GetComponentInParent<RecruitSlayMenu>(true);
        // Any active recruit screen, or a field menu in inspect mode, counts as read-only: the
        // hover is shown but no stat point is simulated.
        bool readOnlyInspect =
            (recruit != null && recruit.isActiveAndEnabled && recruit.gameObject.activeInHierarchy) ||
            (recruitSlay != null && recruitSlay.isActiveAndEnabled && recruitSlay.gameObject.activeInHierarchy) ||
            (field != null && field.IsReadOnlyInspect);
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);

        // Visual hover feedback: use a neutral hover tint that does not look like a selection
        if (backgroundImage != null)
            backgroundImage.color = readOnlyInspect ? Color.white : hoverColor;

        // Show tooltip (direct from this entry — avoids relying on OnSelect firing in all contexts)
        FieldMenuTooltipTarget tip = GetComponent<FieldMenuTooltipTarget>();
        // The tooltip goes to the first host found (field menu, then the recruit menu, then a
        // recruit-slay parent); an empty description shows nothing.
        if (tip != null && !string.IsNullOrEmpty(tip.tooltipDescription))
        {
            if (field != null)
                field.ShowTooltip(tip.tooltipDescription);
            else if (RecruitMenu.Instance != null)
                RecruitMenu.Instance.ShowTooltip(tip.tooltipDescription);
            else if (recruitSlay != null)
                recruitSlay.ShowTooltip(tip.tooltipDescription);
        }

        // Read-only entries and entries with no key stop here, after the hover visuals and
        // tooltip.
        if (target == null || string.IsNullOrEmpty(baseStatKey))
            return;

        bool hasRewardAvailable = target.UnspentStatPoints > 0;
        isPassivePreview = !hasRewardAvailable;

        // Refresh the preview clone with latest source data
        target.CopyTo(previewCopy);

        // The Lua onStatUp hook runs only when a point could really be spent, with the live member
        // as the old state and the clone as the new one, so scripts can add their effects to the
        // preview.
        if (!readOnlyInspect && hasRewardAvailable)
        {
            // Simulate spending 1 point on this stat in the preview copy
            float baseStatValue = previewCopy.GetBaseStat(baseStatKey);
            // The +1 goes on the base stat and derived stats are recomputed, so the panel shows
            // final values; for example base STR 10 is previewed as 11.
            previewCopy.SetBaseStat(baseStatKey, baseStatValue + 1);
            previewCopy.RecalculateDerivedStats();

            Script script = LuaEnvironment.Instance.CoreScript;
            PartyMemberLua luaCurrent = new PartyMemberLua(target);
            PartyMemberLua luaPreview = new PartyMemberLua(previewCopy);
            // If core.onStatUp is not a function the Lua step is skipped; Globals.Get("core") must
            // still resolve to a table, or .Table is null.
            DynValue onStatUp = script.Globals.Get("core").Table.Get("onStatUp");
            if (onStatUp.Type == DataType.Function)
            {
                script.Call(onStatUp, luaCurrent, luaPreview, DynValue.NewString(baseStatKey));
            }
        }
        // "No spending preview" state still uses hover visuals, but does not mutate preview data.
        else if (!readOnlyInspect)
        {
            // The passive path also adds one point, without the Lua hook, only to find which
            // derived stats would change so they can be marked yellow; nothing is spent.
            float baseStatValue = previewCopy.GetBaseStat(baseStatKey);
            previewCopy.SetBaseStat(baseStatKey, baseStatValue + 1);
            previewCopy.RecalculateDerivedStats();
        }

        // Preview value for the core stat itself
        if (!readOnlyInspect && hasRewardAvailable)
        {
            float previewValue = previewCopy.GetBaseStat(baseStatKey);
            SetPreview(previewValue, Color.green);

            // Update derived preview panel
            DerivedStatsPanel derivedPanel = field?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);
            if (derivedPanel == null)
            {
                Debug.LogWarning("[CoreStatEntry] DerivedStatsPanel missing in Status state during active preview.");
            }
            else
            {
                derivedPanel.DisplayPreviewStats(previewCopy, target);
            }
        }
        else if (!readOnlyInspect)
        {
            // Yellow on the core value itself marks that a point would affect this stat but none
            // is available.
            valueText.color = Color.yellow;

            DerivedStatsPanel derivedPanel = field?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);
            if (derivedPanel == null)
            {
                Debug.LogWarning("[CoreStatEntry] DerivedStatsPanel missing in Status state during passive preview.");
            }
            else
            {
                derivedPanel.HighlightDifferencesOnly(previewCopy, target, Color.yellow);
            }
        }
        else
        {
            valueText.color = Color.white;
        }

        // ------------------------------
        // Update party entry HP/MP display during preview
        // ------------------------------
        if (!readOnlyInspect && hasRewardAvailable)
        {
            // The party entry's HP and MP bars show the preview's max values, while current HP and
            // MP stay as they are.
            FieldMenuPartyEntry selectedEntry = field?.selectedEntry;
            if (selectedEntry != null)
            {
                selectedEntry.SetHPDisplay(previewCopy.GetFinalStat("maxhp"), previewCopy.CurrHP);
                selectedEntry.SetMPDisplay(previewCopy.GetFinalStat("maxmp"), previewCopy.CurrMP);
            }
        }
        else if (!readOnlyInspect)
        {
            float currentMaxHP = target.GetFinalStat("maxhp");
            float previewMaxHP = previewCopy.GetFinalStat("maxhp");
            FieldMenuPartyEntry selectedEntry = field?.selectedEntry;
            if (selectedEntry != null)
            {
                // The passive path only flags HP or MP when the preview max really differs from
                // the live max, compared with Approximately so float noise does not trigger a
                // flag.
                if (!Mathf.Approximately(currentMaxHP, previewMaxHP))
                    selectedEntry.SetHPPassivePreview();

                float currentMaxMP = target.GetFinalStat("maxmp");
                float previewMaxMP = previewCopy.GetFinalStat("maxmp");
                if (!Mathf.Approximately(currentMaxMP, previewMaxMP))
                    selectedEntry.SetMPPassivePreview();
            }
        }

        // Set even on the read-only and no-target paths that reach here, so unhover always runs
        // ClearPreview.
        isPreviewActive = true;
    }

    /// <summary>
    /// Called when this entry is unhovered.
    /// Restores original background color and resets any preview visuals.
    /// </summary>
    public void OnUnhovered()
    {
        // Release returns false when another entry has claimed the guard since, in which case the
        // pointer, derived panel, vitals and metadata belong to that entry and are left alone.
        bool ownsDerivedGuard = DerivedStatsPreviewGuard.Release(this);
        FieldMenu field = FieldMenu.For(this);
        RecruitMenu recruit = RecruitMenu.Instance;
        RecruitSlayMenu recruitSlay = GetComponentInParent<RecruitSlayMenu>(true);
        if (ownsDerivedGuard)
            FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        bool readOnlyInspect =
            (recruit != null && recruit.isActiveAndEnabled && recruit.gameObject.activeInHierarchy) ||
            (recruitSlay != null && recruitSlay.isActiveAndEnabled && recruitSlay.gameObject.activeInHierarchy) ||
            (field != null && field.IsReadOnlyInspect);

        // Restore background color
        if (backgroundImage != null)
            backgroundImage.color = baseColor;

        // If a preview was active, restore the entry's original value and refresh derived stats
        if (isPreviewActive)
        {
            // Derived values are only restored by the guard's owner, so moving quickly between two
            // stats cannot wipe the newer entry's preview.
            if (!readOnlyInspect && ownsDerivedGuard)
            {
                DerivedStatsPanel derivedPanel = field?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);
                if (derivedPanel != null)
                {
                    // Restore derived stats to real values
                    derivedPanel.DisplayDerivedStats(target);
                }

                // Restore party entry vitals to real (non-preview) values
                FieldMenuPartyEntry selectedEntry = field?.selectedEntry;
                if (selectedEntry != null)
                {
                    selectedEntry.RefreshVitals();
                }
            }

            // Reset core stat field to show real value without preview modifications
            ClearPreview();
        }

        // The metadata host is chosen in the same order as the tooltip host in OnHovered.
        if (ownsDerivedGuard)
        {
            // Restore metadata
            if (field != null)
                field.ShowMetaData();
            else if (RecruitMenu.Instance != null)
                RecruitMenu.Instance.ShowMetaData();
            else
                recruitSlay?.ShowMetaData();
        }

        isPreviewActive = false;
        isPassivePreview = false; // Also clear passive preview state
    }

    /// <summary>
    /// Spends one unspent stat point on this stat when left-clicked,
    /// notifies the core script and refreshes the status panels.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (target == null) return;
        // Spending is blocked in field inspect mode; the recruit screens are not checked here.
        if (FieldMenu.For(this) != null && FieldMenu.For(this).IsReadOnlyInspect) return;

        if (target.UnspentStatPoints <= 0)
            return; // Nothing to spend

        // Allow only left mouse button to count as a valid click
        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        // Clone for event: the "old values" copy includes the pre-spend state
        PartyMember oldValues = new PartyMember();
        // The pre-spend snapshot is taken before SpendStatPoint, so the Lua hook receives real
        // before and after states.
        target.CopyTo(oldValues);

        // Apply the actual stat increase
        target.SpendStatPoint(baseStatKey);
        target.RecalculateDerivedStats();

        // Notify core unlock logic / event hooks before refreshing the UI
        PartyMemberLua oldLua = new PartyMemberLua(oldValues);
        PartyMemberLua newLua = new PartyMemberLua(target);
        Script script = LuaEnvironment.Instance.CoreScript;
        DynValue onStatUp = script.Globals.Get("core").Table.Get("onStatUp");
        // The hook runs before the panels refresh, so any changes it makes to target appear in the
        // redrawn values.
        if (onStatUp.Type == DataType.Function)
        {
            script.Call(onStatUp, oldLua, newLua, DynValue.NewString(baseStatKey));
        }

        // Refresh from the live object so entry, derived stats, and selected party vitals share one binding
        FieldMenu field = FieldMenu.For(this);
        if (field != null)
        {
            // With a field menu present, the status panels and selectedEntry are assumed to exist;
            // none of them is null-checked.
            DerivedStatsPanel derivedPanel = field.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);
            field.GetPanel<CoreStatsPanel>(FieldMenu.FieldMenuState.Status)
                .DisplayCoreStats(target, baseStatKey);
            derivedPanel.DisplayDerivedStats(target);
            field.selectedEntry.RefreshVitals();
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        // Read-only entries ignore submit; OnPointerClick repeats this check and its other guards.
        if (target == null) return;

        // Treat a submit just like a left mouse click
        PointerEventData fakeEvent = new PointerEventData(EventSystem.current)
        {
            button = PointerEventData.InputButton.Left
        };

        // Call the actual stat spending logic
        OnPointerClick(fakeEvent);
    }
}
