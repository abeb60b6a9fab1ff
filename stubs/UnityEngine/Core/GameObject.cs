// Stand-in for Unity's GameObject: holds a Transform and components, is active or not, belongs to a
// scene. Adding a component to an active object runs its Awake and OnEnable at once; SetActive runs
// OnEnable/OnDisable (and a first Awake) down the hierarchy. A blank placeholder object gives a blank
// component of the asked type from GetComponent (or GetComponentInChildren) when it lacks one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformRef;
        bool activeSelfFlag = true;

        /// <summary>Scene that holds this object while it is a root (children follow their root).</summary>
        internal SceneData sceneData;

        /// <summary>Depth of a blank placeholder object (1 and up); -1 for ordinary objects.</summary>
        internal int blankDepth = -1;

        public GameObject(string name)
        {
            this.name = name;
            transformRef = new Transform();
            transformRef.gameObjectRef = this;
            components.Add(transformRef);
            SceneManager.AddRoot(this, SceneManager.SceneForNewObject());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => transformRef;

        public int layer { get; set; }

        public Scene scene => new Scene(transformRef.root.gameObjectRef.sceneData);

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy =>
            activeSelfFlag && !destroyed && (transformRef.parent == null || transformRef.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (was != activeInHierarchy) Lifecycle.Propagate(this, activeInHierarchy);
        }

        internal void SetActiveFlag(bool value) => activeSelfFlag = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type, Action<Component> beforeAwake = null)
        {
            if (type == typeof(Transform)) return transformRef;
            if (type == typeof(RectTransform)) return RectTransform.Convert(this);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var needed in new[] { req.m_Type0, req.m_Type1 })
                    if (needed != null && !needed.IsAbstract && GetComponent(needed) == null) AddComponent(needed);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObjectRef = this;
            components.Add(component);
            if (component is MonoBehaviour mb) Engine.Register(mb);
            beforeAwake?.Invoke(component);
            if (activeInHierarchy) Lifecycle.Activate(component);
            return component;
        }

        internal Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : BlankOrDefault<T>();

        /// <summary>What a lookup that found nothing gives: on a blank placeholder object, a blank component
        /// of that type added on the spot; else nothing.</summary>
        T BlankOrDefault<T>() =>
            blankDepth >= 0 && typeof(Component).IsAssignableFrom(typeof(T)) && Placeholders.AddBlank(this, typeof(T)) is T t ? t : default;

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent(typeof(T)) is T t ? t : default;
            return component != null;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = Descendants(includeInactive).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
            return found != null || !(includeInactive || activeInHierarchy) ? found : BlankOrDefault<T>();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Descendants(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transformRef; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.components.OfType<T>().FirstOrDefault();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>This object and everything under it, depth first; inactive ones only when asked.</summary>
        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            for (int i = 0; i < transformRef.children.Count; i++)
                foreach (var g in transformRef.children[i].gameObjectRef.Descendants(includeInactive))
                    yield return g;
        }

        /// <summary>Finds an active object by name, or by a path such as "Canvas/Panel".</summary>
        public static GameObject Find(string name)
        {
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            foreach (var root in SceneManager.AllRoots())
            {
                if (slash < 0)
                {
                    var hit = root.Descendants(false).FirstOrDefault(g => g.name == path);
                    if (hit != null) return hit;
                }
                else if (root.name == path.Substring(0, slash))
                {
                    var t = root.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }
    }
}
