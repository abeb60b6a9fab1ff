// Stand-in for Unity's CanvasRenderer: the per-graphic draw component; headless it holds nothing.
namespace UnityEngine
{
    public class CanvasRenderer : Component
    {
    }
}
