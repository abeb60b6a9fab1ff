// Stand-in for Unity's Canvas: draws nothing; holds render mode, sorting and camera settings.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int targetDisplay { get; set; }

        /// <summary>The outermost canvas among this one and its ancestors.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>
        /// Unity flushes pending layout here. The stand-in has nothing pending: rect sizes and
        /// positions are worked out from the anchors whenever they are read.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }
}
