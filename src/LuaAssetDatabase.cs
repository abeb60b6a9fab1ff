/*
 * Pairs each .json file under RootPath with a .lua file of the same name, deserializes the JSON,
 * runs the Lua in its own freshly configured Script, and passes the JSON, the script and the
 * returned table to the subclass's CreateHeader; the header is registered under the scoped id. A
 * failure at any stage is logged and skips only that file.
 */
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using MoonSharp.Interpreter;

/// <summary>
/// Scans the root folder for JSON + (optional) Lua assets and builds runtime headers,
/// registered under their scoped ids.
/// </summary>
public abstract class LuaAssetDatabase<TJson, THeader> : ScopedAssetRegistry<THeader>
    where TJson : BaseJson
    where THeader : BaseHeader<TJson>
{
    /// <summary>Root folder this database pulls from (relative to Application.dataPath).</summary>
    public abstract string RootPath { get; }

    protected abstract THeader CreateHeader(TJson json, Script script, Table table);

    /// <summary>
    /// Subclasses that return false accept JSON without a matching Lua file; such assets get an
    /// empty table instead.
    /// </summary>
    protected virtual bool RequireLuaFile => true;

    public void Initialize()
    {
        // Reads LuaEnvironment.Instance before any script is created, so a missing environment
        // throws here at the start of the load.
        _ = LuaEnvironment.Instance.ToString();
        string fullPath = Path.Combine(Application.dataPath, RootPath);
        if (!Directory.Exists(fullPath))
        {
            Debug.LogWarning($"[LuaAssetDatabase<{typeof(TJson).Name}>] Root path not found: {fullPath}");
            return;
        }

        var jsonFiles = Directory.GetFiles(fullPath, "*.json", SearchOption.AllDirectories);

        foreach (var jsonPath in jsonFiles)
        {
            // The Lua path swaps only the extension, so 'a/Foo.json' pairs with 'a/Foo.lua' while
            // the id becomes 'foo'.
            string id = Path.GetFileNameWithoutExtension(jsonPath).ToLowerInvariant();
            string luaPath = Path.ChangeExtension(jsonPath, ".lua");
            bool hasLua = File.Exists(luaPath);

            if (!hasLua && RequireLuaFile)
            {
                Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Missing Lua file for ID '{id}' at '{luaPath}'");
                continue;
            }

            TJson json;
            Script script;
            DynValue returnValue;

            // --- Deserialize JSON ---
            try
            {
                json = JsonConvert.DeserializeObject<TJson>(File.ReadAllText(jsonPath));
                json.id = id;
                json.scope = Scope;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Failed to deserialize JSON for ID '{id}' at '{jsonPath}': {ex.Message}");
                continue;
            }

            // --- Evaluate Lua only if present ---
            script = LuaEnvironment.CreateConfiguredScript();
            if (hasLua)
            {
                try
                {
                    string luaCode = File.ReadAllText(luaPath);
                    // The id is passed as the chunk name, so Lua error messages name the asset;
                    // __name is set only after the chunk has run, so functions called later see it
                    // but the script's top-level code does not.
                    returnValue = script.DoString(luaCode, null, id);
                    script.Globals["__name"] = id;
                }
                catch (SyntaxErrorException ex)
                {
                    Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Lua syntax error in '{luaPath}' (ID: {id}): {ex.DecoratedMessage}");
                    continue;
                }
                catch (ScriptRuntimeException ex)
                {
                    Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Lua runtime error in '{luaPath}' (ID: {id}): {ex.DecoratedMessage}");
                    continue;
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Unknown error in '{luaPath}' (ID: {id}): {ex.Message}");
                    continue;
                }
            }
            else
            {
                returnValue = DynValue.NewTable(script);
            }

            // A Lua file must return a table, which becomes the header's table; JSON-only assets
            // skip this check because their table is already an empty one.
            if (hasLua && returnValue.Type != DataType.Table)
            {
                Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Lua file '{luaPath}' (ID: {id}) must return a table.");
                continue;
            }

            // --- Create runtime header ---
            try
            {
                var header = CreateHeader(json, script, returnValue.Table);
                // Unlike the JSON-only database, a later file with the same scoped id overwrites
                // the earlier header without a warning, and ids containing ':' are not rejected.
                registry[GetScopedId(id)] = header;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Failed to create header for ID '{id}': {ex.Message}");
            }
        }
    }
}
