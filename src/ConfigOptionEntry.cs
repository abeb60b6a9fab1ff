using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One row of a config screen: a label on the left and the option's current value ("ON", "DONE",
/// "CUSTOM") on the right, in a child named "Value". Confirm, a click or Right selects it (Left as
/// well when it says so, for on/off rows); the action gets -1, 0 or +1 for Left, Confirm or Right.
/// </summary>
public class ConfigOptionEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    static readonly Color NormalBack = new Color(1f, 1f, 1f, 0.06f);
    static readonly Color LitBack = new Color(0.85f, 0.68f, 0.25f, 0.9f);
    static readonly Color DarkText = new Color(0.08f, 0.08f, 0.1f, 1f);

    Image background;
    TextMeshProUGUI labelText;
    TextMeshProUGUI valueText;
    Func<string> value;
    Action<int> onSelect;
    bool leftAlsoSelects;
    bool hovered;

    public static ConfigOptionEntry Create(RectTransform parent, string name, string label, Func<string> value,
        Action<int> onSelect, bool leftAlsoSelects = false)
    {
        Image background = CodeUIBuilder.CreatePanel(parent, name, NormalBack, false, true);
        var entry = background.gameObject.AddComponent<ConfigOptionEntry>();
        entry.background = background;
        entry.value = value;
        entry.onSelect = onSelect;
        entry.leftAlsoSelects = leftAlsoSelects;

        entry.labelText = CodeUIBuilder.CreateText(background.transform, "Label", label, 40f, Color.white, TextAlignmentOptions.Left);
        CodeUIBuilder.Stretch(entry.labelText.rectTransform);
        entry.labelText.rectTransform.offsetMin = new Vector2(32f, 0f);
        entry.valueText = CodeUIBuilder.CreateText(background.transform, "Value", string.Empty, 40f, Color.white, TextAlignmentOptions.Right);
        CodeUIBuilder.Stretch(entry.valueText.rectTransform);
        entry.valueText.rectTransform.offsetMax = new Vector2(-32f, 0f);

        CodeUIBuilder.MakeSelectable(background.gameObject);
        entry.Refresh();
        return entry;
    }

    public void Refresh()
    {
        valueText.text = value != null ? value() : string.Empty;
        background.color = hovered ? LitBack : NormalBack;
        labelText.color = valueText.color = hovered ? DarkText : Color.white;
    }

    /// <summary>Left or Right on the hovered row: true when the row took it as a selection, false
    /// when the cursor should move instead.</summary>
    public bool TakesDirection(int direction)
    {
        if (direction < 0 && !leftAlsoSelects) return false;
        Select(direction);
        return true;
    }

    void Select(int direction)
    {
        onSelect?.Invoke(direction);
        Refresh();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
        Select(0);
    }

    public void OnHovered()
    {
        hovered = true;
        Refresh();
    }

    public void OnUnhovered()
    {
        hovered = false;
        Refresh();
    }
}
