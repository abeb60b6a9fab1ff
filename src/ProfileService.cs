using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// What the player keeps across runs: unlocked ascension levels, the deepest floor reached, runs
/// played and won, the collection (items and enemies discovered), the tutorial tips seen and the
/// settings. One JSON file, profile.json, in <see cref="Folder"/>; changes mark it dirty and are
/// written at the moments the game flushes (leaving config, map saves, the end of a run).
/// </summary>
public static class ProfileService
{
    const string FileName = "profile.json";

    /// <summary>The profile as written to disk.</summary>
    [Serializable]
    public class ProfileData
    {
        public int ascensionUnlocked;
        public int deepestFloorEver;
        public int runsPlayed;
        public int runsWon;
        public int actsCleared;
        public int battlesWon;
        public bool tutorialTipsEnabled = true;
        public float soundVolume = 0.8f;
        public float menuSoundVolume = 0.8f;
        public HashSet<string> seenTips = new HashSet<string>();
        public HashSet<string> discoveredItems = new HashSet<string>();
        public HashSet<string> discoveredEnemies = new HashSet<string>();
        public Dictionary<string, string> options = new Dictionary<string, string>();
    }

    static string folder;
    static ProfileData data;
    static bool dirty;

    /// <summary>Ids first seen since the current battle began; see <see cref="WasDiscoveredThisBattle"/>.</summary>
    static readonly HashSet<string> DiscoveredThisBattle = new HashSet<string>();

    /// <summary>
    /// Where the profile, the run save and the key bindings live: a Saves folder beside the game's
    /// data folder (next to its Logs). Setting it (tests point it at a temporary folder) drops the
    /// loaded profile so the next read comes from there.
    /// </summary>
    public static string Folder
    {
        get => folder ??= Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? Application.dataPath, "Saves");
        set
        {
            folder = value;
            data = null;
            dirty = false;
        }
    }

    static string FilePath => Path.Combine(Folder, FileName);

    /// <summary>The loaded profile; a missing or unreadable file gives a fresh one.</summary>
    public static ProfileData Data
    {
        get
        {
            if (data != null) return data;
            try
            {
                if (File.Exists(FilePath)) data = JsonConvert.DeserializeObject<ProfileData>(File.ReadAllText(FilePath));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ProfileService] Could not read {FilePath}: {e.Message}");
            }
            return data ??= new ProfileData();
        }
    }

    public static void MarkDirty() => dirty = true;

    /// <summary>Writes the profile if anything changed since the last write.</summary>
    public static void FlushIfDirty()
    {
        if (!dirty) return;
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(Data, Formatting.Indented));
        dirty = false;
    }

    // ---- progress ----------------------------------------------------------------------------

    /// <summary>The highest ascension level the player may start.</summary>
    public static int AscensionUnlocked => Data.ascensionUnlocked;

    public static int DeepestFloorEver => Data.deepestFloorEver;

    public static void NotifyRunStarted()
    {
        Data.runsPlayed++;
        MarkDirty();
        FlushIfDirty();
    }

    public static void NotifyBattleWon()
    {
        Data.battlesWon++;
        MarkDirty();
    }

    public static void NotifyActCleared()
    {
        Data.actsCleared++;
        MarkDirty();
    }

    public static void NotifyRunWon()
    {
        Data.runsWon++;
        MarkDirty();
    }

    /// <summary>
    /// A win at <paramref name="level"/> unlocks the next level when it is the highest unlocked
    /// one. True when that made a new level selectable.
    /// </summary>
    public static bool NotifyAscensionWon(int level)
    {
        int next = Ascension.Clamp(level + 1);
        if (level < Data.ascensionUnlocked || next <= Data.ascensionUnlocked) return false;
        Data.ascensionUnlocked = next;
        MarkDirty();
        return true;
    }

    /// <summary>Takes the live run's floor into the deepest floor ever reached.</summary>
    public static void SyncRunProgress()
    {
        var run = ExpeditionState.Instance;
        if (run == null || run.currentFloorNumber <= Data.deepestFloorEver) return;
        Data.deepestFloorEver = run.currentFloorNumber;
        MarkDirty();
    }

    /// <summary>The run is over, won or lost: its progress is taken and the profile written.</summary>
    public static void RecordRunEnd()
    {
        SyncRunProgress();
        MarkDirty();
        FlushIfDirty();
    }

    // ---- collection --------------------------------------------------------------------------

    /// <summary>Starts a new battle's window of first sightings.</summary>
    public static void BeginBattleDiscoveryWindow() => DiscoveredThisBattle.Clear();

    public static void NotifyEnemyEncountered(string enemyId) => Discover(Data.discoveredEnemies, enemyId);

    public static void NotifyItemAcquired(string itemId) => Discover(Data.discoveredItems, itemId);

    public static bool IsEnemyDiscovered(string scopedId) => Data.discoveredEnemies.Contains(Key(scopedId));

    public static bool IsItemDiscovered(string scopedId) => Data.discoveredItems.Contains(Key(scopedId));

    /// <summary>True when the id was seen for the first time ever during the current battle.</summary>
    public static bool WasDiscoveredThisBattle(string id) => DiscoveredThisBattle.Contains(Key(id));

    static void Discover(HashSet<string> set, string id)
    {
        if (string.IsNullOrWhiteSpace(id) || !set.Add(Key(id))) return;
        DiscoveredThisBattle.Add(Key(id));
        if (ExpeditionState.Instance != null) ExpeditionState.Instance.NewDiscoveriesThisRun++;
        MarkDirty();
    }

    /// <summary>Ids are kept bare and lower case, so "core:Potion" and "potion" are one entry.</summary>
    static string Key(string id) => id.Substring(id.LastIndexOf(':') + 1).Trim().ToLowerInvariant();

    // ---- tutorial tips -----------------------------------------------------------------------

    public static bool TutorialTipsEnabled => Data.tutorialTipsEnabled;

    public static void SetTutorialTipsEnabled(bool enabled)
    {
        Data.tutorialTipsEnabled = enabled;
        MarkDirty();
    }

    public static bool HasSeenTutorialTip(string id) => Data.seenTips.Contains(id);

    public static void MarkTutorialTipSeen(string id)
    {
        if (Data.seenTips.Add(id)) MarkDirty();
    }

    public static void ResetTutorialTips()
    {
        Data.seenTips.Clear();
        MarkDirty();
    }
}
