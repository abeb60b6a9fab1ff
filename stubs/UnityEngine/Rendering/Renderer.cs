// Stand-in for Unity's Renderer: draws nothing; holds visibility, sorting and its own material.
namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material instance;

        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>As in Unity, the first read makes this renderer's own material, so edits affect only it.</summary>
        public Material material
        {
            get => instance ?? (instance = new Material((Shader)null));
            set => instance = value;
        }

        /// <summary>World-space box; a renderer without geometry of its own is a point at its position.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
}
