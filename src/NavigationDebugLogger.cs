using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Debug logging for InputNavigator to understand why certain objects get selected.
/// Writes to a log file in the executable directory.
/// </summary>
public static class NavigationDebugLogger
{
    /// <summary>
    /// Serializes appends so concurrent log calls never interleave partial lines in the shared
    /// file.
    /// </summary>
    private static readonly object FileLock = new object();

    /// <summary>
    /// Gets the directory containing the game executable.
    /// </summary>
    private static string GetExecutableDirectory()
    {
        // Application.dataPath points to <game>_Data folder, parent is executable directory
        return Path.GetDirectoryName(Application.dataPath) ?? Application.dataPath;
    }

    /// <summary>
    /// Resolved once at type initialization; changes to the executable location afterwards are not
    /// picked up.
    /// </summary>
    private static readonly string LogDirectory = Path.Combine(GetExecutableDirectory(), "Logs");
    private static readonly string LogFilePath = Path.Combine(LogDirectory, "navigation_debug.log");

    /// <summary>
    /// Off by default; every public log method returns before formatting, so disabled logging costs
    /// only this check.
    /// </summary>
    public static bool Enabled = false;

    /// <summary>
    /// Log the start of navigation with direction and origin.
    /// </summary>
    public static void LogNavigationStart(Vector2 direction, Vector2 origin, IHoverTarget current)
    {
        if (!Enabled) return;
        LogToAll($"Navigate {direction} from {origin} (current: {DescribeTarget(current)})");
    }

    /// <summary>
    /// Log a candidate that was found and scored.
    /// </summary>
    public static void LogCandidate(IHoverTarget candidate, Vector2 candidatePos, float along, float offAxis, float score)
    {
        if (!Enabled) return;
        LogToAll($"Candidate {DescribeTarget(candidate)} at {candidatePos} -> along={along:F2}, offAxis={offAxis:F2}, score={score:F2}");
    }

    /// <summary>
    /// Log a candidate that was rejected.
    /// </summary>
    public static void LogRejected(IHoverTarget candidate, Vector2 candidatePos, string reason)
    {
        if (!Enabled) return;
        LogToAll($"Reject {DescribeTarget(candidate)} at {candidatePos}: {reason}");
    }

    /// <summary>
    /// Log wrap-around selection.
    /// </summary>
    public static void LogWrapAround(Vector2 direction, IHoverTarget selected)
    {
        if (!Enabled) return;
        LogToAll($"Wrap-around pick for {direction}: {DescribeTarget(selected)}");
    }

    /// <summary>
    /// Log final selection.
    /// </summary>
    public static void LogSelection(IHoverTarget selected)
    {
        if (!Enabled) return;
        LogToAll($"Final selection: {DescribeTarget(selected)}");
    }

    /// <summary>
    /// Log when no candidate is found.
    /// </summary>
    public static void LogNoSelection(Vector2 direction)
    {
        if (!Enabled) return;
        LogToAll($"No candidate found for {direction}");
    }

    private static string DescribeTarget(IHoverTarget target)
    {
        if (target == null) return "<none>";

        var mono = target as MonoBehaviour;
        var sb = new StringBuilder();
        sb.Append(target.GetType().Name);
        if (mono != null)
        {
            sb.Append($" ({mono.name})");
        }
        return sb.ToString();
    }

    private static void LogToAll(string message)
    {
        WriteToFile($"[NavDebug] {message}");
    }

    /// <summary>
    /// Creates the directory and reopens the file on every message, so deleting the log folder
    /// while running is tolerated. Any IO exception propagates to the navigation caller.
    /// </summary>
    private static void WriteToFile(string message)
    {
        lock (FileLock)
        {
            Directory.CreateDirectory(LogDirectory);
            // ISO 8601 round-trip timestamp in local time, with a "\n" line ending on every
            // platform.
            File.AppendAllText(LogFilePath, $"[{DateTime.Now:O}] {message}\n", Encoding.UTF8);
        }
    }
}
