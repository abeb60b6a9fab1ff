// Stand-in for Unity's RectTransform: a UI rectangle placed by anchors, pivot, anchored position and size
// delta within its parent's rectangle, worked out with Unity's formulas whenever read. A root canvas that
// is not in world space covers the screen (Screen.width x Screen.height, lower-left at the origin).
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>Turns the object's Transform into a RectTransform (AddComponent&lt;RectTransform&gt;),
        /// keeping its place in the hierarchy.</summary>
        internal static RectTransform Convert(GameObject go)
        {
            if (go.transformRef is RectTransform existing) return existing;
            var rt = new RectTransform { gameObjectRef = go };
            rt.TakePlaceOf(go.transformRef);
            go.transformRef.destroyed = true;
            go.components[0] = rt;
            go.transformRef = rt;
            return rt;
        }

        bool CoversScreen =>
            !(parentRef is RectTransform) && gameObjectRef.GetComponent(typeof(Canvas)) is Canvas canvas
            && canvas.renderMode != RenderMode.WorldSpace;

        public Rect rect
        {
            get
            {
                Vector2 size = CoversScreen
                    ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Rect ParentRect => parentRef is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>The point in the parent's space that anchoredPosition is measured from.</summary>
        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.x + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                   p.y + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (CoversScreen) return new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, localPositionValue.z);
                Vector2 xy = AnchorReference + anchoredPosition;
                return new Vector3(xy.x, xy.y, localPositionValue.z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
                localPositionValue.z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The four corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
