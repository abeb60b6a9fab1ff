// Stand-in for Unity's ExecuteEvents: sends a UI event to the handlers on a target object, as Unity does:
// every component of the active target that implements the handler and is enabled gets it.
using System;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } =
            (h, e) => h.OnPointerClick((PointerEventData)e);

        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } =
            (h, e) => h.OnPointerDown((PointerEventData)e);

        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } =
            (h, e) => h.OnPointerExit((PointerEventData)e);

        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, e) => h.OnSubmit(e);

        internal static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);

        internal static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);

        /// <summary>Calls <paramref name="functor"/> on each handler T of the target; true if there was one.
        /// A handler that throws is logged and the others still run.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            var handlers = target.components.Where(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).ToList();
            foreach (var handler in handlers)
            {
                try
                {
                    functor((T)(object)handler, eventData);
                }
                catch (Exception e)
                {
                    Debug.Exception(e);
                }
            }
            return handlers.Count > 0;
        }

        /// <summary>Sends the event to the first object, from <paramref name="root"/> up through its parents,
        /// that handles it; returns that object (null if none).</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root == null ? null : root.transform; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }
    }
}
