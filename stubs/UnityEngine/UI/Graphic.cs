// Stand-in for Unity UI's Graphic: draws nothing; holds colour, material and whether it takes clicks.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        /// <summary>Shared by every graphic without a material of its own, as Unity's default UI material is.</summary>
        private static readonly Material DefaultMaterial = new Material(Shader.Find("UI/Default"));

        private Material assigned;

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        public virtual Material material
        {
            get => assigned ?? DefaultMaterial;
            set => assigned = value;
        }
    }
}
