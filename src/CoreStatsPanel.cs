using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The core stats (STR, INT, AGI, STA...) of one member, a row each. Rows stay the same objects
/// while the same member is shown, so the cursor can rest on a row while points are spent on it.
/// </summary>
public class CoreStatsPanel : MonoBehaviour
{
    private static readonly Color RowColor = new Color(1f, 1f, 1f, 0.06f);

    private readonly List<CoreStatEntry> entries = new List<CoreStatEntry>();
    private PartyMember shownMember;

    public IReadOnlyList<CoreStatEntry> Entries => entries;

    private void Awake() => CodeUIBuilder.StackChildren((RectTransform)transform, 4f, 44f);

    /// <summary>
    /// Shows the member's base stats; the stat just raised, if any, reads green. Read-only rows
    /// (a recruit's) show the same values with nothing to spend.
    /// </summary>
    public void DisplayCoreStats(PartyMember member, string changedKey, bool readOnly = false)
    {
        if (member != shownMember || entries.Count == 0)
        {
            Clear();
            shownMember = member;
            foreach (CoreStatJson stat in GameDatabase.Instance.CoreStatDb.All)
            {
                CoreStatEntry entry = AddEntry(stat);
                if (readOnly) entry.InitializeReadOnly(stat.id, stat.displayName);
                else entry.Initialize(member, stat.id, stat.displayName);
            }
        }
        foreach (CoreStatEntry entry in entries)
            entry.SetValue(member.GetBaseStat(entry.BaseStatKey), entry.BaseStatKey == changedKey ? Color.green : Color.white);
    }

    /// <summary>A unit's stats as they stand in battle; nothing can be spent here.</summary>
    public void DisplayBattleStats(BattleUnit unit)
    {
        Clear();
        foreach (CoreStatJson stat in GameDatabase.Instance.CoreStatDb.All)
        {
            CoreStatEntry entry = AddEntry(stat);
            entry.InitializeReadOnly(stat.id, stat.displayName);
            entry.SetValue(unit.GetFinalStat(stat.id.ToLowerInvariant()));
        }
    }

    private CoreStatEntry AddEntry(CoreStatJson stat)
    {
        Image row = CreateRow(transform, stat.id, RowColor, out TextMeshProUGUI label, out TextMeshProUGUI value);
        // The entry goes on before the tooltip target, so it is the hover target the row's
        // selectable finds first.
        CoreStatEntry entry = row.gameObject.AddComponent<CoreStatEntry>();
        row.gameObject.AddComponent<FieldMenuTooltipTarget>().tooltipDescription = stat.description;
        CodeUIBuilder.Wire(entry, "statNameText", label);
        CodeUIBuilder.Wire(entry, "valueText", value);
        CodeUIBuilder.Wire(entry, "backgroundImage", row);
        row.gameObject.SetActive(true);
        entries.Add(entry);
        return entry;
    }

    private void Clear()
    {
        foreach (CoreStatEntry entry in entries)
        {
            entry.gameObject.SetActive(false);
            Destroy(entry.gameObject);
        }
        entries.Clear();
        shownMember = null;
    }

    /// <summary>
    /// A selectable row: background, "Name" on the left and "Value" on the right. It is returned
    /// inactive, so the caller can add its hover target and references before it wakes.
    /// </summary>
    internal static Image CreateRow(Transform parent, string name, Color color, out TextMeshProUGUI label, out TextMeshProUGUI value)
    {
        Image row = CodeUIBuilder.CreatePanel(parent, name, color, false, true);
        row.gameObject.SetActive(false);
        // No height of its own: the list it sits in gives it the list's row height.
        row.rectTransform.sizeDelta = Vector2.zero;
        label = CodeUIBuilder.CreateText(row.transform, "Name", "", 24f, Color.white, TextAlignmentOptions.Left);
        CodeUIBuilder.Stretch(label.rectTransform);
        label.rectTransform.offsetMin = new Vector2(12f, 0f);
        value = CodeUIBuilder.CreateText(row.transform, "Value", "", 24f, Color.white, TextAlignmentOptions.Right);
        CodeUIBuilder.Stretch(value.rectTransform);
        value.rectTransform.offsetMax = new Vector2(-12f, 0f);
        CodeUIBuilder.MakeSelectable(row.gameObject);
        return row;
    }
}
