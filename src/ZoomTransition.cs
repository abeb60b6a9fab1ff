/*
 * Zooms the screen image from scale 1 to maxScale while fading its tint from white to black over
 * the given duration. PlayReverse captures the screen, starts it black at maxScale, shrinks it
 * back to scale 1 as the tint returns to white, and then hides the image and frees the capture.
 * Duration is writable so a caller can change playback speed.
 */
using UnityEngine;
using System.Collections;

public class ZoomTransition : ScreenTransitionBase, IReversibleTransitionEffect, IVariableDurationTransitionEffect
{
    [SerializeField] private float duration = 0.5f;
    [SerializeField] private float maxScale = 2f;

    public float Duration { get => duration; set => duration = value; }

    protected override IEnumerator RunEffect()
    {
        var rect = screenImage.rectTransform;
        rect.localScale = Vector3.one;
        screenImage.color = Color.white;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            // With duration 0.5 and maxScale 2, an elapsed time of 0.25 gives t 0.5, scale 1.5 and
            // a mid-grey tint.
            float t = Mathf.Clamp01(elapsed / duration);
            float scale = Mathf.Lerp(1f, maxScale, t);
            rect.localScale = Vector3.one * scale;
            screenImage.color = Color.Lerp(Color.white, Color.black, t);
            yield return null;
            elapsed += Time.deltaTime;
        }
        // Snaps to the end values, because the last frame in the loop stops short of t equal to 1.
        rect.localScale = Vector3.one * maxScale;
        screenImage.color = Color.black;
        yield return null;
    }

    public System.Collections.IEnumerator PlayReverse()
    {
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.black;
        var rect = screenImage.rectTransform;
        rect.localScale = Vector3.one * maxScale;

        // Mirrors the forward loop: elapsed grows after each yield, so the first frame shows the
        // black tint at maxScale.
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float scale = Mathf.Lerp(maxScale, 1f, t);
            rect.localScale = Vector3.one * scale;
            screenImage.color = Color.Lerp(Color.black, Color.white, t);
            yield return null;
        }

        rect.localScale = Vector3.one;
        screenImage.color = Color.white;
        // One frame at full white and scale 1 is held before the image is cleared and deactivated.
        yield return null;
        screenImage.color = Color.clear;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }
}
