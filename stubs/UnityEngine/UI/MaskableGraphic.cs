// Stand-in for Unity UI's MaskableGraphic: a Graphic that a RectMask2D can cull; onCullStateChanged
// fires when it goes out of or back into its mask's rectangle.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
        public class CullStateChangedEvent : UnityEvent<bool> { }

        public CullStateChangedEvent onCullStateChanged { get; set; } = new CullStateChangedEvent();
    }
}
