using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The derived stats (max HP, attack...) of a member, and while a core stat row is hovered, what
/// they would become with one more point there.
/// </summary>
public class DerivedStatsPanel : MonoBehaviour
{
    private static readonly Color RowColor = new Color(1f, 1f, 1f, 0.04f);

    private readonly List<(string key, DerivedStatEntry entry)> entries = new List<(string, DerivedStatEntry)>();

    private void Awake() => CodeUIBuilder.StackChildren((RectTransform)transform, 2f, 34f);

    public void DisplayDerivedStats(PartyMember member)
    {
        EnsureEntries();
        foreach (var (key, entry) in entries) entry.SetValue(member.GetFinalStat(key));
    }

    /// <summary>Shows the preview's values, green where they rise over the current ones and red where they fall.</summary>
    public void DisplayPreviewStats(PartyMember preview, PartyMember current)
    {
        EnsureEntries();
        foreach (var (key, entry) in entries)
        {
            float now = current.GetFinalStat(key);
            float then = preview.GetFinalStat(key);
            if (Mathf.Approximately(now, then)) entry.SetValue(now);
            else entry.SetPreview(then, then > now ? Color.green : Color.red);
        }
    }

    /// <summary>Colours only the stats the preview would change, leaving the numbers as they are.</summary>
    public void HighlightDifferencesOnly(PartyMember preview, PartyMember current, Color color)
    {
        EnsureEntries();
        foreach (var (key, entry) in entries)
        {
            if (!Mathf.Approximately(current.GetFinalStat(key), preview.GetFinalStat(key))) entry.HighlightOnly(color);
        }
    }

    private void EnsureEntries()
    {
        if (entries.Count > 0) return;
        foreach (DerivedStatJson stat in GameDatabase.Instance.DerivedStatDb.All)
        {
            Image row = CoreStatsPanel.CreateRow(transform, stat.id, RowColor, out TextMeshProUGUI label, out TextMeshProUGUI value);
            DerivedStatEntry entry = row.gameObject.AddComponent<DerivedStatEntry>();
            var tooltip = row.gameObject.AddComponent<FieldMenuTooltipTarget>();
            tooltip.tooltipDescription = stat.description;
            CodeUIBuilder.Wire(entry, "statNameText", label);
            CodeUIBuilder.Wire(entry, "valueText", value);
            CodeUIBuilder.Wire(entry, "tooltipTarget", tooltip);
            CodeUIBuilder.Wire(entry, "backgroundImage", row);
            row.gameObject.SetActive(true);
            string key = stat.id.ToLowerInvariant();
            entry.Initialize(key, stat.displayName);
            entries.Add((key, entry));
        }
    }
}
