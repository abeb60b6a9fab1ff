using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A black box that grows from the centre until it covers the screen and holds there (while a room
/// loads), then shrinks away again to reveal the new room.
/// </summary>
public class BoxCloseTransition : MonoBehaviour, IReversibleTransitionEffect
{
    [SerializeField] private float duration = 0.35f;

    private Image box;

    private void Awake()
    {
        Canvas canvas = CodeUIBuilder.CreateCanvas(transform, "BoxCanvas", 5001);
        box = CodeUIBuilder.CreatePanel(canvas.transform, "Box", Color.black, true, true);
        box.rectTransform.localScale = Vector3.zero;
        box.gameObject.SetActive(false);
    }

    public IEnumerator Play() => PlayHoldBlack();

    /// <summary>Closes to black and leaves the screen black.</summary>
    public IEnumerator PlayHoldBlack()
    {
        box.gameObject.SetActive(true);
        yield return Scale(0f, 1f);
    }

    /// <summary>Opens from black and hides the box.</summary>
    public IEnumerator PlayReverse()
    {
        box.gameObject.SetActive(true);
        yield return Scale(1f, 0f);
        box.gameObject.SetActive(false);
    }

    private IEnumerator Scale(float from, float to)
    {
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            box.rectTransform.localScale = Vector3.one * Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }
        box.rectTransform.localScale = Vector3.one * to;
    }
}
