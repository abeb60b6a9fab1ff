using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using MoonSharp.Interpreter;

/// <summary>
/// Ascension difficulty: a run-chosen stack of layers that make the climb meaner.
/// Layer definitions come from Settings/ascension.json and battle rules from Data/System/ascension.lua.
///
/// The level lives on the expedition (`ExpeditionState.AscensionLevel`). Level zero is normal play.
/// </summary>
public static class Ascension
{
    /// <summary>
    /// Clamp's upper bound. Layers in the JSON above this level can never be reached through Clamp.
    /// </summary>
    public const int MaxLevel = 10;

    // ---- Data-driven layer definitions (Settings/ascension.json) ----

    [Serializable]
    public class Layer
    {
        public int level;
        public string id;
        public string name;
        public string description;   // Player-facing text; battle mechanics are Lua-only.
    }

    // Elite Territory tuning values.
    [Serializable]
    public class EliteTerritorySettings
    {
        /// <summary>
        /// Defaults used when the JSON has no eliteTerritory block or omits a field.
        /// </summary>
        public float chanceMultiplier = 1.6f;
        public int minLayerShift = -3;
        public int minLayerFloor = 4;
        public int extraElitesPerMap = 3;
    }

    // Explicit level-0 values.
    [Serializable]
    public class ZeroSettings
    {
        /// <summary>
        /// Level-zero defaults: 1 keeps enemy stats unchanged and -1 keeps the caller's rest
        /// percent.
        /// </summary>
        public string description = "";
        public float enemyHpMultiplier = 1f;
        public float enemyDamageMultiplier = 1f;
        // < 0 keep the base percent, >= 0 use this percent instead.
        public float restPercent = -1f;
    }

    [Serializable] private class Config
    {
        /// <summary>
        /// Each field starts non-null so a JSON file missing a section still deserializes into a
        /// usable Config.
        /// </summary>
        public ZeroSettings ascensionZero = new ZeroSettings();
        public List<Layer> levels = new List<Layer>();
        public EliteTerritorySettings eliteTerritory = new EliteTerritorySettings();
    }

    private const string ConfigPath = "Settings/ascension.json";
    private const string RulesScriptPath = "Data/System/ascension.lua";
    private static Config config;

    // Lua rule table, loaded lazily on first use.
    private static Script rulesScript;
    private static Table rulesTable;
    private static bool rulesLoaded = false;

    private static Config Settings
    {
        // Loaded once on first access and cached. A failed load caches an empty Config, so the
        // file is not retried for the rest of the session.
        get { if (config == null) config = LoadConfig(); return config; }
    }

    private static Config LoadConfig()
    {
        try
        {
            string path = Path.Combine(Application.streamingAssetsPath, ConfigPath);
            if (File.Exists(path))
            {
                // A file holding only "null" deserializes to null and falls through to the error
                // log below.
                var loaded = JsonConvert.DeserializeObject<Config>(File.ReadAllText(path));
                if (loaded != null)
                {
                    // Drop empty entries and sort by level up front.
                    loaded.levels = (loaded.levels ?? new List<Layer>())
                        .Where(l => l != null && !string.IsNullOrWhiteSpace(l.id))
                        .OrderBy(l => l.level).ToList();
                    // An explicit "eliteTerritory": null in the JSON would otherwise leave null
                    // here and crash EliteTerritory readers.
                    loaded.eliteTerritory ??= new EliteTerritorySettings();
                    loaded.ascensionZero ??= new ZeroSettings();
                    return loaded;
                }
            }
            // Also reached when the file exists but deserializes to null.
            Debug.LogError("[Ascension] Settings/ascension.json missing or empty; every run plays as Ascension 0.");
        }
        catch (Exception e) { Debug.LogError($"[Ascension] Could not read Settings/ascension.json: {e.Message}"); }
        // An empty Config has no layers, so Has() is false for every id and only the level-zero
        // values apply.
        return new Config();
    }

    /// <summary>Named layers for UI and save labels. Ids remain stable gameplay keys.</summary>
    public static IReadOnlyList<Layer> AllLayers => Settings.levels;
    public static EliteTerritorySettings EliteTerritory => Settings.eliteTerritory;
    public static ZeroSettings AscensionZero => Settings.ascensionZero;

