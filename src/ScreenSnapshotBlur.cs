using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Captured, blurred backdrops: a snapshot of the camera or screen, softened and shown on a
/// canvas of its own under a menu, then torn down with the menu.
/// </summary>
public static class ScreenSnapshotBlur
{
    public static RenderTexture CaptureCurrentScreen(string name)
    {
        if (Screen.width <= 0 || Screen.height <= 0) return null;
        RenderTexture texture = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        texture.name = name;
        return texture;
    }

    /// <summary>What the camera sees, rendered into a new texture; null without a camera.</summary>
    public static RenderTexture CaptureCameraView(Camera camera, string name)
    {
        if (camera == null || Screen.width <= 0 || Screen.height <= 0) return null;
        var texture = new RenderTexture(Screen.width, Screen.height, 24) { name = name };
        RenderTexture previous = camera.targetTexture;
        camera.targetTexture = texture;
        camera.Render();
        camera.targetTexture = previous;
        return texture;
    }

    /// <summary>
    /// Blurs by shrinking the picture by <paramref name="radius"/> and stretching it back with
    /// bilinear filtering. The source is released; the blurred copy replaces it.
    /// </summary>
    public static RenderTexture BakeBlur(RenderTexture source, float radius)
    {
        int factor = Mathf.Max(1, Mathf.RoundToInt(radius));
        var small = new RenderTexture(Mathf.Max(1, source.width / factor), Mathf.Max(1, source.height / factor), 0);
        Graphics.Blit(source, small);
        var blurred = new RenderTexture(source.width, source.height, 0) { name = source.name };
        Graphics.Blit(small, blurred);
        ReleaseRenderTexture(ref small);
        ReleaseRenderTexture(ref source);
        return blurred;
    }

    /// <summary>
    /// A full-screen overlay canvas showing <paramref name="texture"/>. A blocking backdrop stops
    /// the pointer reaching what lies beneath; a dimmed one is darkened so a menu reads over it.
    /// </summary>
    public static GameObject CreateSnapshotCanvas(string name, int sortingOrder, RenderTexture texture, bool blocksInput, bool dimmed)
    {
        Canvas canvas = CodeUIBuilder.CreateCanvas(null, name, sortingOrder);
        var imageObject = new GameObject("Snapshot", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        imageObject.transform.SetParent(canvas.transform, false);
        var image = imageObject.GetComponent<RawImage>();
        image.texture = texture;
        image.color = dimmed ? new Color(0.55f, 0.55f, 0.55f, 1f) : Color.white;
        image.raycastTarget = blocksInput;
        CodeUIBuilder.Stretch(image.rectTransform);
        return canvas.gameObject;
    }

    /// <summary>Gives a canvas the same scaling as another canvas's scaler.</summary>
    public static void CopyCanvasScaler(Canvas source, CanvasScaler target)
    {
        CanvasScaler from = source != null ? source.GetComponent<CanvasScaler>() : null;
        if (from == null || target == null) return;
        target.uiScaleMode = from.uiScaleMode;
        target.referenceResolution = from.referenceResolution;
        target.screenMatchMode = from.screenMatchMode;
        target.matchWidthOrHeight = from.matchWidthOrHeight;
    }

    public static void DestroyRuntimeObject(ref GameObject target)
    {
        if (target != null) Object.Destroy(target);
        target = null;
    }

    public static void ReleaseRenderTexture(ref RenderTexture texture)
    {
        if (texture != null)
        {
            texture.Release();
            Object.Destroy(texture);
        }
        texture = null;
    }
}
