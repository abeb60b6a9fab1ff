// Stand-in for Unity UI's LayoutElement: whether layout groups skip this element.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}