    /// <summary>
    /// The level-zero multipliers apply only at level zero. Every higher level returns 1 and leaves
    /// scaling to the Lua rules. Zero or negative values fall back to 1.
    /// </summary>
    public static float EnemyHpMultiplier => Level == 0 ? Positive(AscensionZero.enemyHpMultiplier) : 1f;
    public static float EnemyDamageMultiplier => Level == 0 ? Positive(AscensionZero.enemyDamageMultiplier) : 1f;

    /// <summary>
    /// A negative restPercent means no override. Example: restPercent -1 with base 30 gives 30, and
    /// restPercent 50 gives 50.
    /// </summary>
    public static float RestPercent(float basePercent) =>
        Level == 0 && AscensionZero.restPercent >= 0f ? AscensionZero.restPercent : basePercent;

    /// <summary>
    /// Guards against a zero or negative multiplier in the JSON, which would wipe out or invert
    /// enemy stats.
    /// </summary>
    private static float Positive(float value) => value > 0f ? value : 1f;

    // ---- Level access ----

    /// <summary>Active run's level; 0 outside a run or at default difficulty.</summary>
    public static int Level => ExpeditionState.Instance != null ? ExpeditionState.Instance.AscensionLevel : 0;

    /// <summary>Keeps a choice within configured difficulty levels.</summary>
    public static int Clamp(int level) => Mathf.Clamp(level, 0, MaxLevel);

    /// <summary>True if the active run's selected difficulty reaches the layer named <paramref name="layerId"/>.</summary>
    public static bool Has(string layerId) => Has(Level, layerId);

    /// <summary>Same as Has, but against an explicit level (preview / forward declarations).</summary>
    public static bool Has(int level, string layerId)
    {
        // Level zero never has layers, so the lookup is skipped.
        if (level <= 0 || string.IsNullOrEmpty(layerId)) return false;
        // The first match wins if two layers share an id. The match ignores case, so
        // "Lingering_Wounds" finds "lingering_wounds".
        var layer = Settings.levels.FirstOrDefault(l => string.Equals(l.id, layerId, StringComparison.OrdinalIgnoreCase));
        // Layers stack: a layer defined at level 3 is active at levels 3 through 10.
        return layer != null && layer.level <= level;   // layers stack
    }

    /// <summary>Layer data for hover/declaration text; gameplay is still Lua-only.</summary>
    public static IEnumerable<Layer> LayersUpTo(int level) => Settings.levels.Where(l => l.level <= level);

    /// <summary>Exact descriptor for a level. Values come from Settings/ascension.json.</summary>
    public static Layer LayerAt(int level) => Settings.levels.FirstOrDefault(l => l.level == level);

    /// <summary>Display label of a given ascension level: "Ascension 2", or "" at zero.</summary>
    public static string Label(int level) => level <= 0 ? string.Empty : $"Ascension {level}";

    /// <summary>Seeded N-way roll keyed to this run's seed; counts of 1 or less always give 0.</summary>
    public static int Roll(string key, int count)
    {
        // With zero or one option there is nothing to choose, so no RNG call is made.
        if (count <= 1) return 0;
        // With no expedition the empty seed is still used, so the roll stays deterministic for a
        // given key.
        return ExpeditionRNG.KeyedInt(ExpeditionState.Instance?.seed ?? string.Empty, "Ascension|" + key, 0, count);
    }

    // ---- Lua rule table ----

    /// <summary>Lazily loads Data/System/ascension.lua into a standalone Script.</summary>
    private static Table RulesTable
    {
        get
        {
            if (!rulesLoaded)
            {
                // Set before the load attempt, so a missing or broken script is not retried and
                // each lookup just returns null.
                rulesLoaded = true;
                try
                {
                    string path = Path.Combine(Application.streamingAssetsPath, RulesScriptPath);
                    if (!File.Exists(path)) { Debug.LogError("[Ascension] Data/System/ascension.lua not found; battle layers are off."); return null; }
                    rulesScript = LuaEnvironment.CreateConfiguredScript();
                    // Gives the chunk a readable name for Lua error messages.
                    rulesScript.Globals["__name"] = "ascension.lua";
                    var result = rulesScript.DoString(File.ReadAllText(path), null, "ascension.lua");
                    // The script must return a table. Any other return value leaves the rules off.
                    rulesTable = result.Type == DataType.Table ? result.Table : null;
                }
                catch (InterpreterException lex) { Debug.LogError($"[Ascension] ascension.lua failed to load: {lex.DecoratedMessage}"); rulesTable = null; }
            }
            return rulesTable;
        }
    }

    // ---- Battle-start hook ----

