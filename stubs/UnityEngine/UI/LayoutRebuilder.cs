// Stand-in for Unity UI's LayoutRebuilder: nothing is ever pending to rebuild, as rects are worked out
// from the anchors whenever they are read.
namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        /// <summary>
        /// Unity re-runs the layout groups under the root here. The stand-in has no layout groups (the
        /// game uses none) and works rects out from the anchors when they are read, so nothing is pending.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
