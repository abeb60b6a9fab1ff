/*
 * Initialize builds the label once, then fills in the name, a Lua-resolved description and a
 * learned-or-dimmed colour, looking the sigil up as a passive or an action; the hover handlers
 * then show and clear the pointer and tooltip.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// One sigil of the shown job: its name, dimmed until the member has learned it. Hovering shows its
/// description as the field menu's tooltip.
/// </summary>
public class JobSigilEntry : MonoBehaviour, IHoverTarget
{
    private static readonly Color LearnedColor = Color.white;
    /// <summary>
    /// Same white as learned but at 40% alpha, so unlearned sigils dim without changing colour.
    /// </summary>
    private static readonly Color UnlearnedColor = new Color(1f, 1f, 1f, 0.4f);

    private TextMeshProUGUI label;
    private string description;

    /// <summary>Builds the label on first use, so a blank prefab instance works.</summary>
    public void Initialize(PartyMember member, Sigil sigil, bool isLearned)
    {
        if (label == null)
        {
            CodeUIBuilder.MakeSelectable(gameObject);
            label = CodeUIBuilder.CreateText(transform, "Label", "", 24f, LearnedColor, TextAlignmentOptions.Left);
            CodeUIBuilder.Stretch(label.rectTransform);
        }

        string name;
        // Any type other than Passive is looked up as an action.
        if (sigil.Type == Sigil.SigilType.Passive)
        {
            PassiveHeader header = GameDatabase.Instance.GetPassive(sigil.SigilId);
            name = header?.Json.displayName;
            // A temporary instance owned by the member lets the description read that member; no
            // header leaves it null, so hovering shows no tooltip.
            description = header == null ? null : LuaJsonOverrides.GetDescription(header,
                new PassiveLua(new PassiveInstance { passiveId = sigil.SigilId, Owner = member }));
        }
        else
        {
            ActionHeader header = GameDatabase.Instance.GetAction(sigil.SigilId);
            name = header?.Json.displayName;
            description = header == null ? null
                : LuaJsonOverrides.GetDescription(header, new ActionLua(ActionInstance.FromAbilityForDescription(header, member)));
        }

        // With no header or display name, the raw sigil id is shown.
        label.text = name ?? sigil.SigilId;
        label.color = isLearned ? LearnedColor : UnlearnedColor;
    }

    public void OnHovered()
    {
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
        if (!string.IsNullOrEmpty(description))
            FieldMenu.For(this)?.ShowTooltip(description);
    }

    public void OnUnhovered()
    {
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        // Unhovering returns the menu to its metadata view.
        FieldMenu.For(this)?.ShowMetaData();
    }
}
