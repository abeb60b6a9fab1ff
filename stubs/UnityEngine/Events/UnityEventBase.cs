// Stand-in for Unity's UnityEventBase: the runtime listener list shared by UnityEvent and UnityEvent<T0>.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners() => listeners.Clear();

        protected void Add(Delegate call) => listeners.Add(call);

        /// <summary>Removes every registration of the call (a method group compares equal by target and method).</summary>
        protected void Remove(Delegate call) => listeners.RemoveAll(d => d.Equals(call));

        /// <summary>A copy, so listeners added or removed while invoking take effect from the next Invoke.</summary>
        protected Delegate[] Snapshot() => listeners.ToArray();
    }
}
