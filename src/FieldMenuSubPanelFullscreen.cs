using UnityEngine;

/// <summary>
/// A page that takes the whole field menu beside the main buttons; no member is picked for it, so
/// the party cards are hidden while it shows.
/// </summary>
public class FieldMenuSubPanelFullscreen : FieldMenuSubPanel
{
    public override bool CoversPartyList => true;

    public override void Layout()
    {
        var rect = (RectTransform)transform;
        rect.anchorMin = new Vector2(0.18f, 0.16f);
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(16f, 16f);
        rect.offsetMax = new Vector2(-24f, -24f);
    }
}
