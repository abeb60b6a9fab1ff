using UnityEngine;

/// <summary>
/// Fits the battle HUD panels to the current screen size.
///
/// The two bottom panels are placed at the screen's edges and scaled together so their combined width fits.
/// The top panel and the turn list then scale to fit the height left above the bottom panels. No panel is
/// scaled past 1.25x. Fitting reruns whenever the container's size changes.
/// </summary>
public class HandheldBattleHud : MonoBehaviour
{
    /// <summary>
    /// Starting at (-1, -1) makes the first valid container size always trigger a fit.
    /// </summary>
    private Vector2 fittedSize = new Vector2(-1f, -1f);
    private const float EdgeMargin = 12f;
    private const float PanelGap = 16f;
    private const float StackGap = 12f;

    private RectTransform container;
    private RectTransform upperUI;
    private RectTransform lowerUI;
    private RectTransform leftUI;
    private RectTransform turnsList;
    private RectTransform lowerEnemy;
    private RectTransform lowerParty;

    public void Bind(RectTransform screenUIContainer, RectTransform lowerEnemyUI, RectTransform lowerPartyUI)
    {
        container = screenUIContainer;
        lowerEnemy = lowerEnemyUI;
        lowerParty = lowerPartyUI;
        if (container == null)
        {
            return;
        }

        upperUI = container.Find("Upper UI") as RectTransform;
        lowerUI = container.Find("Lower UI") as RectTransform;
        leftUI = container.Find("Left UI") as RectTransform;
        turnsList = leftUI != null ? leftUI.Find("TurnsList") as RectTransform : null;

        // Scale the top panel about its top edge and the left panel about its top-left corner.
        SetPivotKeepingRect(upperUI, new Vector2(0.5f, 1f));
        SetPivotKeepingRect(leftUI, new Vector2(0f, 1f));
    }

    private void LateUpdate()
    {
        if (container == null)
        {
            return;
        }

        Vector2 size = container.rect.size;
        // A zero-size container (before layout) is skipped, and changes of under 0.1 px are
        // ignored so the fit does not rerun every frame.
        if (size.x <= 0f || size.y <= 0f || (size - fittedSize).sqrMagnitude < 0.01f)
        {
            return;
        }

        fittedSize = size;
        Fit(size);
    }

    private void Fit(Vector2 size)
    {
        // The bottom panels have to be settled first. The top panel then fits in whatever band the pair
        // left above them.
        float lowerTop = FitLowerPanels(size.x);
        // deckSpace is the height left above the bottom panels; with a 720 px container and panels
        // whose tops sit at 200, it is 720 - 200 - 12 = 508.
        float deckSpace = size.y - lowerTop - EdgeMargin;

        if (upperUI != null)
        {
            // Keep everything hanging below the top panel's edge on screen.
            float deckDepth = DepthBelowTop(upperUI);
            // With a depth of 400 and 508 px of space, the scale is min(1.25, 1.27) = 1.25.
            SetScale(upperUI, deckDepth > 0f ? Mathf.Min(1.25f, deckSpace / deckDepth) : 1.25f);
        }

        if (leftUI != null && turnsList != null)
        {
            // Scale the left panel so the turn list's bottom stays within the space above the bottom panels.
            float deckDepth = leftUI.rect.yMax - (turnsList.localPosition.y + turnsList.rect.yMin);
            // The panel's downward offset from its anchor is taken off the space, since its pivot
            // is its top edge.
            float inset = -leftUI.anchoredPosition.y;
            float scale = leftUI.localScale.x;
            if (deckDepth > 0f)
            {
                // A negative result is not clamped, so a very short window can give a zero or
                // negative scale.
                scale = Mathf.Min(1.25f, (deckSpace - inset) / deckDepth);
                SetScale(leftUI, scale);
            }
            // Shift the panel so the turn list's left edge sits at the margin.
            float listLeft = turnsList.localPosition.x + turnsList.rect.xMin;
            // Because the pivot is at the left edge, the list's left edge sits at
            // anchoredPosition.x + scale * listLeft; solving for the margin gives this offset.
            leftUI.anchoredPosition = new Vector2(EdgeMargin - scale * listLeft, leftUI.anchoredPosition.y);
        }
    }

    /// <summary>
    /// Places the two bottom panels at the screen's edges, scaled together so their combined width fits.
    /// Returns where the panels' tops sit.
    /// </summary>
    private float FitLowerPanels(float width)
    {
        if (lowerUI == null || lowerEnemy == null || lowerParty == null)
        {
            return 0f;
        }

        // The bottom container is stretched to the full width so that the enemy panel, anchored at
        // one edge, and the party panel, anchored at the other, meet the screen edges.
        lowerUI.anchoredPosition = new Vector2(0f, lowerUI.anchoredPosition.y);
        lowerUI.sizeDelta = new Vector2(0f, lowerUI.sizeDelta.y);

        float span = lowerEnemy.rect.width + lowerParty.rect.width;
        // Both panels share one scale; with a 1280 px width and panels totalling 1000 px, the
        // scale is (1280 - 24 - 16) / 1000 = 1.24. A span of zero divides by zero.
        float scale = Mathf.Min(1.25f, (width - EdgeMargin * 2f - PanelGap) / span);

        lowerEnemy.anchoredPosition = new Vector2(EdgeMargin, EdgeMargin);
        lowerParty.anchoredPosition = new Vector2(-EdgeMargin, EdgeMargin);
        SetScale(lowerEnemy, scale);
        SetScale(lowerParty, scale);

        float panelHeight = Mathf.Max(lowerEnemy.rect.height, lowerParty.rect.height);
        // The taller panel sets the band height, measured in the container's units after scaling.
        return lowerUI.anchoredPosition.y + EdgeMargin + panelHeight * scale;
    }

    /// <summary>
    /// How far below the parent's top edge its lowest child reaches.
    /// </summary>
    private static float DepthBelowTop(RectTransform parent)
    {
        float depth = 0f;
        foreach (Transform child in parent)
        {
            if (child is RectTransform rt)
            {
                // Children's local positions ignore their own scale and rotation, so a scaled
                // child's real depth can differ.
                depth = Mathf.Max(depth, parent.rect.yMax - (rt.localPosition.y + rt.rect.yMin));
            }
        }
        return depth;
    }

    private static void SetScale(Transform t, float scale)
    {
        t.localScale = new Vector3(scale, scale, t.localScale.z);
    }

    /// <summary>
    /// Moves the pivot without moving the rect.
    /// </summary>
    private static void SetPivotKeepingRect(RectTransform rt, Vector2 pivot)
    {
        if (rt == null)
        {
            return;
        }

        // The anchored position moves by the pivot change times the rect size, so the rect stays
        // where it is; going from 0.5 to 1 on a 200 px tall rect shifts it up 100 px.
        Vector2 shift = pivot - rt.pivot;
        rt.pivot = pivot;
        rt.anchoredPosition += Vector2.Scale(shift, rt.rect.size);
    }
}
