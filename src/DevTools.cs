using System;

/// <summary>
/// Developer conveniences (every ascension level selectable, the debug console) are on when the
/// RJ_DEV_TOOLS environment variable is "1".
/// </summary>
public static class DevTools
{
    public static bool Enabled => Environment.GetEnvironmentVariable("RJ_DEV_TOOLS") == "1";
}
