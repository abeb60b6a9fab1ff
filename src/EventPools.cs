/*
 * Builds a map of named event pools and draws events from them. Initialize reads pool lists from
 * event_pools.json, then lets event_pools.lua, if present, replace whole pools. Pool ids are
 * lower-cased when loaded and when looked up. GetRandomEvent narrows a pool to events that have
 * not been used this expedition, that are known to GameDatabase and whose Lua condition passes,
 * then picks one with the Event RNG stream. Initialize must run before any lookup, and each run
 * replaces all pools.
 */
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class EventPools
{
    /// <summary>
    /// Pool ids are kept lower-case, for keys from the JSON file and for overrides alike.
    /// </summary>
    private static Dictionary<string, List<string>> Pools = new();

    public static void Initialize()
    {
        string jsonPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/event_pools.json");

        if (!File.Exists(jsonPath))
        {
            Debug.LogWarning($"[EventPools] Missing event_pools.json at path: {jsonPath}");
            // With no JSON file there are no pools at all, and the Lua overrides are not read
            // either.
            Pools = new Dictionary<string, List<string>>();
            return;
        }

        string json = File.ReadAllText(jsonPath);
        // A file holding only "null" deserializes to null, so the fallback keeps the loop below
        // safe.
        Dictionary<string, List<string>> loaded = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(json)
            ?? new Dictionary<string, List<string>>();
        // Rebuilt rather than cleared, so a second Initialize drops pools from the earlier load;
        // keys that differ only by case collapse, and the later one wins.
        Pools = new Dictionary<string, List<string>>();
        foreach (var pair in loaded)
            Pools[pair.Key.ToLowerInvariant()] = pair.Value;

        string luaPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/event_pools.lua");
        if (File.Exists(luaPath))
        {
            try
            {
                Script script = LuaEnvironment.CreateConfiguredScript();

                string code = File.ReadAllText(luaPath);
                string name = Path.GetFileName(luaPath);
                // The chunk must return a table that maps pool ids to lists of event id strings.
                DynValue result = script.DoString(code, null, name);

                script.Globals["__name"] = name;
                if (result.Type == DataType.Table)
                {
                    ApplyOverrides(result.Table);
                }
                else
                {
                    Debug.LogError("[EventPools] event_pools.lua must return a table");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[EventPools] Failed to load event_pools.lua: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Each table-valued entry replaces the whole pool for that id and is not merged into it;
    /// entries whose value is not a table, or whose key has no string value, are skipped.
    /// </summary>
    private static void ApplyOverrides(Table table)
    {
        foreach (var pair in table.Pairs)
        {
            if (pair.Value.Type != DataType.Table) continue;
            string poolId = pair.Key.String;
            if (string.IsNullOrEmpty(poolId)) continue;

            Pools[poolId.ToLowerInvariant()] = TableToList(pair.Value.Table);
        }
    }

    /// <summary>
    /// Only string entries are kept, so {"a", 5, "b"} yields ["a", "b"].
    /// </summary>
    private static List<string> TableToList(Table table)
    {
        List<string> result = new List<string>();
        foreach (var value in table.Values)
        {
            if (value.Type == DataType.String)
                result.Add(value.String);
        }
        return result;
    }

    public static List<string> GetPoolEvents(string poolId)
    {
        if (string.IsNullOrEmpty(poolId)) return new List<string>();
        poolId = poolId.ToLowerInvariant();
        // A copy is returned so callers cannot change the stored pool.
        return Pools.TryGetValue(poolId, out List<string> list) ? new List<string>(list) : new List<string>();
    }

    // picks a random, not-yet-used, condition-passing event from the pool
    public static string GetRandomEvent(string poolId)
    {
        if (string.IsNullOrEmpty(poolId)) return string.Empty;
        poolId = poolId.ToLowerInvariant();

        // An unknown pool and an empty pool both yield an empty string, the same as having no
        // eligible event.
        if (!Pools.TryGetValue(poolId, out List<string> poolEvents) || poolEvents.Count == 0)
            return string.Empty;

        // With no expedition, no event counts as used.
        HashSet<string> usedIds = ExpeditionState.Instance?.UsedEventIds;
        List<string> eligibleIds = new List<string>();

        foreach (string eventId in poolEvents)
        {
            if (usedIds != null && usedIds.Contains(eventId)) continue;

            EventHeader header = GameDatabase.Instance.GetEvent(eventId);
            if (header == null)
            {
                // This warning is logged on every draw from the pool, not only once.
                Debug.LogWarning($"[EventPools] Pool '{poolId}' references unknown event '{eventId}'.");
                continue;
            }

            if (PassesCondition(header))
                eligibleIds.Add(eventId);
        }

        if (eligibleIds.Count == 0) return string.Empty;

        // The result indexes eligibleIds directly, so it must fall in 0 to Count-1, e.g. 0 to 2
        // for three eligible events.
        int pickIndex = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Event, 0, eligibleIds.Count);
        return eligibleIds[pickIndex];
    }

    private static bool PassesCondition(EventHeader header)
    {
        // A missing table or a missing or non-function condition counts as passing.
        DynValue conditionFn = header.Table?.Get("condition") ?? DynValue.Nil;

        if (conditionFn.Type != DataType.Function)
            return true;

        try
        {
            EventLua eventLua = new EventLua(header);
            DynValue result = header.Script.Call(conditionFn, DynValue.FromObject(header.Script, eventLua));
            return result.CastToBool();
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[EventPools] condition() error for event '{header.Id}': {ex.DecoratedMessage}");
            // A condition that throws counts as passing, so the event stays drawable; the error is
            // logged on every draw.
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[EventPools] condition() error for event '{header.Id}': {ex.Message}");
            return true;
        }
    }
}
