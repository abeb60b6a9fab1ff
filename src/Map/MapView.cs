using System;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// Tiles the line texture so its pattern keeps the same spacing whatever the line's length.
    /// </summary>
    public class DottedLineRenderer : MonoBehaviour
    {
        public bool scaleInUpdate;
        LineRenderer lR;
        Renderer rend;

        // Start is called before the first frame update
        void Start()
        {
            ScaleMaterial();
            // Update runs, rescaling every frame, only when scaleInUpdate is set. Otherwise the
            // scale set in Start stays.
            enabled = scaleInUpdate;
        }

        public void ScaleMaterial()
        {
            lR = GetComponent<LineRenderer>();
            rend = GetComponent<Renderer>();
            // One repeat per line width over the straight distance from first to last point, e.g.
            // 3 units at width 0.5 gives 6 repeats. Points in between are ignored.
            rend.material.mainTextureScale = new Vector2(Vector2.Distance(lR.GetPosition(0), lR.GetPosition(lR.positionCount - 1)) / lR.widthMultiplier, 1);
        }
        private void Update()
        {
            rend.material.mainTextureScale = new Vector2(Vector2.Distance(lR.GetPosition(0), lR.GetPosition(lR.positionCount - 1)) / lR.widthMultiplier, 1);
        }
    }

    [Serializable]
    public class LineConnection
    {
        public LineRenderer lr;
        public MapNode from;
        public MapNode to;

        public LineConnection(LineRenderer lr, MapNode from, MapNode to)
        {
            this.lr = lr;
            this.from = from;
            this.to = to;
        }

        public void SetColor(Color color)
        {
            if (lr == null)
                return;

            // The gradient and its key array are copies, so the edited keys are assigned back in
            // this order. Alpha keys are left untouched.
            Gradient grad = lr.colorGradient;
            GradientColorKey[] keys = grad.colorKeys;

            for (int i = 0; i < keys.Length; i++)
                keys[i].color = color;

            grad.colorKeys = keys;
            lr.colorGradient = grad;
        }
    }
}
