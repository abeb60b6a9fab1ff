// Stand-in for Unity's ScreenCapture: the headless screen shows nothing, so a capture is a blank texture.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        /// <summary>Leaves the texture blank: nothing is drawn on the headless screen.</summary>
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
        }
    }
}
