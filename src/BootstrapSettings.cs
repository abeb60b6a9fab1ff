/// <summary>
/// What the next Bootstrap should do, set before the run's scenes load: skip building a hero (a
/// resumed save or a test builds its own), open the slay map, and the seed and ascension level the
/// new run takes.
/// </summary>
public static class BootstrapSettings
{
    public static bool DisableBootstraps;
    public static bool LaunchSlayMap;
    /// <summary>Seed for the next run; null lets the run draw a fresh one.</summary>
    public static string PendingSeed;
    public static int PendingAscension;
}
