using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Which enemy formations a map fight can draw, from StreamingAssets/Data/formation_pools.json: a
/// list of pools, each for one act, one kind ("normal", "elite" or "boss") and a floor range, with
/// an optional battle backdrop. Draws come from the run's Formation stream, so a seed repeats them.
/// A run avoids repeating formations while unused ones remain, and the same elite or boss twice in
/// a row.
/// </summary>
public static class FormationPools
{
    public class PoolChoice
    {
        public string formationId;

        public PoolChoice(string formationId)
        {
            this.formationId = formationId;
        }
    }

    private class PoolJson
    {
        public int act = 1;
        public string kind = "normal";
        public int minFloor;
        public int maxFloor = int.MaxValue;
        public string background;
        public List<string> formations = new List<string>();
    }

    private const string NormalKind = "normal";
    private const string EliteKind = "elite";
    private const string BossKind = "boss";

    private static List<PoolJson> pools = new List<PoolJson>();
    private static readonly HashSet<string> usedFormations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static string LastEliteFormationId = string.Empty;
    public static string LastBossFormationId = string.Empty;

    /// <summary>The formations drawn this run, for the run save.</summary>
    public static List<string> UsedFormationIds => usedFormations.ToList();

    public static void Initialize()
    {
        string path = Path.Combine(Application.streamingAssetsPath, "Data/formation_pools.json");
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[FormationPools] Missing formation_pools.json at path: {path}");
            pools = new List<PoolJson>();
            return;
        }
        pools = JsonConvert.DeserializeObject<List<PoolJson>>(File.ReadAllText(path)) ?? new List<PoolJson>();
    }

    public static PoolChoice GetRandomSlayMapFormation(int floor) => Draw(NormalKind, floor, null);

    public static PoolChoice GetRandomEliteFormationForSlayMap(int floor)
    {
        PoolChoice choice = Draw(EliteKind, floor, LastEliteFormationId);
        LastEliteFormationId = choice.formationId;
        return choice;
    }

    public static PoolChoice GetRandomBossFormationForSlayMap(int floor)
    {
        PoolChoice choice = Draw(BossKind, floor, LastBossFormationId);
        LastBossFormationId = choice.formationId;
        return choice;
    }

    /// <summary>
    /// The named boss, when a boss pool of the current act holds it for this floor; otherwise a
    /// boss drawn for the floor.
    /// </summary>
    public static PoolChoice GetBossPoolChoiceForSlayMap(string bossFormationId, int floor)
    {
        if (!ActPools(BossKind, floor).Any(p => Contains(p, bossFormationId)))
            return GetRandomBossFormationForSlayMap(floor);
        LastBossFormationId = bossFormationId;
        return new PoolChoice(bossFormationId);
    }

    /// <summary>Every boss of the current act, whatever the floor.</summary>
    public static List<string> CurrentActBossRoster()
    {
        return pools.Where(p => p.act == CurrentAct && Is(p, BossKind))
            .SelectMany(p => p.formations).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static bool IsBossFormation(string formationId) => pools.Any(p => Is(p, BossKind) && Contains(p, formationId));

    public static bool IsEliteFormation(string formationId) => pools.Any(p => Is(p, EliteKind) && Contains(p, formationId));

    /// <summary>The backdrop of the first pool holding the formation that names one; null if none does.</summary>
    public static string GetBackgroundForFormation(string formationId)
    {
        return pools.FirstOrDefault(p => !string.IsNullOrEmpty(p.background) && Contains(p, formationId))?.background;
    }

    /// <summary>Forgets which formations this run has met, for a new run.</summary>
    public static void ResetUniqueAct1()
    {
        usedFormations.Clear();
    }

    /// <summary>Puts back the formations a saved run had already met.</summary>
    public static void RestoreUsedFormations(string[] formationIds)
    {
        usedFormations.Clear();
        if (formationIds == null) return;
        foreach (string id in formationIds)
            usedFormations.Add(id);
    }

    /// <summary>
    /// The formations a normal fight on this floor can be, without drawing; used to estimate what a
    /// floor is worth.
    /// </summary>
    internal static List<string> NormalFormationsForFloor(int floor)
    {
        return ActPools(NormalKind, floor).SelectMany(p => p.formations).ToList();
    }

    private static PoolChoice Draw(string kind, int floor, string avoid)
    {
        List<string> candidates = ActPools(kind, floor).SelectMany(p => p.formations)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        List<string> fresh = candidates.Where(id => !usedFormations.Contains(id)
                                                    && !string.Equals(id, avoid, StringComparison.OrdinalIgnoreCase)).ToList();
        // Once every formation has been met the pool is used again, still avoiding a repeat of the
        // last one when another exists.
        if (fresh.Count == 0)
            fresh = candidates.Where(id => !string.Equals(id, avoid, StringComparison.OrdinalIgnoreCase)).ToList();
        if (fresh.Count == 0)
            fresh = candidates;
        if (fresh.Count == 0)
            return new PoolChoice(null);

        string formationId = fresh[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Formation, 0, fresh.Count)];
        usedFormations.Add(formationId);
        return new PoolChoice(formationId);
    }

    private static IEnumerable<PoolJson> ActPools(string kind, int floor)
    {
        return pools.Where(p => p.act == CurrentAct && Is(p, kind) && floor >= p.minFloor && floor <= p.maxFloor);
    }

    private static int CurrentAct => ExpeditionState.Instance != null ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct) : 1;

    private static bool Is(PoolJson pool, string kind) => string.Equals(pool.kind, kind, StringComparison.OrdinalIgnoreCase);

    private static bool Contains(PoolJson pool, string formationId) =>
        !string.IsNullOrEmpty(formationId) && pool.formations.Contains(formationId, StringComparer.OrdinalIgnoreCase);
}
