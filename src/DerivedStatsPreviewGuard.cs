/// <summary>
/// The derived-stats preview belongs to the core stat row hovered last. When the cursor moves
/// between rows, the new row's hover can arrive before the old row's unhover; the guard lets the
/// old row see that it no longer owns the preview and leave it alone.
/// </summary>
public static class DerivedStatsPreviewGuard
{
    private static CoreStatEntry owner;

    public static void Claim(CoreStatEntry entry) => owner = entry;

    /// <summary>True, and the preview freed, when <paramref name="entry"/> still owned it.</summary>
    public static bool Release(CoreStatEntry entry)
    {
        if (owner != entry) return false;
        owner = null;
        return true;
    }
}
