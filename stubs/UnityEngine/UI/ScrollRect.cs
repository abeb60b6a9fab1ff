// Stand-in for Unity UI's ScrollRect: holds its settings, and its normalised positions move the content
// inside the viewport as Unity's do (0 = content's bottom/left edge at the viewport's, 1 = top/right).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic = 1, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }

        public float horizontalNormalizedPosition
        {
            get => GetNormalized(0);
            set => SetNormalized(0, value);
        }

        public float verticalNormalizedPosition
        {
            get => GetNormalized(1);
            set => SetNormalized(1, value);
        }

        private RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>Min and max of the content and the viewport along an axis, in world units.</summary>
        private void Edges(int axis, out float contentMin, out float contentMax, out float viewMin, out float viewMax)
        {
            var c = new Vector3[4];
            var v = new Vector3[4];
            content.GetWorldCorners(c);
            View.GetWorldCorners(v);
            contentMin = axis == 0 ? c[0].x : c[0].y;
            contentMax = axis == 0 ? c[2].x : c[2].y;
            viewMin = axis == 0 ? v[0].x : v[0].y;
            viewMax = axis == 0 ? v[2].x : v[2].y;
        }

        private float GetNormalized(int axis)
        {
            if (content == null) return 0f;
            Edges(axis, out float cMin, out float cMax, out float vMin, out float vMax);
            float hidden = (cMax - cMin) - (vMax - vMin);
            if (hidden <= 0f) return vMin > cMin ? 1f : 0f;
            return (vMin - cMin) / hidden;
        }

        private void SetNormalized(int axis, float value)
        {
            if (content == null) return;
            Edges(axis, out float cMin, out float cMax, out float vMin, out float vMax);
            float hidden = (cMax - cMin) - (vMax - vMin);
            float worldShift = (vMin - value * hidden) - cMin;
            Vector3 scale = content.parent != null ? content.parent.lossyScale : Vector3.one;
            float axisScale = axis == 0 ? scale.x : scale.y;
            // A panel scaled to nothing (easing in or out) has no world extent to scroll by.
            if (axisScale == 0f) return;
            Vector2 pos = content.anchoredPosition;
            if (axis == 0) pos.x += worldShift / axisScale;
            else pos.y += worldShift / axisScale;
            content.anchoredPosition = pos;
        }
    }
}
