using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// A black screen reading "Loading" with dots that cycle while a scene loads behind it. Stop ends
/// the animation; the owner destroys the object once the load is done.
/// </summary>
public class LoadingScreen : MonoBehaviour
{
    private Coroutine dots;

    public void Show()
    {
        Canvas canvas = CodeUIBuilder.CreateCanvas(transform, "LoadingCanvas", 2000);
        CodeUIBuilder.AddHoverBlocker(CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", Color.black));
        TextMeshProUGUI label = CodeUIBuilder.CreateText(canvas.transform, "Label", "Loading", 48f, Color.white,
            TextAlignmentOptions.Center);
        CodeUIBuilder.Stretch(label.rectTransform);
        dots = StartCoroutine(CycleDots(label));
    }

    public void Stop()
    {
        if (dots != null) StopCoroutine(dots);
        dots = null;
    }

    private static IEnumerator CycleDots(TMP_Text label)
    {
        for (int count = 0; ; count = (count + 1) % 4)
        {
            label.text = "Loading" + new string('.', count);
            yield return new WaitForSecondsRealtime(0.3f);
        }
    }
}
