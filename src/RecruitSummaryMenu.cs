/*
 * Builds text pages about a party member, covering name, core stats, equipment and learned sigils,
 * and shows them in one AdvancedTextDisplayer with a SmoothScaler for the panel. Each Show method
 * collects lines, joins them with newlines and replaces whatever text was displayed before, then
 * shows the scaler. Hide clears the text and hides the scaler. The negative execution order makes
 * this Awake, and so Instance, run before scripts with the default order.
 */
using System.Collections.Generic;
using UnityEngine;

[DefaultExecutionOrder(-100)]
public class RecruitSummaryMenu : MonoBehaviour
{
    [SerializeField]
    private AdvancedTextDisplayer textDisplayer;
    [SerializeField]
    private SmoothScaler scaler;
    public static RecruitSummaryMenu Instance { get; private set; }

    private void Awake()
    {
        // The last instance to wake becomes Instance.
        Instance = this;
        if (scaler == null)
        {
            scaler = GetComponent<SmoothScaler>();
        }
        if (scaler != null)
        {
            scaler.ShowOnAwake = false;
        }
    }

    private void Start()
    {
        // The panel starts empty and hidden. ResetScale runs after Hide, and ShowOnAwake was
        // already turned off in Awake.
        Hide();
        scaler?.ResetScale();
    }

    public void ShowSummary(PartyMember recruit)
    {
        if (recruit == null || textDisplayer == null)
        {
            return;
        }

        List<string> lines = new List<string>();
        lines.Add($"<b>{recruit.Name}</b>");
        // Empty strings become blank lines after the newline join and separate the sections.
        lines.Add("");

        // Print core stats
        lines.Add("<b>Core Stats</b>");
        // Adds one line per core stat in database order. Ids are lowercased before GetFinalStat,
        // and the float uses default current-culture formatting, so 12 prints as "12" and 12.5 as
        // "12.5" in an invariant-style culture.
        foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
        {
            string statId = stat.id.ToLowerInvariant();
            float val = recruit.GetFinalStat(statId);
            lines.Add($"{stat.displayName}: {val}");
        }

        lines.Add("");
        lines.Add("<b>Learned Sigils</b>");

        foreach (var sigilName in GetLearnedSigils(recruit))
        {
            lines.Add($"- {sigilName}");
        }

        // Replaces the displayer's text outright. A missing scaler still leaves the text set.
        textDisplayer.DisplayText(string.Join("\n", lines));
        scaler?.Show();
    }

    /// <summary>
    /// Gives the same header and core stat section as ShowSummary, without the sigil list.
    /// </summary>
    public void ShowStats(PartyMember recruit)
    {
        if (recruit == null || textDisplayer == null)
        {
            return;
        }

        List<string> lines = new List<string>();
        lines.Add($"<b>{recruit.Name}</b>");
        lines.Add("");
        lines.Add("<b>Core Stats</b>");

        foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
        {
            string statId = stat.id.ToLowerInvariant();
            float val = recruit.GetFinalStat(statId);
            lines.Add($"{stat.displayName}: {val}");
        }

        textDisplayer.DisplayText(string.Join("\n", lines));
        scaler?.Show();
    }

    public void ShowEquipment(PartyMember recruit)
    {
        if (recruit == null || textDisplayer == null)
        {
            return;
        }

        List<string> lines = new List<string>();
        lines.Add($"<b>{recruit.Name}</b>");
        lines.Add("");
        lines.Add("<b>Equipment</b>");

        // Slots are listed in a fixed order, and each one always prints a line.
        AddGearLine(lines, "Mainhand", recruit.Mainhand);
        AddGearLine(lines, "Offhand",  recruit.Offhand);
        AddGearLine(lines, "Chest",    recruit.Chest);
        AddGearLine(lines, "Relic A",  recruit.RelicA);
        AddGearLine(lines, "Relic B",  recruit.RelicB);

        textDisplayer.DisplayText(string.Join("\n", lines));
        scaler?.Show();
    }

    public void ShowSigils(PartyMember recruit)
    {
        if (recruit == null || textDisplayer == null)
        {
            return;
        }

        List<string> lines = new List<string>();
        lines.Add($"<b>{recruit.Name}</b>");
        lines.Add("");
        lines.Add("<b>Learned Sigils</b>");

        foreach (var sigilName in GetLearnedSigils(recruit))
        {
            lines.Add($"- {sigilName}");
        }

        textDisplayer.DisplayText(string.Join("\n", lines));
        scaler?.Show();
    }

    public void Hide()
    {
        textDisplayer?.Clear();
        scaler?.Hide();
    }

    private void AddGearLine(List<string> lines, string slot, string itemId)
    {
        // "None" covers both an empty slot and an id that the database does not resolve.
        string name = "None";
        if (!string.IsNullOrEmpty(itemId))
        {
            var equip = GameDatabase.Instance.Get<EquipmentJson>(itemId);
            if (equip != null)
            {
                name = equip.displayName;
            }
        }
        lines.Add($"{slot}: {name}");
    }

    /// <summary>
    /// Lazily yields display names for learned passives first, then learned non-temporary actions,
    /// each in its collection's enumeration order. When the database lookup returns null, the raw
    /// key is shown instead.
    /// </summary>
    private IEnumerable<string> GetLearnedSigils(PartyMember m)
    {
        // Passives
        foreach (var kvp in m.AllKnownPassives)
        {
            if (kvp.Value.learned)
            {
                var h = GameDatabase.Instance.GetPassive(kvp.Key);
                yield return h?.Json.displayName ?? kvp.Key;
            }
        }

        // Actions (skip temporary)
        foreach (var kvp in m.AllKnownActions)
        {
            if (kvp.Value.learned && !kvp.Value.isTemporary)
            {
                var h = GameDatabase.Instance.GetAction(kvp.Key);
                yield return h?.Json.displayName ?? kvp.Key;
            }
        }
    }
}
