using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Snapshot of collection progress, built from the JSON databases.
/// Keys are lowercase scoped ids. Excluded entries come from collection_settings.json.
/// </summary>
public class CollectionCensus
{
    public int itemsDiscovered;
    public int itemsTotal;
    public int enemiesDiscovered;
    public int enemiesTotal;

    /// <summary>Canonical display order: items, then enemies.</summary>
    public List<Category> categories = new List<Category>();

    [Serializable]
    private class ExclusionData
    {
        public List<string> excludedItemIds = new List<string>();
        public List<string> excludedEnemyIds = new List<string>();
    }

    public class Category
    {
        public string title;          // e.g. "WEAPONS"
        public int discoveredCount;   // owned / exposed
        public int totalCount;        // eligible entries, excluded ones left out
        public List<Entry> entries = new List<Entry>(); // sorted by scoped-id ordinal
    }

    /// <summary>
    /// One encyclopedia cell. The overlay gets a pre-masked projection: while
    /// <see cref="discovered"/> is false the name reads "???", description is
    /// null and there is no icon — the census removes the data, UI can't lie.
    /// </summary>
    public class Entry
    {
        public string scopedId;       // lowercase, e.g. "accessories:coffee"
        public string bareId;         // original case
        public string displayName;
        public string description;    // null while hidden
        public string iconId;         // null while hidden or not applicable
        public bool discovered;
        public bool isEnemy;
    }

    /// <summary>
    /// Builds categories in a fixed order, items first and enemies last. Categories that end up
    /// with no entries are left out and add nothing to the totals.
    /// </summary>
    public static CollectionCensus Build()
    {
        var census = new CollectionCensus();
        var db = GameDatabase.Instance;
        var excluded = LoadExclusions();

        census.AddItemCategory("WEAPONS", db.WeaponDb.All, excluded);
        census.AddItemCategory("OFFHANDS", db.OffhandDb.All, excluded);
        census.AddItemCategory("CHEST PIECES", db.ChestDb.All, excluded);
        census.AddItemCategory("RELICS", db.RelicDb.All, excluded);
        census.AddItemCategory("CONSUMABLES", ConsumableJsons(db), excluded);
        census.AddItemCategory("KEY ITEMS", db.KeyItemDb.All, excluded);

        census.AddEnemyCategory(db, excluded);

        return census;
    }

    /// <summary>
    /// Consumables keep their card nested in <see cref="ConsumableHeader.Json"/>.
    /// Yield the inner card so GetScopedId() and exclusions stay uniform
    /// with the other item tabs.
    /// </summary>
    private static IEnumerable<ItemJson> ConsumableJsons(GameDatabase db)
    {
        foreach (var header in db.ConsumableDb.All)
        {
            if (header != null)
                yield return header.Json;
        }
    }

    /// <summary>
    /// Scoped ids to suppress entirely (neither discovered nor totaled).
    /// Optional config; missing file is fine, malformed is logged and ignored.
    /// </summary>
    private static HashSet<string> LoadExclusions()
    {
        // Entries are lowercased and trimmed on load and compared ordinally, matching the
        // lowercase scoped ids the categories look up.
        var excluded = new HashSet<string>(StringComparer.Ordinal);
        string path = Path.Combine(Application.streamingAssetsPath,
                                   "Settings",
                                   "collection_settings.json");
        try
        {
            if (File.Exists(path))
            {
                var data = JsonConvert.DeserializeObject<ExclusionData>(
                    File.ReadAllText(path));
                // A file that deserializes to null or lacks a list contributes nothing; blank ids
                // are skipped.
                foreach (string id in data?.excludedItemIds ?? new List<string>())
                    if (id != null && id.Trim().Length > 0)
                        excluded.Add(id.Trim().ToLowerInvariant());
                foreach (string id in data?.excludedEnemyIds ?? new List<string>())
                    if (id != null && id.Trim().Length > 0)
                        excluded.Add(id.Trim().ToLowerInvariant());
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[CollectionCensus] Failed to load collection_settings.json: {ex.Message}");
            // A failure partway through discards the ids read so far, so a malformed file means no
            // exclusions at all rather than only some of them.
            excluded.Clear();
        }
        return excluded;
    }

    private void AddItemCategory(string title,
                                 IEnumerable<ItemJson> jsons,
                                 HashSet<string> excluded)
    {
        var category = new Category { title = title };

        foreach (ItemJson json in jsons)
        {
            if (json == null) continue;

            // Always the lowercase scoped id — this is what exclusions and discovery key on.
            string scopedId = (json.GetScopedId() ?? "").ToLowerInvariant();
            // Entries with no scoped id are skipped, so they are neither shown nor counted.
            if (scopedId.Length == 0 || excluded.Contains(scopedId)) continue;

            bool discovered = ProfileService.IsItemDiscovered(scopedId);

            category.entries.Add(new Entry
            {
                scopedId = scopedId,
                bareId = json.id,
                displayName = discovered ? json.displayName : "???",
                description = discovered ? json.description : null,
                iconId = discovered ? json.iconId : null,
                discovered = discovered,
                isEnemy = false
            });
        }

        FinishCategory(category, isEnemy: false);
    }

    private void AddEnemyCategory(GameDatabase db, HashSet<string> excluded)
    {
        var category = new Category { title = "ENEMIES" };

        foreach (EnemyHeader header in db.EnemyDb.All)
        {
            var json = header?.Json;
            if (json == null) continue;

            string scopedId = (json.GetScopedId() ?? "").ToLowerInvariant();
            if (scopedId.Length == 0 || excluded.Contains(scopedId)) continue;

            bool discovered = ProfileService.IsEnemyDiscovered(scopedId);

            category.entries.Add(new Entry
            {
                scopedId = scopedId,
                bareId = header.Id,
                displayName = discovered ? json.displayName : "???",
                description = discovered ? json.description : null,
                iconId = null,
                discovered = discovered,
                isEnemy = true
            });
        }

        FinishCategory(category, isEnemy: true);
    }

    private void FinishCategory(Category category, bool isEnemy)
    {
        if (category.entries.Count == 0) return;

        // Sorted by ordinal scoped id so the order is stable and independent of culture.
        category.entries.Sort((a, b) => string.CompareOrdinal(a.scopedId, b.scopedId));
        // Totals are counted after exclusions, so excluded ids never count toward completion.
        category.totalCount = category.entries.Count;
        foreach (var entry in category.entries)
        {
            if (entry.discovered) category.discoveredCount++;
        }

        categories.Add(category);

        if (isEnemy)
        {
            enemiesTotal += category.totalCount;
            enemiesDiscovered += category.discoveredCount;
        }
        else
        {
            itemsTotal += category.totalCount;
            itemsDiscovered += category.discoveredCount;
        }
    }
}
