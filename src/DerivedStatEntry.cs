using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Represents a single derived stat entry (e.g., Max HP, Attack).
/// Supports hover tooltips, preview highlighting, and value display formatting.
/// </summary>
[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class DerivedStatEntry : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
{
    /// <summary>
    /// Scope key for HoverStateOwnerGuard; all derived entries share it, so only one of them owns
    /// the hover at a time.
    /// </summary>
    private const string HoverScope = "ui.derived_stat_entries";
    public float CurrentValue { get; private set; }

    [SerializeField] private TextMeshProUGUI statNameText;           // Name label
    [SerializeField] private TextMeshProUGUI valueText;              // Value label
    [SerializeField] private FieldMenuTooltipTarget tooltipTarget;   // Optional tooltip source
    [SerializeField] private Image backgroundImage;                  // Entry background for visual feedback
    private string statKey;                                          // Stat identifier
    private Color baseColor = Color.clear;
    public Color hoverColor = new Color(0.8f, 1f, 0.8f, 0.5f);
    private bool isHovered = false;    // Internal hover state flag
    private Color previousColor; // store prior value color for better unhover

    private void Awake()
    {
        if (tooltipTarget != null)
        {
            // The tooltip component is switched off, so only this entry's own hover code shows the
            // description.
            tooltipTarget.enabled = false;
        }
    }

    /// <summary>
    /// Initializes the entry with a stat key and a display name.
    /// </summary>
    public void Initialize(string key, string displayName)
    {
        statKey = key;
        if (statNameText != null)
            statNameText.text = displayName;

        if (backgroundImage != null)
        {
            baseColor = backgroundImage.color;
        }
    }

    /// <summary>
    /// Sets the numeric value of the derived stat, with optional highlight.
    /// </summary>
    public void SetValue(float value, bool highlight = false)
    {
        CurrentValue = value;
        valueText.text = Format(value);
        // Any SetValue call drops a yellow hover highlight, because the colour is always set to
        // green or white.
        valueText.color = highlight ? Color.green : Color.white;
    }

    public void HighlightOnly(Color color)
    {
        valueText.color = color;
    }

    /// <summary>
    /// Sets a preview value and color (e.g., for red/yellow indication).
    /// </summary>
    public void SetPreview(float previewValue, Color color)
    {
        valueText.text = Format(previewValue);
        valueText.color = color;
    }

    /// <summary>
    /// Restores the current value and resets preview coloring.
    /// </summary>
    public void ClearPreview()
    {
        SetValue(CurrentValue, false); // reset to current
    }

    /// <summary>
    /// Applies a computed stat description to the tooltip target.
    /// Intended for core-derived stats where description depends on current/preview state.
    /// </summary>
    public void SetDescription(string description)
    {
        if (tooltipTarget != null)
        {
            tooltipTarget.tooltipDescription = description;
        }
    }

    /// <summary>
    /// Returns whether this entry currently holds a non-zero value.
    /// </summary>
    public bool IsBaseStat()
    {
        // Despite its name, this only reports whether the value is non-zero.
        return !Mathf.Approximately(CurrentValue, 0f);
    }

    private void OnDisable()
    {
        // Disabling while hovered runs the unhover path, so the pointer and tooltip do not stay
        // behind on a hidden entry.
        OnUnhovered();
    }

    /// <summary>
    /// Marks this entry as a base stat. Currently has no effect.
    /// </summary>
    public void MarkAsBaseStat()
    {
    }

    // ------------------------
    // Hover Handling
    // ------------------------

    /// <summary>
    /// Handles pointer hover: highlight and tooltip display.
    /// </summary>
    public void OnHovered()
    {
        // Guards against enter and move both calling OnHovered, so previousColor is captured only
        // once.
        if (isHovered)
        {
            return;
        }

        isHovered = true;
        HoverStateOwnerGuard.Claim(HoverScope, this);
        bool battleInspect = IsBattleInspectContext();
        if (battleInspect)
        {
            // Battle inspect uses the battle finger cursor and a white background instead of the
            // field pointer and hover tint.
            BattleFingersManager.Instance?.ShowFinger(
                transform, transform as RectTransform, false, false, null, false, "", null);
        }
        else
        {
            FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
        }

        // Visual hover effect
        if (backgroundImage != null)
            backgroundImage.color = battleInspect ? Color.white : hoverColor;

        // Tooltip
        if (tooltipTarget != null && !string.IsNullOrEmpty(tooltipTarget.tooltipDescription))
        {
            FieldMenu fieldMenu = FieldMenu.For(this);
            if (fieldMenu != null)
            {
                fieldMenu.ShowTooltip(tooltipTarget.tooltipDescription);
            }
            else if (RecruitMenu.Instance != null)
            {
                RecruitMenu.Instance.ShowTooltip(tooltipTarget.tooltipDescription);
            }
            else
            {
                RecruitSlayMenu recruitSlay = GetComponentInParent<RecruitSlayMenu>(true);
                if (recruitSlay != null)
                {
                    recruitSlay.ShowTooltip(tooltipTarget.tooltipDescription);
                }
                else
                {
                    BattleInspectMenu.Instance?.ShowTooltip(tooltipTarget.tooltipDescription);
                }
            }
        }

        // Highlight value text
        if (valueText.color != Color.yellow)
        {
            previousColor = valueText.color;
        }
        valueText.color = Color.yellow;
    }

    /// <summary>
    /// Handles pointer exit: restores original colors and clears tooltip/highlight.
    /// </summary>
    public void OnUnhovered()
    {
        if (!isHovered)
        {
            return;
        }
        isHovered = false;
        // isHovered is cleared first; if another entry now owns the scope, its pointer and tooltip
        // are kept and only this flag changes.
        if (!HoverStateOwnerGuard.Release(HoverScope, this))
        {
            return;
        }

        if (IsBattleInspectContext())
            BattleFingersManager.Instance?.ClearAllFingers();
        else
            FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);

        // Restore background color
        if (backgroundImage != null)
            backgroundImage.color = baseColor;

        FieldMenu fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null)
        {
            fieldMenu.ShowMetaData();
        }
        else if (RecruitMenu.Instance != null)
        {
            RecruitMenu.Instance.ShowMetaData();
        }
        else
        {
            RecruitSlayMenu recruitSlay = GetComponentInParent<RecruitSlayMenu>(true);
            if (recruitSlay != null)
            {
                recruitSlay.ShowMetaData();
            }
            else
            {
                BattleInspectMenu.Instance?.ShowMetaData();
            }
        }
        // previousColor is restored even if SetValue changed the colour during the hover.
        valueText.color = previousColor;
    }

    // ------------------------
    // Formatting
    // ------------------------

    /// <summary>
    /// Formats a stat value: up to two decimals for non-integer values, otherwise whole number.
    /// </summary>
    private string Format(float val)
    {
        // Approximately treats values within float tolerance of a whole number as integers, so
        // 30.0000001 prints as "30"; the int cast truncates, so the input must fit in an int.
        if (!Mathf.Approximately(val % 1f, 0f))
            return val.ToString("0.##");

        return ((int)val).ToString();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // When a HoverSelectable drives this entry, raw pointer events are ignored so hover is not
        // handled twice.
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        FieldCursorNavigator.NotifyPointerUsed();
        BattleCursorNavigator.NotifyPointerUsed();
        OnHovered();
    }

    public void OnPointerMove(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        // Move re-hovers after keyboard mode ends while the pointer is already inside; the
        // isHovered check avoids repeated calls.
        if (CursorModeService.IsKeyboardModeActive || isHovered) return;
        OnHovered();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        OnUnhovered();
    }

    private static bool IsBattleInspectContext()
    {
        // Battle context means the inspect menu exists and is active in the hierarchy.
        BattleInspectMenu instance = BattleInspectMenu.GetOrFindInstance();
        return instance != null && instance.gameObject.activeInHierarchy;
    }
}
