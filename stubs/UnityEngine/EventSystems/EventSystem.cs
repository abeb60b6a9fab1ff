// Stand-in for Unity's EventSystem: tracks the selected UI object and tells it when it gains or loses the
// selection. The current one is the first enabled EventSystem, as in Unity. There is no pointer, so
// raycasts hit nothing and the pointer is never over an object.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;
        bool selectionGuard;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set
            {
                systems.Remove(value);
                if (value != null) systems.Insert(0, value);
            }
        }

        internal static void ResetAll() => systems.Clear();

        void OnEnable() => systems.Add(this);

        void OnDisable() => systems.Remove(this);

        public GameObject currentSelectedGameObject => selected;

        /// <summary>Moves the selection, sending OnDeselect to the old object and OnSelect to the new one.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            selectionGuard = true;
            if (selected != this.selected)
            {
                var data = new BaseEventData(this);
                ExecuteEvents.Execute(this.selected, data, ExecuteEvents.deselectHandler);
                this.selected = selected;
                ExecuteEvents.Execute(selected, data, ExecuteEvents.selectHandler);
            }
            selectionGuard = false;
        }

        public bool IsPointerOverGameObject() => false;

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
    }
}
