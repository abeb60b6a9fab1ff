// Stand-in for Unity's Coroutine: a routine a MonoBehaviour runs across frames. Nested IEnumerators run
// inside it; other coroutines that yield it resume as soon as it finishes.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal enum Wait { Frame, Seconds, Realtime, EndOfFrame, Routine, Operation }

        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
        internal Wait wait;
        internal int resumeFrame;
        internal double resumeTime;
        internal AsyncOperation operation;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }
}
