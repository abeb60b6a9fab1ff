// Stand-in for Unity's Debug: logs go to the console (Log and LogWarning to stdout, errors to stderr).
// Logged (stand-in only) lets tests see every message with its kind: "Log", "Warning", "Error",
// "Assert" or "Exception".
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static event Action<string, string> Logged;

        static void Write(string kind, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (kind == "Log") Console.Out.WriteLine(text);
            else if (kind == "Warning") Console.Out.WriteLine("[Warning] " + text);
            else Console.Error.WriteLine("[" + kind + "] " + text);
            Logged?.Invoke(kind, text);
        }

        public static void Log(object message) => Write("Log", message);

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogError(object message) => Write("Error", message);

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write("Assert", "Assertion failed: " + message);
        }

        /// <summary>An exception thrown by a script (a message or a coroutine), logged as Unity does.</summary>
        internal static void Exception(Exception e) => Write("Exception", e.ToString());
    }
}
