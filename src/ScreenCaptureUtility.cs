using UnityEngine;

/// <summary>
/// Grabs what is on screen into a render texture, for effects that distort or fade the last frame.
/// </summary>
public static class ScreenCaptureUtility
{
    /// <summary>A new texture of the given size holding the current screen; the caller releases it.</summary>
    public static RenderTexture CaptureToRenderTexture(int width, int height)
    {
        var texture = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height), 0);
        ScreenCapture.CaptureScreenshotIntoRenderTexture(texture);
        return texture;
    }
}
