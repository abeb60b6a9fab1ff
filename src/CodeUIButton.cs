using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A button built by <see cref="CodeUIBuilder.CreateButton"/>: lit while hovered by the pointer or
/// the cursor, and run by a left click or by Confirm (the cursor navigator clicks what it hovers)
/// while no CanvasGroup above it is set non-interactable.
/// </summary>
public class CodeUIButton : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    /// <summary>Runs on every hover, e.g. to preview what the button leads to.</summary>
    public Action Hovered;
    /// <summary>Runs when the hover leaves.</summary>
    public Action Unhovered;

    private Image background;
    private TextMeshProUGUI label;
    private Color normalColor;
    private Color highlightColor;
    private Action onClick;

    public TextMeshProUGUI Label => label;

    internal void Setup(Image image, TextMeshProUGUI text, Color normal, Color highlight, Action click)
    {
        background = image;
        label = text;
        normalColor = normal;
        highlightColor = highlight;
        onClick = click;
        background.color = normal;
    }

    public void OnHovered()
    {
        background.color = highlightColor;
        Hovered?.Invoke();
    }

    public void OnUnhovered()
    {
        background.color = normalColor;
        Unhovered?.Invoke();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
        // As with any selectable, a CanvasGroup above that is not interactable keeps the click out.
        for (Transform t = transform; t != null; t = t.parent)
            if (t.TryGetComponent(out CanvasGroup group) && !group.interactable) return;
        onClick?.Invoke();
    }
}
