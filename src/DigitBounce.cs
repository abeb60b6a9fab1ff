/*
 * Plays a one-shot entry bounce on one digit, either a scale pulse or a vertical hop, started
 * later for each higher digit index so a row of digits animates in a ripple.
 */
using UnityEngine;
using System.Collections;

public class DigitBounce : MonoBehaviour
{
    [HideInInspector] public float delayPerDigit = 0.05f;
    [HideInInspector] public float bounceScale = 1.4f;
    [HideInInspector] public float bounceHeight = 25f;
    [HideInInspector] public float duration = 0.3f;

    private Vector3 originalScale;
    private Vector3 originalPos;

    public void Play(int digitIndex, DigitEnterAnimation mode)
    {
        // The current transform becomes the rest state that each animation returns to.
        originalScale = transform.localScale;
        originalPos = transform.localPosition;

        // Digit index 3 at 0.05 per digit starts 0.15 seconds late.
        float delay = digitIndex * delayPerDigit;

        // Any other mode plays nothing.
        switch (mode)
        {
            case DigitEnterAnimation.ScaleBounce:
                StartCoroutine(ScaleBounce(delay));
                break;

            case DigitEnterAnimation.PositionBounce:
                StartCoroutine(PositionBounce(delay));
                break;
        }
    }

    private IEnumerator ScaleBounce(float delay)
    {
        yield return new WaitForSeconds(delay);

        float timer = 0f;

        while (timer < duration)
        {
            timer += Time.deltaTime;

            float t = timer / duration;
            // Triangle curve: the scale rises linearly from 1 to bounceScale at the midpoint and
            // falls back after it. At t 0.25 with 1.4 it is 1.2.
            float curveT = (t < 0.5f)
                ? Mathf.Lerp(1f, bounceScale, t / 0.5f)
                : Mathf.Lerp(bounceScale, 1f, (t - 0.5f) / 0.5f);

            transform.localScale = originalScale * curveT;
            yield return null;
        }

        // The timer can pass duration on the last frame, so the exact rest scale is set again.
        transform.localScale = originalScale;
    }

    private IEnumerator PositionBounce(float delay)
    {
        yield return new WaitForSeconds(delay);

        float timer = 0f;

        while (timer < duration)
        {
            timer += Time.deltaTime;
            float t = timer / duration;

            // Sine arc that starts at 0, peaks at bounceHeight when t is 0.5 and ends at 0.
            float offset = Mathf.Sin(t * Mathf.PI) * bounceHeight;
            transform.localPosition = originalPos + new Vector3(0, offset, 0);
            yield return null;
        }

        transform.localPosition = originalPos;
    }
}
