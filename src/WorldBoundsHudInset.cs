using UnityEngine;

/// <summary>
/// Keeps the HUD's corner plates (fast-forward, pause, log: its children, top to bottom) standing
/// on the stage backdrop: their right edges sit on the backdrop's right edge, however the
/// backdrop is scaled or the screen is shaped, and each plate stacks under the one before.
/// </summary>
public class WorldBoundsHudInset : MonoBehaviour
{
    [SerializeField] private Renderer backdrop;
    [SerializeField] private float margin = 12f;
    [SerializeField] private float gap = 6f;

    private void LateUpdate()
    {
        var rect = (RectTransform)transform;
        Vector2 corner = new Vector2(rect.rect.xMax, rect.rect.yMax);
        Camera stageCamera = BattleStage.Current?.StageCamera ?? Camera.main;
        if (backdrop != null && stageCamera != null)
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            Camera uiCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Bounds bounds = backdrop.bounds;
            Vector2 screen = stageCamera.WorldToScreenPoint(new Vector3(bounds.max.x, bounds.max.y, bounds.center.z));
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screen, uiCamera, out Vector2 local))
                corner = new Vector2(Mathf.Min(local.x, corner.x), Mathf.Min(local.y, corner.y));
        }

        float y = corner.y - margin;
        foreach (Transform child in transform)
        {
            if (!child.gameObject.activeSelf || !(child is RectTransform plate)) continue;
            plate.anchorMin = plate.anchorMax = new Vector2(0.5f, 0.5f);
            plate.pivot = Vector2.one;
            plate.anchoredPosition = new Vector2(corner.x - margin - rect.rect.center.x, y - rect.rect.center.y);
            y -= plate.rect.height + gap;
        }
    }
}
