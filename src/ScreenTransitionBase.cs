using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// A battle-entry effect played over a capture of the last frame: Play freezes the screen into
/// <see cref="screenImage"/>, runs the subclass's effect on it and keeps the result covering the
/// screen until the next scene has loaded, so the field never shows again in between.
/// </summary>
public abstract class ScreenTransitionBase : MonoBehaviour, ITransitionEffect
{
    private const int CoverSortingOrder = 5000;

    /// <summary>The full-screen image the captured frame is shown on.</summary>
    protected RawImage screenImage;
    /// <summary>The captured frame; released once the cover comes down.</summary>
    protected RenderTexture rt;

    protected virtual void Awake()
    {
        Canvas canvas = CodeUIBuilder.CreateCanvas(transform, "TransitionCanvas", CoverSortingOrder);
        var imageObject = new GameObject("Screen", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        imageObject.transform.SetParent(canvas.transform, false);
        screenImage = imageObject.GetComponent<RawImage>();
        CodeUIBuilder.Stretch(screenImage.rectTransform);
        screenImage.color = Color.clear;
        imageObject.SetActive(false);
    }

    public virtual IEnumerator Play()
    {
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.white;
        yield return RunEffect();
        SceneManager.sceneLoaded += Uncover;
    }

    protected abstract IEnumerator RunEffect();

    private void Uncover(Scene scene, LoadSceneMode mode)
    {
        SceneManager.sceneLoaded -= Uncover;
        screenImage.color = Color.clear;
        screenImage.material = null;
        screenImage.rectTransform.localScale = Vector3.one;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
        rt = null;
    }
}