    /// <summary>
    /// Runs the rule table's `onBattleStart(f)` with a formation proxy when the run's level is above zero.
    /// </summary>
    public static IEnumerator RunBattleStart()
    {
        // Nothing runs at level zero or when no executor is available to run the coroutine.
        if (Level <= 0 || LuaExecutor.Instance == null) yield break;
        var onBattleStart = RulesTable?.Get("onBattleStart");
        if (onBattleStart == null || onBattleStart.Type != DataType.Function) yield break;
        // The proxy is bound to the rules Script so its values belong to the same interpreter as
        // the function.
        var formationProxy = new FormationLua { script = rulesScript };
        yield return LuaExecutor.Instance.RunLua(onBattleStart, rulesScript, null, null,
            new[] { DynValue.FromObject(rulesScript, formationProxy) });
    }

    // ---- Elite Territory targeting ----

    /// <summary>What the formation being encountered right now counts as: "normal", "elite" or "boss".</summary>
    public static string EncounterKind()
    {
        var formationId = ExpeditionState.Instance?.currentFormation;
        // No current formation counts as a normal fight.
        if (string.IsNullOrEmpty(formationId)) return "normal";
        // Boss is checked before elite, so a formation that counts as both is reported as "boss".
        if (FormationPools.IsBossFormation(formationId)) return "boss";
        if (FormationPools.IsEliteFormation(formationId)) return "elite";
        return "normal";
    }

    /// <summary>
    /// Second boss of an act finale. Picks one deterministically from the current act's boss
    /// roster with a roll keyed to `twin_finale|act{n}`. The first boss is passed in and excluded.
    /// </summary>
    public static string TwinFinaleBossId(string firstBossId)
    {
        var roster = FormationPools.CurrentActBossRoster()
            .Where(id => !string.IsNullOrEmpty(id) && !string.Equals(id, firstBossId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Null when the act has no other boss to pair with the first one.
        if (roster.Count == 0) return null;
        // Act defaults to 1 when no expedition exists, so the roll key stays well formed.
        int act = ExpeditionState.Instance != null ? ExpeditionState.Instance.CurrentAct : 1;
        // Keyed by act rather than by call, so repeated calls in the same act return the same
        // boss.
        return roster[Roll($"twin_finale|act{act}", roster.Count)];
    }

    /// <summary>Display name of the current twin-finale second boss, or null off the finale. Goes
    /// through the formation's JSON displayName so the UI and whatever script asks share one answer.</summary>
    public static string TwinFinaleBossName()
    {
        string id = TwinFinaleBossId(ExpeditionState.Instance?.currentSlayMap?.bossFormationId);
        // Null when the id has no formation or no displayName.
        return string.IsNullOrEmpty(id) ? null : GameDatabase.Instance?.GetFormation(id)?.Json?.displayName;
    }

    // ---- Lingering Wounds ----

    /// <summary>Passive id that marks a Lingering Wound.</summary>
    public const string WoundedPassiveId = "asc_wounded";

    /// <summary>True while the member carries an active Lingering Wound.</summary>
    public static bool IsWounded(BaseMember member)
    {
        // An inactive wound passive does not count as a wound.
        return member != null && member.AllKnownPassives.TryGetValue(WoundedPassiveId, out var p) && p.isActive;
    }

    /// <summary>
    /// Marks a member wounded; no-op unless the lingering_wounds layer is active or the member is
    /// already wounded. Clamps current HP to the resulting max HP.
    /// </summary>
    public static bool Wound(PartyMember member)
    {
        // Wounds do not stack: a member already wounded is left untouched and false is returned.
        if (member == null || IsWounded(member) || !Has("lingering_wounds")) return false;
        member.AllKnownPassives[WoundedPassiveId] =
            new PassiveInstance { passiveId = WoundedPassiveId, learned = false, isActive = true, Owner = member };
        // Read after the passive is added, so any max HP change from the wound is already
        // reflected.
        float cap = member.GetFinalStat("maxhp");
        if (member.CurrHP > cap) member.CurrHP = cap;
        return true;
    }

    /// <summary>Clears every Lingering Wound on the party; returns how many were cleared.</summary>
    public static int HealWounds()
    {
        var party = ExpeditionState.Instance?.party?.PartyMembers;
        if (party == null) return 0;
        int cleared = 0;
        foreach (var member in party)
        {
            // Remove returns true only when the key was present, so each count is one wound
            // actually removed.
            if (member != null && member.AllKnownPassives.Remove(WoundedPassiveId))
                cleared++;
        }
        return cleared;
    }
}
