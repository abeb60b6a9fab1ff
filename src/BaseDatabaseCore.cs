/*
 * Loads every JSON file under RootPath, searched recursively below Application.dataPath, into a
 * registry keyed by lowercased file name. LoadAll filters paths through IsValidEntry, deserializes
 * each file with Newtonsoft, stamps the file-name id onto the object and stores it, then calls
 * OnEntryLoaded so subclasses can do more per entry. Get and Inject lowercase their keys the same
 * way, so loaded and injected entries share one key space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public abstract class BaseDatabaseCore<TJson> where TJson : BaseJson
{
    /// <summary>
    /// Keys are lowercased ids; storing the same id again replaces the earlier value.
    /// </summary>
    protected readonly Dictionary<string, TJson> _registry =
        new Dictionary<string, TJson>();

    /// <summary>
    /// Root folder (relative to Application.dataPath) that is scanned
    /// recursively for JSON files.
    /// Example: "StreamingAssets/Data/Actions"
    /// </summary>
    protected abstract string RootPath { get; }

    public IEnumerable<TJson> All => _registry.Values;

    /// <summary>
    /// Returns default (null for reference types) for an unknown id; a null id throws on
    /// ToLowerInvariant.
    /// </summary>
    public TJson Get(string id)
    {
        _registry.TryGetValue(id.ToLowerInvariant(), out TJson data);
        return data;
    }

    public void Inject(string id, TJson data)
    {
        // Overwrites any loaded or injected entry with the same lowercased id, and does not call
        // OnEntryLoaded.
        _registry[id.ToLowerInvariant()] = data;
    }

    protected virtual bool IsValidEntry(string path) => true;

    protected abstract void OnEntryLoaded(string path, string id, TJson json);

    public void LoadAll()
    {
        // This call sits outside the try, so a missing root folder throws out of LoadAll.
        string[] files = Directory.GetFiles(Path.Combine(Application.dataPath, RootPath), "*.json",
            SearchOption.AllDirectories);

        foreach (string path in files)
        {
            if (!IsValidEntry(path))
            {
                continue;
            }

            try
            {
                string jsonText = File.ReadAllText(path);
                TJson data = JsonConvert.DeserializeObject<TJson>(jsonText);

                // Example: ".../Fire Bolt.json" gets the id "fire bolt". Same-named files in
                // different subfolders share an id, and the one enumerated last wins.
                string id = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();

                data.id = id;
                // The entry is stored before OnEntryLoaded runs, so it stays registered even if
                // that hook throws.
                _registry[id] = data;

                OnEntryLoaded(path, id, data);
            }
            catch (Exception ex)
            {
                // A file that fails to read or parse, or whose JSON yields null (data.id then
                // throws), is logged and skipped while the loop continues.
                Debug.LogError($"[BaseDatabaseCore] Error loading {path}: {ex.Message}");
            }
        }
    }
}
