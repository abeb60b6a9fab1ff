using UnityEngine;

/// <summary>
/// Finds the component a navigator should hover on a button or list entry object, whose prefab
/// may carry the IHoverTarget on any of its behaviours.
/// </summary>
public static class HoverTargetUtils
{
    /// <summary>The first behaviour on <paramref name="go"/> that is an IHoverTarget, or null.</summary>
    public static MonoBehaviour GetHoverTarget(GameObject go)
    {
        if (go == null) return null;
        return go.GetComponent<IHoverTarget>() as MonoBehaviour;
    }
}
