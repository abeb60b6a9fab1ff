// Stand-in engine part: blank placeholders for scene content that no scene file holds. When a scene root
// is put in place (Engine.PlaceRoot), its serialized fields come out as Unity's deserializer leaves them:
// an unassigned engine-object field gets a blank object of its type (a GameObject, or a new child
// GameObject holding the component, itself filled the same way down to a small depth; a ScriptableObject
// or art such as a Sprite: a blank instance), a null list or array an empty one, a null string "", a null
// [Serializable] class a filled new instance. A blank GameObject asked (GetComponent,
// GetComponentInChildren) for a component it lacks gives a blank one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Placeholders
    {
        const int MaxDepth = 3;
        static readonly Dictionary<Type, Type> concrete = new Dictionary<Type, Type>();

        /// <summary>Fills the unassigned serialized fields of <paramref name="target"/>; new blank objects get
        /// depth <paramref name="depth"/> (nothing is made past MaxDepth) and hang under the target's GameObject
        /// (for a [Serializable] class: under <paramref name="holder"/>).</summary>
        internal static void Fill(object target, int depth, GameObject holder = null)
        {
            if (depth > MaxDepth) return;
            holder = (target as Component)?.gameObject ?? holder;
            foreach (var field in Cloner.SerializedFields(target.GetType()))
            {
                var value = field.GetValue(target);
                var type = field.FieldType;
                if (typeof(Object).IsAssignableFrom(type))
                {
                    if ((Object)value == null) field.SetValue(target, BlankFor(type, field.Name, holder, depth));
                }
                else if (value != null) continue;
                else if (type == typeof(string)) field.SetValue(target, "");
                else if (type.IsArray) field.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
                else if (typeof(IList).IsAssignableFrom(type) || Cloner.IsUnityEvent(type)) field.SetValue(target, Activator.CreateInstance(type));
                else if (!type.IsValueType)
                {
                    var instance = Cloner.NewInstance(type);
                    Fill(instance, depth + 1, holder);
                    field.SetValue(target, instance);
                }
            }
        }

        static Object BlankFor(Type type, string name, GameObject holder, int depth)
        {
            if (type == typeof(GameObject)) return NewBlankObject(name, holder, depth);
            if (typeof(Component).IsAssignableFrom(type))
            {
                var concreteType = Concrete(type);
                if (concreteType == null) return null;
                var go = NewBlankObject(name, holder, depth);
                return type == typeof(Transform) ? go.transform : AddBlank(go, concreteType);
            }
            var blank = CreateBlank(type, depth);
            if (blank != null) blank.name = name;
            return blank;
        }

        /// <summary>A blank GameObject, a child of <paramref name="holder"/> (with a RectTransform when the
        /// holder has one), or a root of the current scene.</summary>
        internal static GameObject NewBlankObject(string name, GameObject holder, int depth)
        {
            var go = new GameObject(name) { blankDepth = depth };
            if (holder == null) return go;
            if (holder.transform is RectTransform) RectTransform.Convert(go);
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        /// <summary>Adds a blank component of <paramref name="type"/> (an abstract one: its nearest concrete
        /// kind), its fields filled before Awake.</summary>
        internal static Component AddBlank(GameObject go, Type type)
        {
            var concreteType = Concrete(type);
            if (concreteType == null) return null;
            return go.AddComponent(concreteType, c => Fill(c, go.blankDepth + 1));
        }

        /// <summary>A blank asset: a filled ScriptableObject, or art (Sprite, Texture, Material...).</summary>
        internal static Object CreateBlank(Type type, int depth)
        {
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)) return null;
            var concreteType = Concrete(type);
            if (concreteType == null) return null;
            if (typeof(ScriptableObject).IsAssignableFrom(concreteType))
            {
                var so = ScriptableObject.CreateInstance(concreteType);
                Fill(so, depth + 1);
                return so;
            }
            var blank = (Object)Cloner.NewInstance(concreteType);
            blank.name = "";
            return blank;
        }

        /// <summary>The type itself, or for an abstract type its closest concrete subclass (by name on a tie)
        /// in its assembly; null for an interface.</summary>
        static Type Concrete(Type type)
        {
            if (!type.IsAbstract) return type;
            if (concrete.TryGetValue(type, out var found)) return found;
            return concrete[type] = type.Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && type.IsAssignableFrom(t))
                .OrderBy(t => Distance(t, type)).ThenBy(t => t.Name, StringComparer.Ordinal).FirstOrDefault();
        }

        static int Distance(Type t, Type ancestor)
        {
            int d = 0;
            for (; t != null && t != ancestor; t = t.BaseType) d++;
            return d;
        }
    }
}
