// Stand-in for Unity's Sprite: a rectangle of a texture with a pivot; its local bounds are the rect in
// world units (pixels / pixelsPerUnit) placed around the pivot. A blank (placeholder) sprite is a
// 1x1-unit square centred on its pivot.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; } = new Rect(0f, 0f, 100f, 100f);
        public Vector2 pivot { get; private set; } = new Vector2(50f, 50f);
        public float pixelsPerUnit { get; private set; } = 100f;

        private Sprite() { }

        /// <summary><paramref name="pivot"/> is normalised (0..1 across the rect), as in Unity.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = Vector2.Scale(pivot, rect.size),
                pixelsPerUnit = pixelsPerUnit
            };

        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size * (1f / pixelsPerUnit);
                Vector2 center = (rect.size * 0.5f - pivot) * (1f / pixelsPerUnit);
                return new Bounds(center, size);
            }
        }
    }
}
