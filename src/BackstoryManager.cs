/*
 * Loads a list of backstory entries from one JSON file and hands out either the whole list or one
 * entry chosen through ExpeditionRNG; the most recent Initialize call becomes the shared Instance,
 * even when the file is missing and the list stays empty.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class BackstoryManager
{
    public static BackstoryManager Instance { get; private set; }
    private List<BackstoryEntry> _backstories = new();

    public void Initialize()
    {
        Instance = this;

        string backstoryPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/backstories.json");

        if (!File.Exists(backstoryPath))
        {
            Debug.LogError($"[BackstoryManager] Missing backstories.json at path: {backstoryPath}");
            return;
        }

        string json = File.ReadAllText(backstoryPath);
        // JsonUtility cannot read a top-level array, so the file must be an object whose
        // backstories field holds the list; a missing field leaves an empty list.
        var wrapper = JsonUtility.FromJson<BackstoryListWrapper>(json);
        _backstories = wrapper?.backstories ?? new();
    }

    public List<BackstoryEntry> GetAllBackstories() => _backstories;

    public BackstoryEntry GetRandomBackstory()
    {
        if (_backstories.Count == 0)
            return null;

        int index = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Backstory, 0, _backstories.Count);
        return _backstories[index];
    }

    // Entry type
    [System.Serializable]
    public class BackstoryEntry : BaseJson
    {
        public string title;
        public string text;
    }

    [System.Serializable]
    private class BackstoryListWrapper
    {
        public List<BackstoryEntry> backstories;
    }
}
