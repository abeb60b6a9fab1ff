// Stand-in for Unity's LineRenderer: draws nothing; holds the line's points, widths and colours.
using System.Collections.Generic;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        private readonly List<Vector3> positions = new List<Vector3>();
        private Gradient gradient = new Gradient();

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        /// <summary>Growing the count adds points at the origin; shrinking drops the last ones.</summary>
        public int positionCount
        {
            get => positions.Count;
            set
            {
                while (positions.Count < value) positions.Add(Vector3.zero);
                if (positions.Count > value) positions.RemoveRange(value, positions.Count - value);
            }
        }

        public Vector3 GetPosition(int index) => positions[index];
        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        /// <summary>Returned and stored as copies, as in Unity: edit the copy, then assign it back.</summary>
        public Gradient colorGradient
        {
            get => gradient.Copy();
            set => gradient = value.Copy();
        }

        /// <summary>The colour of the gradient's first key.</summary>
        public Color startColor
        {
            get => gradient.colorKeys[0].color;
            set { var g = colorGradient; var k = g.colorKeys; k[0].color = value; g.colorKeys = k; gradient = g; }
        }

        /// <summary>The colour of the gradient's last key.</summary>
        public Color endColor
        {
            get { var k = gradient.colorKeys; return k[k.Length - 1].color; }
            set { var g = colorGradient; var k = g.colorKeys; k[k.Length - 1].color = value; g.colorKeys = k; gradient = g; }
        }
    }
}
