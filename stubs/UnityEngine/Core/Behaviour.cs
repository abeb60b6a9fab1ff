// Stand-in for Unity's Behaviour: a component that can be switched on and off. Switching a MonoBehaviour
// on or off while its object is active runs OnEnable/OnDisable, as in Unity.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool enabledFlag = true;

        /// <summary>True between OnEnable and OnDisable (Unity's isActiveAndEnabled).</summary>
        internal bool enableCalled;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (gameObjectRef == null || !gameObjectRef.activeInHierarchy) return;
                if (value) Lifecycle.Activate(this);
                else Lifecycle.Deactivate(this);
            }
        }

        public bool isActiveAndEnabled => enableCalled;
    }
}
