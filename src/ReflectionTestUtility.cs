using System.Reflection;
using UnityEngine;

/// <summary>Reads private scene references for the harness, which checks what the game shows.</summary>
public static class ReflectionTestUtility
{
    /// <summary>
    /// Reads <paramref name="field"/> (a Transform or component field) off the live object of its
    /// declaring type. True, with the transform, when the object exists and that transform is
    /// active in the scene.
    /// </summary>
    public static bool IsOpen(FieldInfo field, out Transform transform)
    {
        transform = null;
        if (field == null) return false;
        object owner = typeof(Object).GetMethod(nameof(Object.FindAnyObjectByType), System.Type.EmptyTypes)
            .MakeGenericMethod(field.DeclaringType).Invoke(null, null);
        if (owner as Object == null) return false;
        object value = field.GetValue(owner);
        transform = value is Component component && component != null ? component.transform : null;
        return transform != null && transform.gameObject.activeInHierarchy;
    }
}
