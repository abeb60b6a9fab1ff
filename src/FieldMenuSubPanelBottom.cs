using UnityEngine;

/// <summary>
/// A page for the selected member, beside the member's card, which stays in view next to it.
/// </summary>
public class FieldMenuSubPanelBottom : FieldMenuSubPanel
{
    public override bool CoversPartyList => false;

    public override void Layout()
    {
        var rect = (RectTransform)transform;
        rect.anchorMin = new Vector2(0.45f, 0.16f);
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(16f, 16f);
        rect.offsetMax = new Vector2(-24f, -24f);
    }
}
