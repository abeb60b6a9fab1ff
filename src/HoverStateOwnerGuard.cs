using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Remembers which object last took a shared hover display (the finger and info message of the
/// battle command list, a tooltip scope). Hover moves as "new target hovers, then old target
/// unhovers" in either order, so the old target asks <see cref="Release"/> first and leaves the
/// display alone when someone else has already claimed it.
/// </summary>
public static class HoverStateOwnerGuard
{
    static readonly Dictionary<string, MonoBehaviour> Owners = new Dictionary<string, MonoBehaviour>();

    public static void Claim(string scope, MonoBehaviour owner)
    {
        Owners[scope] = owner;
    }

    /// <summary>
    /// Frees the scope and returns true when <paramref name="owner"/> may clear the display: it
    /// holds the scope, or nobody (living) does. False when another object claimed it since.
    /// </summary>
    public static bool Release(string scope, MonoBehaviour owner)
    {
        if (Owners.TryGetValue(scope, out MonoBehaviour current) && current != null && current != owner)
            return false;
        Owners.Remove(scope);
        return true;
    }
}
