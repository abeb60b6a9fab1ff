using System.Collections;
using UnityEngine;

/// <summary>
/// A fallen figure fades out over a short time and is then switched off, instead of vanishing at
/// once.
/// </summary>
public class DissolveOnDeath : MonoBehaviour
{
    [SerializeField] private float duration = 0.6f;

    public IEnumerator PlayDissolve()
    {
        var renderers = GetComponentsInChildren<SpriteRenderer>(true);
        var from = new Color[renderers.Length];
        for (int i = 0; i < renderers.Length; i++) from[i] = renderers[i].color;

        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            float left = 1f - t / duration;
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null)
                    renderers[i].color = new Color(from[i].r, from[i].g, from[i].b, from[i].a * left);
            yield return null;
        }
        gameObject.SetActive(false);
    }
}
