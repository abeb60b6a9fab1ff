/*
 * Builds every content database when the scene object wakes, copies each loaded JSON record into
 * one flat dictionary keyed by lowercased scoped id, and serves lookups through that dictionary or
 * through typed getters that go to the individual databases. Loading runs in a fixed order: plain
 * JSON databases, then Lua-backed ones, then the personality, backstory and name generators, then
 * the pool and rule initializers. ReloadLuaContent empties the shared dictionaries and repeats the
 * whole load, replacing every database instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GameDatabase : MonoBehaviour
{
    /// <summary>
    /// When set before Awake, InitializeAll measures and logs the total load time; when false no
    /// stopwatch is created.
    /// </summary>
    public static bool LogLoadTiming;
    public static GameDatabase Instance { get; private set; }

    // Component Databases
    public WeaponDatabase WeaponDb { get; private set; }
    public OffhandDatabase OffhandDb { get; private set; }
    public ChestPieceDatabase ChestDb { get; private set; }
    public RelicDatabase RelicDb { get; private set; }
    public ConsumableDatabase ConsumableDb { get; private set; }
    public KeyItemDatabase KeyItemDb { get; private set; }
    public JobDatabase JobDb { get; private set; }
    public CoreStatDatabase CoreStatDb { get; private set; }
    public DerivedStatDatabase DerivedStatDb { get; private set; }

    // Content Databases
    public RoomDatabase RoomDb { get; private set; }
    public FormationDatabase FormationDb { get; private set; }
    public FieldObjectDatabase FieldObjectDb { get; private set; }
    public MovementDatabase MovementDb { get; private set; }
    public EventDatabase EventDb { get; private set; }

    // Scripted Databases
    public ActionDatabase ActionDb { get; private set; }
    public PassiveDatabase PassiveDb { get; private set; }
    public EnemyDatabase EnemyDb { get; private set; }
    public StatusDatabase StatusDb { get; private set; }

    // Generators
    public PersonalityManager PersonalityDb { get; private set; }
    public BackstoryManager BackstoryDb { get; private set; }
    public NameManager NameDb { get; private set; }

    /// <summary>
    /// Keeps one surviving instance: a second copy, such as one in a scene loaded later, destroys
    /// its own GameObject before loading anything, so the first instance and its databases stay in
    /// place.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        InitializeAll();
    }

    void InitializeAll()
    {
        var initStopwatch = LogLoadTiming ? System.Diagnostics.Stopwatch.StartNew() : null;

        // Component databases
        WeaponDb = new WeaponDatabase();
        RegisterScoped(WeaponDb);
        OffhandDb = new OffhandDatabase();
        RegisterScoped(OffhandDb);
        ChestDb = new ChestPieceDatabase();
        RegisterScoped(ChestDb);
        RelicDb = new RelicDatabase();
        RegisterScoped(RelicDb);
        KeyItemDb = new KeyItemDatabase();
        RegisterScoped(KeyItemDb);
        JobDb = new JobDatabase();
        RegisterScoped(JobDb);
        CoreStatDb = new CoreStatDatabase();
        RegisterScoped(CoreStatDb);
        DerivedStatDb = new DerivedStatDatabase();
        RegisterScoped(DerivedStatDb);

        // Scripted databases
        ActionDb = new ActionDatabase();
        RegisterScripted(ActionDb);
        PassiveDb = new PassiveDatabase();
        RegisterScripted(PassiveDb);
        EnemyDb = new EnemyDatabase();
        RegisterScripted(EnemyDb);
        ConsumableDb = new ConsumableDatabase();
        RegisterScripted(ConsumableDb);
        StatusDb = new StatusDatabase();
        RegisterScripted(StatusDb);
        RoomDb = new RoomDatabase();
        RegisterScripted(RoomDb);
        MovementDb = new MovementDatabase();
        RegisterScripted(MovementDb);
        EventDb = new EventDatabase();
        RegisterScripted(EventDb);
        FormationDb = new FormationDatabase();
        RegisterScripted(FormationDb);
        FieldObjectDb = new FieldObjectDatabase();
        RegisterScripted(FieldObjectDb);

        // Generators
        PersonalityDb = new PersonalityManager();
        PersonalityDb.Initialize();
        BackstoryDb = new BackstoryManager();
        BackstoryDb.Initialize();
        NameDb = new NameManager();
        NameDb.Initialize();

        // Specialized pool/rule databases (depend on the core databases above)
        FormationPools.Initialize();
        ItemPools.Initialize();
        ShopPools.Initialize();
        RoomPools.Initialize();
        EventPools.Initialize();
        FloorRules.Initialize();

        if (initStopwatch != null)
            Debug.Log($"[GameDatabase] Content load took {initStopwatch.ElapsedMilliseconds} ms.");
    }

    /// <summary>
    /// Resets DebugScriptLoader and the core Lua script before the rebuild, and empties the flat
    /// lookup, its source table and the single-enemy formation cache, because TryAdd only
    /// overwrites keys, so ids from deleted files would otherwise survive the reload.
    /// </summary>
    public void ReloadLuaContent()
    {
        DebugScriptLoader.ClearCache();
        LuaEnvironment.Instance.ReloadCoreScript();

        _lookup.Clear();
        _idSources.Clear();
        _singleEnemyCache.Clear();

        InitializeAll();
    }

    /// <summary>
    /// Loads a plain JSON database and copies each record into the flat lookup under the database's
    /// scoped id for that record.
    /// </summary>
    private void RegisterScoped<T>(JsonAssetDatabase<T> db) where T : BaseJson
    {
        db.Initialize();
        foreach (var item in db.All)
        {
            string scopedId = db.GetScopedId(item.id);
            TryAdd(scopedId, item, "UnknownDatabase");
        }
    }

    /// <summary>
    /// Like RegisterScoped but for Lua-backed databases; only each header's JSON part enters the
    /// flat lookup, while the header with its script stays reachable only through the owning
    /// database.
    /// </summary>
    private void RegisterScripted<TJson, THeader>(LuaAssetDatabase<TJson, THeader> db) where TJson : BaseJson where THeader : BaseHeader<TJson>
    {
        db.Initialize();
        foreach (var item in db.All)
        {
            string scopedId = db.GetScopedId(item.Json.id);
            TryAdd(scopedId, item.Json, "UnknownDatabase");
        }
    }

    /// <summary>
    /// Index shared by Get, GetAll, GetAllMatches and Contains; keys are lowercased on insert and
    /// queries are lowercased too, so lookups ignore case.
    /// </summary>
    private Dictionary<string, BaseJson> _lookup = new();
    /// <summary>
    /// Formation headers built from a single enemy by GetFormation, keyed by scoped formation id.
    /// </summary>
    private Dictionary<string, FormationHeader> _singleEnemyCache = new();
    private Dictionary<string, string> _idSources = new();

    /// <summary>
    /// Lowercases the id, rejects an empty one with an error, and on a duplicate logs a warning and
    /// then overwrites, so the record registered last wins.
    /// </summary>
    private void TryAdd(string id, BaseJson data, string source = "UnknownDatabase")
    {
        id = id.ToLowerInvariant();

        if (string.IsNullOrEmpty(id))
        {
            Debug.LogError($"[GameDatabase] Encountered null or empty ID from {source}.");
            return;
        }

        if (_lookup.ContainsKey(id))
        {
            string firstSource = _idSources.TryGetValue(id, out var src) ? src : "Unknown";
            Debug.LogWarning($"[GameDatabase] Duplicate scoped ID: '{id}' — adding to {source}, but already exists in {firstSource}.");
        }

        _lookup[id] = data;
        _idSources[id] = source;
    }

    /// <summary>
    /// Tries an exact key holding a T, then, only for ids without ':', scans for keys ending in ':'
    /// plus the id whose value is a T. Example: Get&lt;JobJson&gt;("knight") with keys 'a:knight'
    /// (a JobJson) and 'b:knight' (another record type) returns the first; two JobJson matches log
    /// each id and return null.
    /// </summary>
    public T Get<T>(string scopedId) where T : BaseJson
    {
        scopedId = scopedId.ToLowerInvariant();

        if (string.IsNullOrEmpty(scopedId))
            return null;

        // Exact match first
        if (_lookup.TryGetValue(scopedId, out var typedValue) && typedValue is T t)
            return t;

        // Fallback: if unscoped, search for scope:id
        if (!scopedId.Contains(":"))
        {
            var matches = new List<T>();

            foreach (var kvp in _lookup)
            {
                if (kvp.Key.EndsWith(":" + scopedId) && kvp.Value is T valT)
                    matches.Add(valT);
            }

            if (matches.Count == 1)
            {
                return matches[0];
            }
            else if (matches.Count > 1)
            {
                foreach (var m in matches)        
                    Debug.LogError($"  - {m.id}");
            }
            else
            {
                Debug.LogWarning($"[GameDatabase] No match found for ID '{scopedId}'");
            }
        }

        return null;
    }

    /// <summary>
    /// Picks the Lua database whose header type is THeader; if THeader is unlisted, or TJson
    /// differs from that database's JSON type so the 'as' cast yields null, it logs an error and
    /// returns default. The lookup goes through that database's own Get, not the flat dictionary.
    /// </summary>
    public THeader GetHeader<TJson, THeader>(string scopedId) where TJson : BaseJson where THeader : BaseHeader<TJson>
    {
        scopedId = scopedId.ToLowerInvariant();
        LuaAssetDatabase<TJson, THeader> DB = typeof(THeader) switch
        {
            Type t when t == typeof(ConsumableHeader) => ConsumableDb as LuaAssetDatabase<TJson, THeader>,
            Type t when t == typeof(ActionHeader) => ActionDb as LuaAssetDatabase<TJson, THeader>,
            Type t when t == typeof(PassiveHeader) => PassiveDb as LuaAssetDatabase<TJson, THeader>,
            Type t when t == typeof(EnemyHeader) => EnemyDb as LuaAssetDatabase<TJson, THeader>,
            Type t when t == typeof(StatusHeader) => StatusDb as LuaAssetDatabase<TJson, THeader>,
            Type t when t == typeof(RoomHeader) => RoomDb as LuaAssetDatabase<TJson, THeader>,
            Type t when t == typeof(FormationHeader) => FormationDb as LuaAssetDatabase<TJson, THeader>,
            Type t when t == typeof(FieldObjectHeader) => FieldObjectDb as LuaAssetDatabase<TJson, THeader>,
            Type t when t == typeof(MovementHeader) => MovementDb as LuaAssetDatabase<TJson, THeader>,
            Type t when t == typeof(EventHeader) => EventDb as LuaAssetDatabase<TJson, THeader>,
            _ => null
        };

        if (DB is null)
        {
            Debug.LogError($"[GameDatabase] No matching header database found for {typeof(THeader).Name}");
            return default;
        }

        return DB.Get(scopedId);
    }

    /// <summary>
    /// Returns every T whose key equals the lowercased id or ends in ':' plus it; unlike Get,
    /// several matches are all returned and nothing is logged. Example: 'knight' matches both
    /// 'knight' and 'a:knight'.
    /// </summary>
    public List<T> GetAllMatches<T>(string id) where T : BaseJson
    {
        List<T> result = new();

        // Matches the exact id or any scoped id ending in ":" + id.
        string endswith = id.ToLowerInvariant() ?? "";
        foreach (var kvp in _lookup)
        {
            if ((kvp.Key == endswith || kvp.Key.EndsWith(":" + endswith)) && kvp.Value is T val)
                result.Add(val);
        }

        return result;
    }

    /// <summary>
    /// Filters lazily over the live dictionary, so a reload while a caller is still iterating makes
    /// the enumerator throw.
    /// </summary>
    public IEnumerable<T> GetAll<T>() where T : BaseJson
    {
        foreach (var val in _lookup.Values)
        {
            if (val is T t)
                yield return t;
        }
    }

    /// <summary>
    /// Exact key only, with no suffix fallback and no type filter.
    /// </summary>
    public BaseJson Get(string scopedId)
    {
        return _lookup.TryGetValue(scopedId.ToLowerInvariant(), out var val) ? val : null;
    }

    public bool Contains(string scopedId)
    {
        return _lookup.ContainsKey(scopedId.ToLowerInvariant());
    }

    #region Component getters
    /// <summary>
    /// These go to each database's own Get rather than the flat lookup, so they return each
    /// database's own record type.
    /// </summary>
    public WeaponJson GetWeapon(string id)          => WeaponDb.Get(id);
    public EquipmentJson GetOffhand (string id)     => OffhandDb.Get(id);
    public EquipmentJson GetChest (string id)       => ChestDb.Get(id);
    public EquipmentJson GetRelic(string id)        => RelicDb.Get(id);
    public KeyItemJson GetKeyItem(string id)        => KeyItemDb.Get(id);
    public JobJson GetJob(string id)                => JobDb.Get(id);
    public CoreStatJson GetCoreStat(string id)      => CoreStatDb.Get(id);
    public DerivedStatJson GetDerivedStat(string id) => DerivedStatDb.Get(id);
    #endregion

    #region Scripted asset getters
    public ActionHeader  GetAction  (string id) => ActionDb.Get(id);
    public EnemyHeader   GetEnemy   (string id) => EnemyDb.Get(id);
    public PassiveHeader GetPassive (string id) => PassiveDb.Get(id);
    public ConsumableHeader GetConsumable(string id) => ConsumableDb.Get(id);
    public RoomHeader        GetRoom        (string id) => RoomDb.Get(id);
    public MovementHeader    GetMovement    (string id) => MovementDb.Get(id);
    /// <summary>
    /// When no formation has this id, an enemy id yields a one-slot formation built in code, cached
    /// so repeated calls return the same header.
    /// </summary>
    public FormationHeader   GetFormation   (string id) {
        FormationHeader header = FormationDb.Get(id);
        if (header != null) return header;

        // An id containing ':' is used lowercased as the cache key; any other id is scoped by
        // FormationDb first.
        string scopedId = id.Contains(":") ? id.ToLowerInvariant() : FormationDb.GetScopedId(id);
        if (_singleEnemyCache.TryGetValue(scopedId, out var singleEnemyFormation))
            return singleEnemyFormation;

        // Only ids that resolve to an enemy get a synthesized formation; anything else returns
        // null and is not cached.
        EnemyHeader enemy = EnemyDb.Get(id);
        if (enemy == null) return null;

        FormationJson singleEnemyFormationJson = new FormationJson
        {
            id = id.ToLowerInvariant(),
            scope = "formation",
            displayName = enemy.Json.displayName,
            description = $"Single enemy: {enemy.Json.displayName}",
            fieldSprite = "blue_hooded",
            fieldMovement = "chaser",
            enemySlots = new List<EnemySlotJson>
            {
                new EnemySlotJson {
                    column = 0,
                    row = 0,
                    enemyId = enemy.Id
                }
            }
        };

        // No Lua file backs this formation, so it gets a fresh configured script and an empty
        // table in place of a script's returned table.
        var script = LuaEnvironment.CreateConfiguredScript();
        var metatable = new MoonSharp.Interpreter.Table(script);
        FormationHeader result = new(singleEnemyFormationJson, script, metatable);
        // The synthesized header lives only in this cache, not in FormationDb or the flat lookup,
        // so GetAll and Get<T> never see it.
        _singleEnemyCache[scopedId] = result;
        return result;
    }
    public StatusHeader      GetStatus      (string id) => StatusDb.Get(id);
    public FieldObjectHeader GetFieldObject (string id) => FieldObjectDb.Get(id);
    public EventHeader       GetEvent       (string id) => EventDb.Get(id);
    #endregion
}
