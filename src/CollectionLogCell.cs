using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One encyclopedia cell.
///
/// Every cell shows its name — undiscovered ones show "???" and are still fully
/// hover-selectable. Hovering (keyboard or mouse) reports the entry so the
/// selection window can show it.
/// </summary>
[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class CollectionLogCell : MonoBehaviour, IHoverTarget
{
    /// <summary>The pre-masked projection (see <see cref="CollectionCensus.Entry"/>).</summary>
    public CollectionCensus.Entry Entry;

    /// <summary>Raised with this cell's entry on hover — drives the window.</summary>
    public Action<CollectionCensus.Entry> HoverChanged;

    private Image background;
    private Color normalColor;
    private Color highlightColor;
    private HoverSelectable hoverSelectable;

    // Optional label that brightens with the cell.
    private TMP_Text label;
    private Color labelNormalColor;
    private Color labelHighlightColor;

    /// <summary>
    /// Configure the cell. <paramref name="background"/> may be null.
    /// </summary>
    public void Configure(Image background, Color normal, Color highlight)
    {
        this.background = background;
        normalColor = normal;
        highlightColor = highlight;

        if (this.background != null)
            this.background.color = normal;

        // Drive the HoverSelectable from the background graphic's cull state,
        // so a culled cell cannot be hovered.
        hoverSelectable = GetComponent<HoverSelectable>();
        // The cull listener is attached only when both a background and a HoverSelectable exist.
        // Calling Configure again adds another listener.
        if (this.background != null && hoverSelectable != null)
        {
            this.background.onCullStateChanged.AddListener(OnBackgroundCullChanged);
        }
    }

    /// <summary>Optional caption that follows hover.</summary>
    public void SetLabel(TMP_Text label, Color normal, Color highlighted)
    {
        this.label = label;
        labelNormalColor = normal;
        labelHighlightColor = highlighted;
        if (this.label != null)
            this.label.color = normal;
    }

    /// <summary>
    /// A culled cell gets its HoverSelectable disabled, so it cannot be hovered while off-screen.
    /// </summary>
    private void OnBackgroundCullChanged(bool culled)
    {
        if (hoverSelectable != null)
            hoverSelectable.enabled = !culled;
    }

    public void OnHovered()
    {
        if (background != null)
            background.color = highlightColor;

        if (label != null)
            label.color = labelHighlightColor;

        // The entry is reported on every hover, including undiscovered ones, which arrive already
        // masked.
        HoverChanged?.Invoke(Entry);
    }

    /// <summary>
    /// Unhovering only restores colors; no entry is reported, so the window keeps showing the last
    /// hovered entry.
    /// </summary>
    public void OnUnhovered()
    {
        if (background != null)
            background.color = normalColor;

        if (label != null)
            label.color = labelNormalColor;
    }
}
