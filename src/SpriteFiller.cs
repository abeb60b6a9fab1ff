using UnityEngine;

/// <summary>
/// Fills a bar drawn by a SpriteRenderer from its left edge: the sprite is scaled along x and
/// shifted so its left end stays put, so the bar shrinks towards the left.
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class SpriteFiller : MonoBehaviour
{
    private Vector3 fullScale;
    private Vector3 fullPosition;
    private float fullWidth;
    private bool measured;

    public void SetFill(float ratio)
    {
        if (!measured)
        {
            fullScale = transform.localScale;
            fullPosition = transform.localPosition;
            Sprite sprite = GetComponent<SpriteRenderer>().sprite;
            fullWidth = sprite != null ? sprite.bounds.size.x * fullScale.x : 0f;
            measured = true;
        }
        ratio = Mathf.Clamp01(ratio);
        transform.localScale = new Vector3(fullScale.x * ratio, fullScale.y, fullScale.z);
        // A centre-pivoted sprite loses half the missing width on each side; moving it left by half
        // keeps its left edge where it was.
        transform.localPosition = fullPosition - new Vector3(fullWidth * (1f - ratio) * 0.5f, 0f, 0f);
    }
}
