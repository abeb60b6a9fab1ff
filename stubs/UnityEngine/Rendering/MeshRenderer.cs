// Stand-in for Unity's MeshRenderer (the renderer under 3D TextMeshPro text): sorting state only.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
