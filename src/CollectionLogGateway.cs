using System;

/// <summary>
/// How screens outside the collection (the run summary) open the Collection overlay without
/// knowing its type: the overlay registers its opener here before any scene loads. The opener
/// takes the sorting order and the callback for when it closes, and reports whether it opened.
/// </summary>
public static class CollectionLogGateway
{
    public static Func<int, Action, bool> OpenOverlay;

    /// <summary>True once an opener is registered.</summary>
    public static bool CanOpen => OpenOverlay != null;
}
