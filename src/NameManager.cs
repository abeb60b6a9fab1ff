/*
 * Loads male and female name lists from one JSON file and picks names through ExpeditionRNG,
 * either freely or avoiding names already used by the current expedition's party, its members
 * pending return, and a caller-supplied list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public class NameManager
{
    public static NameManager Instance { get; private set; }

    private List<string> _maleNames = new();
    private List<string> _femaleNames = new();

    public void Initialize()
    {
        Instance = this;

        string namePath = Path.Combine(Application.dataPath, "StreamingAssets/Data/names.json");

        if (!File.Exists(namePath))
        {
            Debug.LogError($"[NameManager] Missing names.json at path: {namePath}");
            return;
        }

        var json = File.ReadAllText(namePath);
        var parsed = JsonConvert.DeserializeObject<NameJson>(json);

        // A list missing from the file becomes empty, so the matching getters return "???".
        _maleNames = parsed.male ?? new();
        _femaleNames = parsed.female ?? new();
    }

    public string GetRandomName(bool female)
    {
        var list = female ? _femaleNames : _maleNames;
        if (list.Count == 0)
            return "???";

        return list[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Name, 0, list.Count)];
    }

    /// <summary>
    /// Returns a name that is not already in use in the current expedition
    /// (the party roster or members pending return) and not in the given extra list.
    /// Falls back to a plain random pick if every name in the pool is taken.
    /// </summary>
    public string GetUniqueName(bool female, IEnumerable<string> alsoTaken = null)
    {
        var list = female ? _femaleNames : _maleNames;
        if (list.Count == 0)
            return "???";

        // Taken names compare case-insensitively, as IsNameInUse does, so 'Ana' blocks 'ana'.
        var taken = new HashSet<string>(alsoTaken ?? System.Linq.Enumerable.Empty<string>(),
            System.StringComparer.OrdinalIgnoreCase);

        var available = new List<string>();
        foreach (var name in list)
        {
            if (IsNameInUse(name) || taken.Contains(name))
                continue;
            available.Add(name);
        }

        // When every name is taken, falls back to GetRandomName, which may return a name already
        // in use. Example: pool A, B, C with A in the party and B in alsoTaken leaves only C; with
        // C also taken, any of the three may come back.
        if (available.Count == 0)
            return GetRandomName(female);

        return available[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Name, 0, available.Count)];
    }

    private static bool IsNameInUse(string name)
    {
        // With no expedition state no name counts as in use, so only alsoTaken filters.
        var state = ExpeditionState.Instance;
        if (state == null || string.IsNullOrEmpty(name))
            return false;

        // A null party, member list or member counts as no match rather than throwing.
        bool InParty() => state.party?.PartyMembers?.Any(m =>
            string.Equals(m?.Name, name, System.StringComparison.OrdinalIgnoreCase)) == true;

        bool InPending() => state.PendingReturningMembers?.Any(m =>
            string.Equals(m?.Name, name, System.StringComparison.OrdinalIgnoreCase)) == true;

        return InParty() || InPending();
    }

    // Internal JSON class
    private class NameJson
    {
        public List<string> male;
        public List<string> female;
    }
}
