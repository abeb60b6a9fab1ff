// Stand-in engine part: steps the coroutines of every MonoBehaviour. A yield decides when the routine
// resumes: null the next frame, WaitForSeconds on scaled time, WaitForSecondsRealtime on unscaled time,
// WaitForEndOfFrame at the end of the frame, a Coroutine when it finishes, an AsyncOperation once done,
// an IEnumerator (WaitUntil too) runs nested at once.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal static class Coroutines
    {
        internal static readonly List<Coroutine> all = new List<Coroutine>();

        /// <summary>Runs the routine until it yields something to wait on, or ends.</summary>
        internal static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (System.Exception e)
                {
                    Debug.Exception(e);
                    Stop(co);
                    return;
                }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) Finish(co);
                    continue;
                }
                co.resumeFrame = Time.frameCount + 1;
                switch (top.Current)
                {
                    case null:
                        co.wait = Coroutine.Wait.Frame;
                        return;
                    case WaitForSeconds w:
                        co.wait = Coroutine.Wait.Seconds;
                        co.resumeTime = Time.timeD + w.seconds;
                        return;
                    case WaitForSecondsRealtime w:
                        co.wait = Coroutine.Wait.Realtime;
                        co.resumeTime = Time.unscaledTimeD + w.time;
                        return;
                    case WaitForEndOfFrame _:
                        co.wait = Coroutine.Wait.EndOfFrame;
                        co.resumeFrame = Engine.InFrameBeforeEnd ? Time.frameCount : Time.frameCount + 1;
                        return;
                    case Coroutine inner:
                        if (inner.done) continue;
                        co.wait = Coroutine.Wait.Routine;
                        inner.waiters.Add(co);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.wait = Coroutine.Wait.Operation;
                        co.operation = op;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default:
                        co.wait = Coroutine.Wait.Frame;
                        return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            all.Remove(co);
            foreach (var waiter in co.waiters.ToList())
                if (!waiter.done) Advance(waiter);
        }

        internal static void Stop(Coroutine co)
        {
            co.done = true;
            all.Remove(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in all.Where(c => c.owner == (object)owner).ToList()) Stop(co);
        }

        /// <summary>The pass after Update: resumes every routine whose wait is over.</summary>
        internal static void RunPass(bool endOfFrame)
        {
            foreach (var co in all.ToList())
            {
                if (co.done || (co.wait == Coroutine.Wait.EndOfFrame) != endOfFrame) continue;
                if (Time.frameCount < co.resumeFrame) continue;
                bool ready = co.wait switch
                {
                    Coroutine.Wait.Seconds => Time.timeD >= co.resumeTime,
                    Coroutine.Wait.Realtime => Time.unscaledTimeD >= co.resumeTime,
                    Coroutine.Wait.Routine => false,
                    Coroutine.Wait.Operation => co.operation.isDone,
                    _ => true,
                };
                if (ready) Advance(co);
            }
        }
    }
}
