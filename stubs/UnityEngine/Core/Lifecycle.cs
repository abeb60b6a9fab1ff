// Stand-in engine part: calls the Unity messages of MonoBehaviours by name (cached per type, found on base
// types too) and runs the Awake/OnEnable/OnDisable/OnDestroy transitions as Unity does. An exception in a
// message is logged and the engine goes on, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy }

        static readonly string[] names = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo[] Methods(Type type)
        {
            if (cache.TryGetValue(type, out var found)) return found;
            var methods = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour) && methods[i] == null; t = t.BaseType)
                    methods[i] = t.GetMethod(names[i], BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null);
            }
            return cache[type] = methods;
        }

        internal static void Call(MonoBehaviour mb, Msg msg)
        {
            var method = (mb.messages ??= Methods(mb.GetType()))[(int)msg];
            if (method == null) return;
            try
            {
                var result = method.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (result is IEnumerator routine && mb && mb.gameObjectRef.activeInHierarchy) mb.StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Debug.Exception(e);
            }
        }

        /// <summary>While a scene's builder runs, the components to wake once all its objects are in place.</summary>
        internal static List<Component> deferred;

        /// <summary>Awake (once, the first time the object is active), then OnEnable if enabled. During a
        /// scene build this waits until the builder is done, as Unity wakes a scene's objects after loading
        /// them all.</summary>
        internal static void Activate(Component c)
        {
            if (c.destroyed) return;
            if (deferred != null)
            {
                deferred.Add(c);
                return;
            }
            var mb = c as MonoBehaviour;
            if (mb != null && !mb.awoken)
            {
                mb.awoken = true;
                Call(mb, Msg.Awake);
                if (c.destroyed || !c.gameObjectRef.activeInHierarchy) return;
            }
            if (c is Behaviour b && b.enabled && !b.enableCalled)
            {
                b.enableCalled = true;
                if (mb != null) Call(mb, Msg.OnEnable);
            }
        }

        /// <summary>Runs <paramref name="build"/> with waking deferred, then wakes what it put in place.</summary>
        internal static void Build(Action build)
        {
            var outer = deferred;
            deferred = new List<Component>();
            var placed = deferred;
            try
            {
                build();
            }
            catch (Exception e)
            {
                Debug.Exception(e);
            }
            finally
            {
                deferred = outer;
            }
            foreach (var c in placed)
                if (!c.destroyed && c.gameObjectRef.activeInHierarchy) Activate(c);
        }

        internal static void Deactivate(Component c)
        {
            if (c is Behaviour b && b.enableCalled)
            {
                b.enableCalled = false;
                if (b is MonoBehaviour mb) Call(mb, Msg.OnDisable);
            }
        }

        /// <summary>Runs the effect of the object becoming active or inactive in the hierarchy on it and on
        /// the children that follow it; deactivation also stops the coroutines there.</summary>
        internal static void Propagate(GameObject go, bool active)
        {
            foreach (var c in go.components.ToList())
            {
                if (go.destroyed || go.activeInHierarchy != active) return;
                if (active) Activate(c);
                else
                {
                    Deactivate(c);
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            }
            foreach (var child in go.transformRef.children.ToList())
                if (child.gameObjectRef.activeSelf && !child.destroyed) Propagate(child.gameObjectRef, active);
        }

        /// <summary>Destroys a GameObject and everything under it now: OnDisable, then OnDestroy for every
        /// script that was awake, then it leaves its parent or scene and compares equal to null.</summary>
        internal static void DestroyNow(GameObject go)
        {
            if (go.destroyed) return;
            var all = go.Descendants(true).ToList();
            foreach (var g in all)
                foreach (var c in g.components.ToList())
                {
                    Deactivate(c);
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            foreach (var g in all)
                foreach (var c in g.components.ToList())
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Call(mb, Msg.OnDestroy);
            if (go.destroyed) return;
            go.transformRef.Detach();
            foreach (var g in all)
            {
                g.destroyed = true;
                foreach (var c in g.components) Kill(c);
            }
        }

        internal static void DestroyNow(Component c)
        {
            if (c.destroyed) return;
            if (c is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            Deactivate(c);
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                if (mb.awoken) Call(mb, Msg.OnDestroy);
            }
            c.gameObjectRef.components.Remove(c);
            Kill(c);
        }

        static void Kill(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                Engine.orderDirty = true;
            }
        }
    }
}
