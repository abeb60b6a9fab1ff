using UnityEngine;

/// <summary>
/// Handheld screens (Steam Deck class, 800 pixels tall or less) get larger bars and icons and a HUD
/// fitted to the screen, since the desktop layout reads too small there.
/// </summary>
public static class HandheldUi
{
    private const int HandheldMaxHeight = 800;

    public static bool Active => Screen.height > 0 && Screen.height <= HandheldMaxHeight;

    /// <summary>Scales a transform about its own origin, leaving where it sits unchanged.</summary>
    public static void ScaleInPlace(Transform target, float factor)
    {
        if (target == null) return;
        target.localScale *= factor;
    }
}
