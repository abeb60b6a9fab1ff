using UnityEngine;

/// <summary>
/// Fits the figure's click box to the sprite it shows, so pointing at any visible part of an
/// enemy picks it. Called once the figure has its sprites.
/// </summary>
public class AutoSizeCollider : MonoBehaviour
{
    public void Resize()
    {
        var box = GetComponent<BoxCollider2D>();
        if (box == null) box = gameObject.AddComponent<BoxCollider2D>();
        var sprite = GetComponent<SpriteRenderer>();
        if (sprite == null) sprite = GetComponentInParent<BattleActor>()?.spriteRenderer;
        if (sprite == null || sprite.sprite == null) return;

        Bounds bounds = sprite.bounds;
        Vector3 scale = transform.lossyScale;
        box.offset = transform.InverseTransformPoint(bounds.center);
        box.size = new Vector2(bounds.size.x / Mathf.Max(Mathf.Abs(scale.x), 0.0001f),
            bounds.size.y / Mathf.Max(Mathf.Abs(scale.y), 0.0001f));
    }
}
