/*
 * Fills a vertical stack with one row per passive of a member, each labelled with the passive's
 * display name and carrying a hover tooltip with its description from Lua. DisplayPassives keeps
 * every row it makes in a list, and ClearDisplay destroys that list at the start of each fill.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A member's passives, a row each with its description as the tooltip.
/// </summary>
public class PassivesPanel : MonoBehaviour
{
    private static readonly Color RowColor = new Color(1f, 1f, 1f, 0.04f);

    /// <summary>
    /// Rows made by the last DisplayPassives call; only these are destroyed by ClearDisplay.
    /// </summary>
    private readonly List<GameObject> rows = new List<GameObject>();

    private void Awake() => CodeUIBuilder.StackChildren((RectTransform)transform, 2f, 34f);

    /// <summary>
    /// Lists the passives the member learned; with <paramref name="includeGranted"/> also those
    /// their gear grants while worn.
    /// </summary>
    public void DisplayPassives(PartyMember member, bool includeGranted)
    {
        // Clearing first makes each call replace the previous rows instead of adding to them.
        ClearDisplay();
        // Including granted passives lists every active one, which for a party member also takes
        // in the personality; otherwise it lists learned passives minus those granted by
        // equipment.
        IEnumerable<PassiveInstance> passives = includeGranted
            ? member.GetAllActivePassives()
            : member.GetAllLearnedPassives().Where(p => !p.grantedByEquipment);
        foreach (PassiveInstance passive in passives)
        {
            PassiveHeader header = passive.GetHeader();
            Image row = CoreStatsPanel.CreateRow(transform, passive.passiveId, RowColor, out TextMeshProUGUI label, out _);
            // A passive whose header cannot be found still gets a row, labelled with its id and
            // given an empty tooltip.
            label.text = header?.Json.displayName ?? passive.passiveId;
            var tooltip = row.gameObject.AddComponent<FieldMenuTooltipTarget>();
            tooltip.tooltipDescription = header != null ? LuaJsonOverrides.GetDescription<PassiveJson>(header, new PassiveLua(passive)) : "";
            tooltip.ConfigureHoverBackground(row, RowColor, new Color(1f, 1f, 1f, 0.3f));
            row.gameObject.SetActive(true);
            rows.Add(row.gameObject);
        }
    }

    public void ClearDisplay()
    {
        foreach (GameObject row in rows)
        {
            // Deactivating first hides the row at once, because Unity's Destroy only takes effect
            // after the current frame.
            row.SetActive(false);
            Destroy(row);
        }
        rows.Clear();
    }
}
