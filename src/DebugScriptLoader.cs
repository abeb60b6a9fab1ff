using System.Collections.Generic;
using System.IO;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Loads the developer's debug scripts, Data/Debug/&lt;name&gt;.lua under StreamingAssets, each into
/// its own Lua script, and keeps them until the Lua content is reloaded.
/// </summary>
public static class DebugScriptLoader
{
    static readonly Dictionary<string, Script> Cache = new Dictionary<string, Script>();

    /// <summary>The loaded script, or null when there is no such file or it does not run.</summary>
    public static Script Load(string name)
    {
        if (Cache.TryGetValue(name, out Script script)) return script;
        string path = Path.Combine(Application.streamingAssetsPath, "Data", "Debug", name + ".lua");
        script = null;
        if (File.Exists(path))
        {
            try
            {
                script = new Script(CoreModules.Preset_SoftSandbox);
                script.DoString(File.ReadAllText(path), null, name);
            }
            catch (InterpreterException e)
            {
                Debug.LogError($"[DebugScriptLoader] {name}: {e.DecoratedMessage}");
                script = null;
            }
        }
        Cache[name] = script;
        return script;
    }

    /// <summary>Forgets every loaded script, so the next use reads the file again.</summary>
    public static void ClearCache() => Cache.Clear();
}
