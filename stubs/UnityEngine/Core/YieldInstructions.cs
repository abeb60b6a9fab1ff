// Stand-ins for Unity's yield instructions, read by the coroutine runner (Coroutines.cs). WaitUntil is an
// IEnumerator as in Unity, so it is checked at once and then once a frame.
using System;
using System.Collections;

namespace UnityEngine
{
    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float time;
        public WaitForSecondsRealtime(float time) { this.time = time; }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public sealed class WaitUntil : IEnumerator
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !predicate();
        void IEnumerator.Reset() { }
    }
}
