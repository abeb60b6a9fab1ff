/*
 * Loads every .json file under a subclass-given folder, recursively, into the registry: each file
 * becomes one record whose id is its lowercased file name and whose scope is the subclass's Scope,
 * keyed by the record's scoped id.
 */
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public abstract class JsonAssetDatabase<TJson> : ScopedAssetRegistry<TJson> where TJson : BaseJson
{
    protected abstract string FolderPath { get; }
    protected abstract override string Scope { get; }

    public void Initialize()
    {
        string fullPath = Path.Combine(Application.dataPath, FolderPath);
        if (!Directory.Exists(fullPath))
        {
            Debug.LogWarning($"[JsonAssetDatabase<{typeof(TJson).Name}>] Folder not found: {fullPath}");
            return;
        }

        var files = Directory.GetFiles(fullPath, "*.json", SearchOption.AllDirectories);

        foreach (var file in files)
        {
            // Ids come from file names only, so same-named files in different subfolders collide;
            // whichever is read first is kept and the others are logged as duplicates.
            string id = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();

            if (id.Contains(":"))
            {
                Debug.LogError($"[JsonAssetDatabase<{typeof(TJson).Name}>] Invalid ID '{id}' (contains ':').");
                continue;
            }

            // A file that fails to parse, or parses to null so setting id throws, is logged and
            // skipped without stopping the rest.
            try
            {
                string json = File.ReadAllText(file);
                TJson data = JsonConvert.DeserializeObject<TJson>(json);
                data.id = id;
                data.scope = Scope;

                string scopedId = GetScopedId(data.id);
                if (registry.ContainsKey(scopedId))
                {
                    Debug.LogError($"[JsonAssetDatabase<{typeof(TJson).Name}>] Duplicate ID: {scopedId}");
                    continue;
                }

                registry[scopedId] = data;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[JsonAssetDatabase<{typeof(TJson).Name}>] Failed to load '{file}': {ex.Message}");
            }
        }
    }
}
