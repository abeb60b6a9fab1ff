/*
 * Loads a list of personality ids from JSON and resolves them on each call against the passive
 * database, so personalities are passive headers and an id with no passive is dropped silently.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

public class PersonalityManager
{
    public static PersonalityManager Instance {get; private set;}
    private List<string> _personalityIds = new();

    public void Initialize()
    {
        Instance = this;

        // Load the trait list from JSON
        string path = Path.Combine(Application.dataPath, "StreamingAssets/Data/personalities.json");

        if (!File.Exists(path))
        {
            Debug.LogError($"[PersonalityManager] Missing personalities.json at path: {path}");
            return;
        }

        string json = File.ReadAllText(path);
        _personalityIds = JsonConvert.DeserializeObject<List<string>>(json);
    }

    /// <summary>
    /// Needs GameDatabase.Instance with PassiveDb loaded, and rebuilds the list on every call,
    /// including each GetRandomPersonality.
    /// </summary>
    public List<PassiveHeader> GetAllPersonalities()
    {
        return _personalityIds
            .Select(id => GameDatabase.Instance.PassiveDb.Get(id))
            .Where(p => p != null)
            .ToList();
    }

    public PassiveHeader GetRandomPersonality()
    {
        var all = GetAllPersonalities();
        return all.Count == 0 ? null : all[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Personality, 0, all.Count)];
    }

    /// <summary>
    /// Checks the raw ids from the file with exact, case-sensitive matching, whether or not a
    /// passive exists for them.
    /// </summary>
    public bool IsPersonality(string id) => _personalityIds.Contains(id);
}
