// Stand-in for Unity's Transform: place, scale and place in the hierarchy of a GameObject. Nothing in the
// game rotates, so world space is the local space offset and scaled by the parents. Reparenting moves the
// object between scenes' roots and runs OnEnable/OnDisable when its active state in the hierarchy changes.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentRef;
        internal Vector3 localPositionValue;
        Vector3 localScaleValue = new Vector3(1f, 1f, 1f);

        public Transform parent
        {
            get => parentRef;
            set => SetParent(value, true);
        }

        public Transform root => parentRef == null ? this : parentRef.root;

        public virtual Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set => localScaleValue = value;
        }

        public Vector3 lossyScale => parentRef == null ? localScaleValue : Mul(parentRef.lossyScale, localScaleValue);

        public Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }

        /// <summary>The world z axis: no transform is ever rotated.</summary>
        public Vector3 forward => new Vector3(0f, 0f, 1f);

        public Vector3 TransformPoint(Vector3 position) => this.position + Mul(lossyScale, position);

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 offset = position - this.position, scale = lossyScale;
            return new Vector3(Div(offset.x, scale.x), Div(offset.y, scale.y), Div(offset.z, scale.z));
        }

        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }

        /// <summary>Finds a child (active or not) by name, or a descendant by a path such as "Panel/Label".
        /// A blank placeholder object gives a blank child of that name when it has none, as it gives blank
        /// components.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.children)
                    if (child.name == part) { next = child; break; }
                if (next == null && current.gameObjectRef.blankDepth >= 0)
                    next = Placeholders.NewBlankObject(part, current.gameObjectRef, current.gameObjectRef.blankDepth).transform;
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex() =>
            parentRef != null ? parentRef.children.IndexOf(this) : gameObjectRef.sceneData.roots.IndexOf(gameObjectRef);

        public void SetSiblingIndex(int index)
        {
            if (parentRef == null)
            {
                var roots = gameObjectRef.sceneData.roots;
                roots.Remove(gameObjectRef);
                roots.Insert(System.Math.Clamp(index, 0, roots.Count), gameObjectRef);
                return;
            }
            parentRef.children.Remove(this);
            parentRef.children.Insert(System.Math.Clamp(index, 0, parentRef.children.Count), this);
        }

        /// <summary>Moves under <paramref name="parent"/> (null: a root of this object's scene), keeping the
        /// world position and scale when <paramref name="worldPositionStays"/>, else the local ones.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentRef) return;
            bool wasActive = gameObjectRef.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            var scene = root.gameObjectRef.sceneData;
            Detach();
            if (parent == null) SceneManager.AddRoot(gameObjectRef, scene);
            else
            {
                parentRef = parent;
                parent.children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                Vector3 parentScale = parentRef == null ? new Vector3(1f, 1f, 1f) : parentRef.lossyScale;
                localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
            }
            if (wasActive != gameObjectRef.activeInHierarchy) Lifecycle.Propagate(gameObjectRef, !wasActive);
        }

        /// <summary>Takes the object out of its parent's children or its scene's roots.</summary>
        internal void Detach()
        {
            if (parentRef != null) parentRef.children.Remove(this);
            else gameObjectRef.sceneData?.roots.Remove(gameObjectRef);
            parentRef = null;
            gameObjectRef.sceneData = null;
        }

        /// <summary>Takes over the hierarchy place and local values of <paramref name="other"/> (used when a
        /// Transform becomes a RectTransform).</summary>
        internal void TakePlaceOf(Transform other)
        {
            parentRef = other.parentRef;
            if (parentRef != null) parentRef.children[parentRef.children.IndexOf(other)] = this;
            children.AddRange(other.children);
            foreach (var child in children) child.parentRef = this;
            localPositionValue = other.localPositionValue;
            localScaleValue = other.localScaleValue;
        }
    }
}
