// Stand-in for Unity's MonoBehaviour: the base of game scripts. The engine calls their Unity messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) by name, and runs their coroutines.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal System.Reflection.MethodInfo[] messages;
        internal bool awoken;
        internal bool started;

        /// <summary>Creation order, which keeps the frame passes repeatable.</summary>
        internal long order;

        /// <summary>Runs the routine up to its first yield now, then resumes it frame by frame. Like Unity,
        /// refuses (with an error) on an inactive object.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObjectRef.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Coroutines.all.Add(co);
            Coroutines.Advance(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) Coroutines.Stop(routine);
        }

        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }
}
