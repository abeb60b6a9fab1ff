// Stand-in engine part: Instantiate's copying. As Unity's serializer does, a clone gets the serialized
// fields of each component (public or [SerializeField], of serializable types; lists, arrays and
// [Serializable] classes deep-copied) plus the engine components' own state; references to objects inside
// the cloned hierarchy point at their clones; events start with no runtime listeners.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly object Skip = new object();
        static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, FieldInfo[]> copied = new Dictionary<Type, FieldInfo[]>();
        const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>The fields Unity serializes on a game type: public or [SerializeField], not readonly or
        /// [NonSerialized], of a serializable type; up to the first engine base class.</summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (serialized.TryGetValue(type, out var found)) return found;
            var fields = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t.Assembly != engine; t = t.BaseType)
                fields.AddRange(t.GetFields(Declared).Where(f => !f.IsInitOnly && !f.IsNotSerialized
                    && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && IsSerializable(f.FieldType)));
            return serialized[type] = fields.ToArray();
        }

        /// <summary>Engine types' own state: every field they declare except the engine's wiring.</summary>
        static FieldInfo[] CopiedFields(Type type)
        {
            if (copied.TryGetValue(type, out var found)) return found;
            var fields = new List<FieldInfo>(SerializedFields(type));
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                if (t.Assembly == engine && t != typeof(Component) && t != typeof(MonoBehaviour))
                    fields.AddRange(t.GetFields(Declared).Where(f => f.Name != nameof(Behaviour.enableCalled)
                        && f.Name != nameof(Transform.parentRef) && f.Name != nameof(Transform.children)));
            return copied[type] = fields.ToArray();
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableElement(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableElement(t.GetGenericArguments()[0]);
            return IsSerializableElement(t);
        }

        static bool IsSerializableElement(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.Assembly == engine && !typeof(Delegate).IsAssignableFrom(t))
            || (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsGenericType && !t.IsInterface
                && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly);

        /// <summary>A new instance as Unity's deserializer makes one: field initializers run.</summary>
        internal static object NewInstance(Type t) =>
            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);

        internal static bool IsUnityEvent(Type t)
        {
            for (; t != null; t = t.BaseType)
                if (t.Name == "UnityEventBase") return true;
            return false;
        }

        static object CloneValue(object value, Dictionary<Object, Object> map, bool engineState, int depth)
        {
            switch (value)
            {
                // A null value stays null in the copy, whereas Unity's serializer brings a
                // serialized list or array field back as an empty one and a field of a
                // [Serializable] class as a new instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var clone) ? clone : o;
                case string _: return value;
                case Delegate _: return Skip;
            }
            // The copy follows the value's runtime type, so a [Serializable] subclass stored in a
            // field of its base type keeps its subclass fields; Unity serializes such a field by
            // its declared type and drops them.
            var type = value.GetType();
            if (type.IsValueType) return value;
            if (IsUnityEvent(type)) return NewInstance(type);
            if (depth > 10) return Skip;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    var element = CloneValue(array.GetValue(i), map, engineState, depth + 1);
                    if (element != Skip) copy.SetValue(element, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                {
                    var element = CloneValue(item, map, engineState, depth + 1);
                    list.Add(element == Skip ? null : element);
                }
                return list;
            }
            if (type.Assembly != engine && type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly)
            {
                var copy = NewInstance(type);
                CopyFields(value, copy, SerializedFields(type), map, engineState, depth + 1);
                return copy;
            }
            return engineState && !(value is IEnumerable) ? value : Skip;
        }

        static void CopyFields(object from, object to, FieldInfo[] fields, Dictionary<Object, Object> map, bool engineState, int depth)
        {
            foreach (var field in fields)
            {
                var value = CloneValue(field.GetValue(from), map, engineState, depth);
                if (value != Skip) field.SetValue(to, value);
            }
        }

        /// <summary>Instantiate for a GameObject: the clone tree is built without running any script, then
        /// placed under <paramref name="parent"/> (or as a root of the current scene) keeping its local
        /// values, then woken if active.</summary>
        internal static GameObject CloneGameObject(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(original, map);
            foreach (var pair in map)
                if (pair.Key is Component c)
                    CopyFields(c, pair.Value, CopiedFields(c.GetType()), map, c.GetType().Assembly == engine, 0);
            clone.name = original.name + "(Clone)";
            if (parent != null)
            {
                clone.transformRef.Detach();
                clone.transformRef.parentRef = parent;
                parent.children.Add(clone.transformRef);
            }
            if (clone.activeInHierarchy) Lifecycle.Propagate(clone, true);
            return clone;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name) { layer = original.layer, hideFlags = original.hideFlags };
            go.blankDepth = original.blankDepth;
            go.SetActiveFlag(original.activeSelf);
            if (original.transformRef is RectTransform) RectTransform.Convert(go);
            map[original] = go;
            map[original.transformRef] = go.transformRef;
            foreach (var c in original.components.Skip(1))
            {
                var copy = (Component)NewInstance(c.GetType());
                copy.gameObjectRef = go;
                go.components.Add(copy);
                if (copy is MonoBehaviour mb) Engine.Register(mb);
                map[c] = copy;
            }
            foreach (var child in original.transformRef.children)
            {
                var childClone = CloneTree(child.gameObjectRef, map);
                childClone.transformRef.Detach();
                childClone.transformRef.parentRef = go.transformRef;
                go.transformRef.children.Add(childClone.transformRef);
            }
            return go;
        }

        /// <summary>Instantiate for a ScriptableObject or another asset: a copy of its fields.</summary>
        internal static Object CloneAsset(Object original)
        {
            var copy = (Object)NewInstance(original.GetType());
            CopyFields(original, copy, CopiedFields(original.GetType()), new Dictionary<Object, Object>(), true, 0);
            return copy;
        }
    }
}
