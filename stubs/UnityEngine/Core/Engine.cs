// Stand-in only (not a Unity API): the headless engine loop. The start and the tests drive frames with
// Step/RunFrames/RunUntil, put scene roots in place with PlaceRoot, and clear everything with Reset.
// A frame: scene loads due, Start of new scripts, Update, coroutines, LateUpdate, end-of-frame
// coroutines, then the Destroys of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static bool orderDirty;
        static long registered;
        static bool initialized;
        static bool inFrame, endOfFrame;
        static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();

        /// <summary>True from the start of a frame until its end-of-frame pass.</summary>
        internal static bool InFrameBeforeEnd => inFrame && !endOfFrame;

        internal static void Register(MonoBehaviour mb)
        {
            mb.order = ++registered;
            behaviours.Add(mb);
            orderDirty = true;
        }

        /// <summary>Live scripts in execution order ([DefaultExecutionOrder], then creation order).</summary>
        static List<MonoBehaviour> Ordered()
        {
            if (orderDirty)
            {
                behaviours.RemoveAll(b => b.destroyed);
                var sorted = behaviours.OrderBy(ExecutionOrder).ThenBy(b => b.order).ToList();
                behaviours.Clear();
                behaviours.AddRange(sorted);
                orderDirty = false;
            }
            return behaviours.ToList();
        }

        static int ExecutionOrder(MonoBehaviour mb)
        {
            var type = mb.GetType();
            if (!executionOrder.TryGetValue(type, out int order))
                executionOrder[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods once per process, before the first
        /// scene load or frame, as Unity does at start.</summary>
        internal static void EnsureInitialized()
        {
            if (initialized) return;
            initialized = true;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !assembly.GetReferencedAssemblies().Any(a => a.Name == "UnityEngine")) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)) && method.GetParameters().Length == 0)
                        {
                            try { method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                            catch (Exception e) { Debug.Exception(e); }
                        }
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            EnsureInitialized();
            Time.Advance();
            inFrame = true;
            endOfFrame = false;
            try
            {
                SceneManager.ProcessOperations();
                var scripts = Ordered();
                foreach (var mb in scripts)
                {
                    if (mb.destroyed || !mb.enableCalled || mb.started) continue;
                    mb.started = true;
                    Lifecycle.Call(mb, Lifecycle.Msg.Start);
                }
                foreach (var mb in scripts)
                    if (!mb.destroyed && mb.enableCalled && mb.started) Lifecycle.Call(mb, Lifecycle.Msg.Update);
                Coroutines.RunPass(false);
                foreach (var mb in Ordered())
                    if (!mb.destroyed && mb.enableCalled && mb.started) Lifecycle.Call(mb, Lifecycle.Msg.LateUpdate);
                endOfFrame = true;
                Coroutines.RunPass(true);
                DestroyPending();
            }
            finally
            {
                inFrame = false;
            }
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) Step();
        }

        /// <summary>Steps frames until <paramref name="done"/> holds (checked before each frame); false if it
        /// still does not hold after <paramref name="maxFrames"/> frames.</summary>
        public static bool RunUntil(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Step();
            }
            return done();
        }

        static void DestroyPending()
        {
            while (pendingDestroys.Count > 0)
            {
                var batch = pendingDestroys.ToList();
                pendingDestroys.Clear();
                foreach (var obj in batch)
                {
                    if (obj is GameObject go) Lifecycle.DestroyNow(go);
                    else if (obj is Component c) Lifecycle.DestroyNow(c);
                    else obj.destroyed = true;
                }
            }
        }

        /// <summary>Destroys every object (running OnDisable/OnDestroy), unloads every scene and restarts
        /// the clock, the time scale, the frame rate and the random state. Scene registrations stay (and the
        /// [RuntimeInitializeOnLoadMethod] methods, run once per process, are not run again).</summary>
        public static void Reset()
        {
            foreach (var root in SceneManager.AllRoots().ToList()) Lifecycle.DestroyNow(root);
            behaviours.Clear();
            pendingDestroys.Clear();
            Coroutines.all.Clear();
            SceneManager.ResetState();
            Time.ResetClock();
            Application.targetFrameRate = -1;
            Random.InitState(0);
            Cursor.visible = true;
            Input.ResetDevices();
            EventSystems.EventSystem.ResetAll();
            orderDirty = false;
            EnsureInitialized();
        }

        /// <summary>Puts a scene root in place: a new GameObject (named <paramref name="name"/>, or after T)
        /// holding T. <paramref name="setup"/> may assign T's fields first; the serialized engine-object
        /// fields still unassigned then get blank placeholders, and only then does Awake run: at once, or,
        /// inside a scene builder, once the builder returns (Unity wakes a scene's objects after loading them
        /// all).</summary>
        public static T PlaceRoot<T>(string name = null, Action<T> setup = null) where T : Component
        {
            EnsureInitialized();
            var go = new GameObject(name ?? typeof(T).Name);
            return (T)go.AddComponent(typeof(T), c =>
            {
                setup?.Invoke((T)c);
                Placeholders.Fill(c, 1);
            });
        }

        /// <summary>A prefab asset: a GameObject holding the given components that lives in no scene and
        /// never wakes; Instantiate makes live copies of it. The start makes the prefabs a scene refers to.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.sceneData.roots.Remove(go);
            go.sceneData = null;
            go.SetActiveFlag(false);
            foreach (var type in components) go.AddComponent(type);
            go.SetActiveFlag(true);
            return go;
        }

        /// <summary>Every object of type T in the loaded scenes (and DontDestroyOnLoad), in hierarchy order;
        /// objects inactive in the hierarchy only when asked.</summary>
        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (var root in SceneManager.AllRoots().ToList())
                foreach (var go in root.Descendants(includeInactive).ToList())
                {
                    if (go is T g) yield return g;
                    foreach (var c in go.components.ToList())
                        if (c is T t && !c.destroyed) yield return t;
                }
        }
    }
}
