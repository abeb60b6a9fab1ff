/*
 * Twirls the screen image by raising a shader angle from 0 to maxAngle over the given duration,
 * using a fresh copy of the material for each run. PlayReverse captures the current screen,
 * unwinds the angle back to 0, and then hides the image and frees the capture. Duration is
 * writable so a caller can shorten playback.
 */
using UnityEngine;
using System.Collections;

public class TwirlTransition : ScreenTransitionBase, IReversibleTransitionEffect, IVariableDurationTransitionEffect
{
    [SerializeField] private Material twirlMaterial;
    [SerializeField] private float duration = 0.5f;
    [SerializeField] private float maxAngle = 30f;

    public float Duration { get => duration; set => duration = value; }

    protected override IEnumerator RunEffect()
    {
        // The copy keeps the shared material asset unchanged; it is destroyed after the final
        // frame.
        var mat = new Material(twirlMaterial);
        screenImage.material = mat;
        float time = 0f;
        while (time < 1f)
        {
            float angle = Mathf.Lerp(0f, maxAngle, time);
            mat.SetFloat("_TwirlAngle", angle);
            yield return null;
            // Progress is added after the yield, so the first frame shows angle 0; with a duration
            // of 0.5 at 60 fps it takes about 30 frames.
            time += Time.deltaTime / duration;
        }
        yield return null; // final frame
        Destroy(mat);
    }

    public System.Collections.IEnumerator PlayReverse()
    {
        // The captured frame is shown in full white tint so it matches the screen before the twirl
        // unwinds.
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.white;
        yield return RunEffectReverse();
        screenImage.color = Color.clear;
        screenImage.material = null;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }

    private System.Collections.IEnumerator RunEffectReverse()
    {
        var mat = new Material(twirlMaterial);
        screenImage.material = mat;
        float time = 0f;
        while (time < 1f)
        {
            float angle = Mathf.Lerp(maxAngle, 0f, time);
            mat.SetFloat("_TwirlAngle", angle);
            yield return null;
            time += Time.deltaTime / duration;
        }
        yield return null;
        Destroy(mat);
    }
}
