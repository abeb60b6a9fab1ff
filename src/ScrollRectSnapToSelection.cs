using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Scrolls a scroll view just enough that a selected row sits inside its viewport, so keyboard
/// selection never lands on a row out of sight. One per scroll view, added on first use.
/// </summary>
public class ScrollRectSnapToSelection : MonoBehaviour
{
    private ScrollRect scrollRect;

    /// <summary>The snapper on the scroll view, added when it has none; null for no scroll view.</summary>
    public static ScrollRectSnapToSelection GetOrAdd(ScrollRect scrollRect)
    {
        if (scrollRect == null) return null;
        var snapper = scrollRect.GetComponent<ScrollRectSnapToSelection>();
        if (snapper == null) snapper = scrollRect.gameObject.AddComponent<ScrollRectSnapToSelection>();
        snapper.scrollRect = scrollRect;
        return snapper;
    }

    public void SnapTo(RectTransform target)
    {
        RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
        if (target == null || scrollRect.content == null) return;
        var view = new Vector3[4];
        var item = new Vector3[4];
        viewport.GetWorldCorners(view);
        target.GetWorldCorners(item);
        // Corner 1 is the top left and corner 0 the bottom left, so only the vertical overshoot
        // on either edge moves the content.
        float shift = 0f;
        if (item[1].y > view[1].y) shift = view[1].y - item[1].y;
        else if (item[0].y < view[0].y) shift = view[0].y - item[0].y;
        scrollRect.content.position += new Vector3(0f, shift, 0f);
    }
}
