/*
 * Keeps a pointer graphic beside whatever RectTransform it is attached to, and hides it through
 * CanvasGroup alpha instead of deactivating it. AttachTo sets the target and caches any enclosing
 * ScrollRect. Each LateUpdate finds the midpoint of one vertical edge of the target in screen
 * space, adds rectOffset in pixels, and converts the result into the parent's local space, or into
 * world space when the parent is not a RectTransform. The pointer is hidden when the target is
 * missing, inactive, or scrolled out of its viewport. The camera comes from the nearest parent
 * canvas: none for overlay canvases, otherwise its world camera or Camera.main.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FieldMenuPointer : MonoBehaviour
{
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private Image pointerImage;
    [SerializeField] private GameObject actionRoot;
    [SerializeField] private TextMeshProUGUI actionText;
    [SerializeField] private Vector2 rectOffset = new Vector2(20f, 0f);

    private RectTransform targetRect;
    private RectTransform pointerRect;
    private Canvas rootCanvas;
    private ScrollRect cachedScrollRect;
    /// <summary>
    /// Shared by every instance; each use fills it before reading, so no state carries over between
    /// pointers.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    void Awake()
    {
        pointerRect = transform as RectTransform;

        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null && gameObject != null)
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        if (canvasGroup != null)
        {
            // The pointer never blocks clicks or hover on the rows beneath it.
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        if (pointerImage == null)
            pointerImage = GetComponentInChildren<Image>();

        if (actionRoot == null)
        {
            var actionTransform = transform.Find("Action");
            actionRoot = actionTransform != null ? actionTransform.gameObject : null;
        }

        if (actionText == null && actionRoot != null)
            actionText = actionRoot.GetComponentInChildren<TextMeshProUGUI>(true);

        UpdateCanvasReference();
    }

    public void SetActionLabel(string label)
    {
        // A null or whitespace label hides the action root and leaves the old text in place.
        bool hasLabel = !string.IsNullOrWhiteSpace(label);

        if (actionRoot != null)
            actionRoot.SetActive(hasLabel);

        if (hasLabel && actionText != null)
            actionText.text = label;
    }

    public void AttachTo(RectTransform rect)
    {
        targetRect = rect;
        cachedScrollRect = rect != null ? rect.GetComponentInParent<ScrollRect>() : null;
        // Passing null hides the pointer, and the next LateUpdate keeps it hidden.
        SetVisible(rect != null);
    }

    public void SetRectOffset(Vector2 offset)
    {
        rectOffset = offset;
    }

    void LateUpdate()
    {
        if (targetRect == null)
        {
            SetVisible(false);
            return;
        }

        if (pointerRect == null)
            pointerRect = transform as RectTransform;

        if (pointerRect == null)
            return;

        UpdateCanvasReference();

        // Non-canvas usage (world space panels / combat cursor): no layout parent to feed
        // local coords, so fall back to positioning the pointer directly in world space.
        if (pointerRect.parent is not RectTransform parentRect)
        {
            PositionInWorldSpace();
            return;
        }

        // Determine geometry for edge placement
        targetRect.GetWorldCorners(Corners);
        bool isFlipped = targetRect != null && targetRect.lossyScale.x < 0f;
        // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right, so unflipped
        // uses the right edge. With a negative x scale, corners 0 and 1 land on the visual right,
        // which keeps the pointer on the same visual side.
        Vector3 leftEdge = isFlipped ? Corners[0] : Corners[3];
        Vector3 rightEdge = isFlipped ? Corners[1] : Corners[2];
        Vector3 mid = Vector3.Lerp(leftEdge, rightEdge, 0.5f);

        Camera cam = ResolveCamera();
        Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(cam, mid);
        // Visibility is tested on the point before the offset, so only the target edge has to be
        // inside the viewport.
        bool isVisible = IsTargetVisible(screenPoint, cam);
        // The offset is in screen pixels; the default (20, 0) places the pointer 20 pixels right
        // of the edge midpoint.
        Vector2 screenPointWithOffset = screenPoint + rectOffset;
        SetVisible(isVisible);

        if (!isVisible) return;

        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenPointWithOffset, cam, out var localPoint))
        {
            // The small negative z keeps the pointer just in front of the row in its parent space.
            pointerRect.localPosition = new Vector3(localPoint.x, localPoint.y, -0.01f);
        }
    }

    void PositionInWorldSpace()
    {
        Camera cam = ResolveCamera();
        // The world-space path needs a camera; if ResolveCamera returns null, the pointer keeps
        // its last position.
        if (cam == null) return;

        targetRect.GetWorldCorners(Corners);
        Vector3 mid = GetTargetMidpoint();

        // Apply the offset in screen space
        Vector3 screenPoint = cam.WorldToScreenPoint(mid);
        // The z from WorldToScreenPoint is kept, so ScreenToWorldPoint returns a point at the
        // target's depth.
        screenPoint += new Vector3(rectOffset.x, rectOffset.y, 0f);

        Vector3 worldPoint = cam.ScreenToWorldPoint(screenPoint);
        // The z is set 0.01 below the target's world z.
        worldPoint.z = targetRect.position.z - 0.01f;
        transform.position = worldPoint;
    }

    bool IsTargetVisible(Vector2 screenPoint, Camera cam)
    {
        if (targetRect == null || !targetRect.gameObject.activeInHierarchy)
            return false;

        // Retries the lookup every frame while no ScrollRect has been found.
        if (cachedScrollRect == null && targetRect != null)
            cachedScrollRect = targetRect.GetComponentInParent<ScrollRect>();

        // No scroll container to clip against—treat as visible.
        if (cachedScrollRect == null)
            return true;

        // Falls back to the ScrollRect's own rect when no viewport is assigned.
        RectTransform viewport = cachedScrollRect.viewport != null
            ? cachedScrollRect.viewport
            : cachedScrollRect.transform as RectTransform;

        if (viewport == null)
            return true;

        // Hide the pointer if its associated row scrolled out of the viewport.
        return RectTransformUtility.RectangleContainsScreenPoint(viewport, screenPoint, cam);
    }

    Vector3 GetTargetMidpoint()
    {
        bool isFlipped = targetRect != null && targetRect.lossyScale.x < 0f;
        Vector3 leftEdge = isFlipped ? Corners[0] : Corners[3];
        Vector3 rightEdge = isFlipped ? Corners[1] : Corners[2];
        return Vector3.Lerp(leftEdge, rightEdge, 0.5f);
    }

    void UpdateCanvasReference()
    {
        if (pointerRect == null) return;

        // Uses the nearest Canvas above or on the pointer, and keeps the previous one when none is
        // found.
        var parentCanvas = pointerRect.GetComponentInParent<Canvas>();
        if (parentCanvas != null)
            rootCanvas = parentCanvas;
    }

    Camera ResolveCamera()
    {
        if (rootCanvas != null)
        {
            // Overlay canvases need a null camera for the RectTransformUtility conversions.
            if (rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
                return null;

            if (rootCanvas.worldCamera != null)
                return rootCanvas.worldCamera;
        }

        return Camera.main;
    }

    void SetVisible(bool visible)
    {
        if (canvasGroup != null)
            canvasGroup.alpha = visible ? 1f : 0f;
    }
    
    public void SetGreyedOut(bool value)
    {
        if (pointerImage != null)
        {
            var col = pointerImage.color;
            // Only the arrow image is dimmed to half alpha; the action text is unchanged.
            col.a = value ? 0.5f : 1f;
            pointerImage.color = col;
        }
    }
}
