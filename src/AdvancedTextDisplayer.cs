using TMPro;
using UnityEngine;

/// <summary>
/// A text box for tooltips and info panes: rich text shown in the TMP text on or under this object
/// (one is made when there is none), and Clear empties it.
/// </summary>
public class AdvancedTextDisplayer : MonoBehaviour
{
    private TMP_Text text;

    public string Text => Target.text;

    private TMP_Text Target
    {
        get
        {
            if (text == null) text = GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                text = CodeUIBuilder.CreateText(transform, "Text", "", 24f, Color.white, TextAlignmentOptions.TopLeft);
                CodeUIBuilder.Stretch(text.rectTransform);
            }
            return text;
        }
    }

    public void DisplayText(string value)
    {
        Target.text = value ?? "";
    }

    public void Clear()
    {
        Target.text = "";
    }
}
