// Stand-in for Unity UI's GraphicRaycaster: marks a canvas whose graphics take pointer raycasts.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
