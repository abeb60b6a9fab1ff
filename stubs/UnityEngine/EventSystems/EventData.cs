// Stand-ins for Unity's UI event data: what a handler receives. There is no pointer device, so a pointer
// event carries only what its sender sets (button, position) and has no raycast camera.
namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        bool usedFlag;

        /// <summary>Marks the event handled, so later handlers can leave it alone.</summary>
        public virtual void Use() => usedFlag = true;

        public virtual bool used => usedFlag;
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }

        public Vector2 position { get; set; }

        /// <summary>The camera of the raycast that found the entered object; headless nothing is hit.</summary>
        public Camera enterEventCamera => null;

        /// <summary>The camera of the raycast that found the pressed object; headless nothing is hit.</summary>
        public Camera pressEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
