using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Breaks the screen into ever larger pixels while zooming in as a room closes, and resolves the
/// next room from large pixels back to sharp as it zooms out onto a focus point. The blocks come
/// from copying a capture of the screen into smaller, point-filtered textures.
/// </summary>
public class PixelateTransition : MonoBehaviour
{
    [SerializeField] private float duration = 0.35f;
    [SerializeField] private int maxBlockSize = 32;

    private RawImage image;
    private RenderTexture capture;
    private RenderTexture blocks;

    private void Awake()
    {
        Canvas canvas = CodeUIBuilder.CreateCanvas(transform, "PixelateCanvas", 5000);
        var go = new GameObject("Pixels", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        go.transform.SetParent(canvas.transform, false);
        image = go.GetComponent<RawImage>();
        CodeUIBuilder.Stretch(image.rectTransform);
        go.SetActive(false);
    }

    public IEnumerator PlayClose()
    {
        Capture();
        yield return Animate(0f, 1f);
    }

    /// <summary>Resolves the new room; with a focus, the picture also zooms in on it from twice the size.</summary>
    public IEnumerator PlayOpen(Transform focus)
    {
        Capture();
        RectTransform rect = image.rectTransform;
        if (focus != null && Camera.main != null && Screen.width > 0 && Screen.height > 0)
        {
            Vector3 point = Camera.main.WorldToScreenPoint(focus.position);
            rect.pivot = new Vector2(point.x / Screen.width, point.y / Screen.height);
        }
        yield return Animate(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.localScale = Vector3.one;
        image.gameObject.SetActive(false);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref blocks);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref capture);
    }

    private void Capture()
    {
        ScreenSnapshotBlur.ReleaseRenderTexture(ref blocks);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref capture);
        capture = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        image.gameObject.SetActive(true);
    }

    /// <summary>Eases the pixelation from one amount (0 sharp, 1 coarsest) to another.</summary>
    private IEnumerator Animate(float from, float to)
    {
        for (float elapsed = 0f; ; elapsed += Time.deltaTime)
        {
            float amount = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
            ShowBlocks(Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(1f, maxBlockSize, amount))));
            image.rectTransform.localScale = Vector3.one * (1f + amount);
            if (elapsed >= duration) yield break;
            yield return null;
        }
    }

    private void ShowBlocks(int blockSize)
    {
        ScreenSnapshotBlur.ReleaseRenderTexture(ref blocks);
        blocks = new RenderTexture(Mathf.Max(1, capture.width / blockSize), Mathf.Max(1, capture.height / blockSize), 0);
        blocks.filterMode = FilterMode.Point;
        Graphics.Blit(capture, blocks);
        image.texture = blocks;
    }
}
