using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Makes an items-page tab button a cursor target: hovering lights it and shows the pointer; the
/// button itself switches the tab when clicked.
/// </summary>
[RequireComponent(typeof(Button))]
public class ItemTabButton : MonoBehaviour, IHoverTarget
{
    private static readonly Color HoverColor = new Color(0.85f, 0.68f, 0.25f, 1f);

    private Image image;
    private Color normalColor;

    private void Awake()
    {
        image = GetComponent<Image>();
        if (image != null) normalColor = image.color;
    }

    public void OnHovered()
    {
        if (image != null) image.color = HoverColor;
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
    }

    public void OnUnhovered()
    {
        if (image != null) image.color = normalColor;
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
    }
}
