/*
 * Save and Load form a disk round trip: Save writes the text from Snapshot, and Load reads the
 * file back through FromSnapshot. Snapshot builds its text with Capture, which copies the run's
 * fields, the random streams' call counts, the formation pools' state, the map through CaptureMap
 * and each member through CaptureMember. ApplyToExpeditionState reverses this with RestoreMap and
 * RestoreMember. Any text that Snapshot produces passes FromSnapshot's checks, because Snapshot
 * refuses a run with no map or an empty party.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The run save: the live run written as a <see cref="RunSaveData"/> (GameSave.cs) to run.json in
/// the profile folder, so Continue can pick it up, and the same record kept as a string in memory
/// for a battle retry. A missing, empty or unreadable file counts as no save.
/// </summary>
public static class RunSaveService
{
    const string FileName = "run.json";

    /// <summary>
    /// The path follows ProfileService.Folder, so pointing that folder somewhere else moves the run
    /// save along with the profile.
    /// </summary>
    public static string SavePath => Path.Combine(ProfileService.Folder, FileName);

    /// <summary>True when there is a save that Continue can load.</summary>
    public static bool HasSave() => Load() != null;

    /// <summary>Writes the live run to disk; without a run on a map nothing is written.</summary>
    public static void Save()
    {
        // With no run on a map, Snapshot gives null; the method returns and leaves any run.json
        // already on disk as it was.
        string json = Snapshot();
        if (json == null) return;
        // Creates the Saves folder on the first write, so WriteAllText has a folder to write into.
        Directory.CreateDirectory(ProfileService.Folder);
        File.WriteAllText(SavePath, json);
    }

    /// <summary>The saved run, or null when there is none or it can't be read.</summary>
    public static RunSaveData Load()
    {
        // A missing file returns null without logging, which is how HasSave reports that there is
        // no save.
        if (!File.Exists(SavePath)) return null;
        // This catch only covers IOException from reading the file; damaged JSON is caught inside
        // FromSnapshot.
        try
        {
            return FromSnapshot(File.ReadAllText(SavePath));
        }
        catch (IOException e)
        {
            Debug.LogWarning($"[RunSaveService] Could not read {SavePath}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Does nothing when there is no file.
    /// </summary>
    public static void DeleteSave()
    {
        if (File.Exists(SavePath)) File.Delete(SavePath);
    }

    /// <summary>The live run as save text, or null when no run stands on a map.</summary>
    public static string Snapshot()
    {
        // Returns null when there is no run, no map, a null party or member list, or a party with
        // no members.
        var run = ExpeditionState.Instance;
        if (run == null || run.currentSlayMap == null || run.party?.PartyMembers == null || run.party.PartyMembers.Count == 0)
            return null;
        return JsonConvert.SerializeObject(Capture(run), Formatting.Indented);
    }

    /// <summary>Reads save text back; null for text that is not a whole save (no party or no map).</summary>
    public static RunSaveData FromSnapshot(string json)
    {
        // Null or blank text, such as an empty run.json, counts as no save.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var data = JsonConvert.DeserializeObject<RunSaveData>(json);
            // A record with a null Map, a null party list or an empty party list gives null.
            // Callers past this point may rely on a map and at least one member.
            return data?.Map != null && data.PartyMembers != null && data.PartyMembers.Count > 0 ? data : null;
        }
        catch (JsonException e)
        {
            // Newtonsoft's reader and serialization errors both derive from JsonException, so
            // malformed text is logged here and treated as no save.
            Debug.LogWarning($"[RunSaveService] Save is damaged: {e.Message}");
            return null;
        }
    }

    // ---- live run -> save --------------------------------------------------------------------

    static RunSaveData Capture(ExpeditionState run)
    {
        // The run's lists, sets and dictionaries are copied into new collections, and for the shop
        // dictionaries each inner list is copied too. Later changes to the live run therefore
        // leave this record unchanged.
        var data = new RunSaveData
        {
            Gold = run.Gold,
            TotalExpAwarded = run.TotalExpAwarded,
            TotalJpAwarded = run.TotalJpAwarded,
            BestFloorAtRunStart = run.BestFloorAtRunStart,
            BattlesCompleted = run.BattlesCompleted,
            RunTimeSeconds = run.RunTimeSeconds,
            RareDroughtCounter = run.RareDroughtCounter,
            rngCallIndices = ExpeditionRNG.GetCallIndices(),
            Map = CaptureMap(run.currentSlayMap),
            CurrentAct = run.CurrentAct,
            currentRoomPool = run.currentRoomPool,
            currentFloorNumber = run.currentFloorNumber,
            Act1BossDefeated = run.Act1BossDefeated,
            PendingActClear = run.PendingActClear,
            lastEliteFormationId = FormationPools.LastEliteFormationId,
            lastBossFormationId = FormationPools.LastBossFormationId,
            NewDiscoveriesThisRun = run.NewDiscoveriesThisRun,
            UsedEventIds = run.UsedEventIds.ToList(),
            PendingBossRewardIds = new List<string>(run.PendingBossRewardIds),
            seed = run.seed,
            AscensionLevel = run.AscensionLevel,
            TwinFinaleStage = run.TwinFinaleStage,
            usedFormationIds = FormationPools.UsedFormationIds,
            GloballyUnlockedJobs = new List<string>(run.GloballyUnlockedJobs),
            Inventory = run.Inventory.GetAll().Select(s => new InventorySlotSaveData { itemId = s.itemId, count = s.count }).ToList(),
            floorShopItems = run.floorShopItems.ToDictionary(p => p.Key, p => new List<string>(p.Value)),
            floorShopItemPrices = run.floorShopItemPrices.ToDictionary(p => p.Key, p => new List<int>(p.Value)),
            floorRobberyFreePurchasesUsed = new Dictionary<int, int>(run.floorRobberyFreePurchasesUsed),
            PartyMembers = run.party.PartyMembers.Select(CaptureMember).ToList(),
            PendingReturningMembers = run.PendingReturningMembers.Select(CaptureMember).ToList(),
        };
        // Only numbers survive a save among the run's Lua variables: they are its counters.
        foreach (var pair in run.expeditionVariables)
            if (pair.Value.Type == DataType.Number) data.ExpeditionCounters[pair.Key] = (float)pair.Value.Number;
        return data;
    }

    static MapSaveData CaptureMap(Map.Map map)
    {
        // Each node's grid point and links are written as x/y pairs through ToData, and its layout
        // position as two floats. The path is stored as a list of points.
        return new MapSaveData
        {
            bossNodeName = map.bossNodeName,
            configName = map.configName,
            bossFormationId = map.bossFormationId,
            path = map.path.Select(ToData).ToList(),
            nodes = map.nodes.Select(n => new MapNodeSaveData
            {
                point = ToData(n.point),
                incoming = n.incoming.Select(ToData).ToList(),
                outgoing = n.outgoing.Select(ToData).ToList(),
                nodeType = n.nodeType,
                blueprintName = n.blueprintName,
                positionX = n.position.x,
                positionY = n.position.y,
            }).ToList(),
        };
    }

    static PartyMemberSaveData CaptureMember(PartyMember m)
    {
        // A member with no Position is saved at row 0, column 0. Passives granted by equipment are
        // not saved, while every known action is.
        var data = new PartyMemberSaveData
        {
            Name = m.Name,
            Backstory = m.Backstory,
            PositionRow = m.Position != null ? m.Position.Row : 0,
            PositionColumn = m.Position != null ? m.Position.Column : 0,
            CurrHP = m.CurrHP,
            CurrMP = m.CurrMP,
            Level = m.Level,
            Exp = m.Exp,
            UnspentStatPoints = m.UnspentStatPoints,
            CurrentJobId = m.currentJob?.jobId,
            StatPointInvestments = new Dictionary<string, int>(m.StatPointInvestments),
            Mainhand = m.Mainhand,
            Offhand = m.Offhand,
            Chest = m.Chest,
            Helmet = m.Helmet,
            RelicA = m.RelicA,
            RelicB = m.RelicB,
            PersonalityId = m.Personality?.passiveId,
            AvailableJobs = m.AvailableJobs.Select(j => new JobInstanceSaveData
                { jobId = j.jobId, jobLevel = j.jobLevel, jobPoints = j.jobPoints, isTemporary = j.isTemporary }).ToList(),
            Passives = m.AllKnownPassives.Values.Where(p => !p.grantedByEquipment).Select(p => new PassiveSaveData
                { passiveId = p.passiveId, learned = p.learned, isActive = p.isActive }).ToList(),
            Actions = m.AllKnownActions.Values.Select(a => new ActionSaveData
                { actionId = a.actionId, learned = a.learned, isActive = a.isActive, isTemporary = a.isTemporary }).ToList(),
        };
        // One base stat is saved for each core stat the database defines, read through
        // GetBaseStat.
        foreach (CoreStatJson stat in GameDatabase.Instance.GetAll<CoreStatJson>())
            data.BaseStats[stat.id] = m.GetBaseStat(stat.id);
        return data;
    }

    static Vector2IntData ToData(Vector2Int v) => new Vector2IntData { x = v.x, y = v.y };

    /// <summary>
    /// The inverse of ToData, so FromData(ToData(v)) equals v.
    /// </summary>
    static Vector2Int FromData(Vector2IntData v) => new Vector2Int(v.x, v.y);

    // ---- save -> live run --------------------------------------------------------------------

    /// <summary>
    /// Puts a saved run into the expedition state: money, party, map, stock and the random
    /// streams where they stood. Jobs unlocked for the run that no member knows are dropped.
    /// </summary>
    public static void ApplyToExpeditionState(RunSaveData data, ExpeditionState run)
    {
        run.Gold = data.Gold;
        // The gold displays are refreshed with the restored amount right away.
        GoldCounterUI.UpdateAllDisplays(run.Gold);
        run.TotalExpAwarded = data.TotalExpAwarded;
        run.TotalJpAwarded = data.TotalJpAwarded;
        // A negative saved value, such as -1, leaves the run's current BestFloorAtRunStart in
        // place.
        if (data.BestFloorAtRunStart >= 0) run.BestFloorAtRunStart = data.BestFloorAtRunStart;
        run.BattlesCompleted = data.BattlesCompleted;
        run.RunTimeSeconds = data.RunTimeSeconds;
        run.RareDroughtCounter = data.RareDroughtCounter;
        run.CurrentAct = data.CurrentAct;
        run.currentRoomPool = data.currentRoomPool;
        run.currentFloorNumber = data.currentFloorNumber;
        run.Act1BossDefeated = data.Act1BossDefeated;
        run.PendingActClear = data.PendingActClear;
        run.NewDiscoveriesThisRun = data.NewDiscoveriesThisRun;
        run.AscensionLevel = data.AscensionLevel;
        run.TwinFinaleStage = data.TwinFinaleStage;
        run.PendingBossRewardIds = new List<string>(data.PendingBossRewardIds ?? new List<string>());
        // The set is cleared before the union, so the saved ids replace the run's ids instead of
        // adding to them.
        run.UsedEventIds.Clear();
        run.UsedEventIds.UnionWith(data.UsedEventIds ?? new List<string>());

        run.seed = data.seed;
        // The streams are seeded from the saved seed and then given the saved call counts. A null
        // count table becomes an empty dictionary.
        ExpeditionRNG.Initialize(data.seed);
        ExpeditionRNG.RestoreCallIndices(data.rngCallIndices ?? new Dictionary<string, long>());
        FormationPools.RestoreUsedFormations((data.usedFormationIds ?? new List<string>()).ToArray());
        // A null id from the save becomes an empty string.
        FormationPools.LastEliteFormationId = data.lastEliteFormationId ?? string.Empty;
        FormationPools.LastBossFormationId = data.lastBossFormationId ?? string.Empty;

        // The inventory is rebuilt from empty, one Add per saved slot.
        run.Inventory = new Inventory();
        foreach (InventorySlotSaveData slot in data.Inventory ?? new List<InventorySlotSaveData>())
            run.Inventory.Add(slot.itemId, slot.count);
        // These dictionaries are taken from the save data itself, not copied; a null one becomes a
        // new empty dictionary.
        run.floorShopItems = data.floorShopItems ?? new Dictionary<string, List<string>>();
        run.floorShopItemPrices = data.floorShopItemPrices ?? new Dictionary<string, List<int>>();
        run.floorRobberyFreePurchasesUsed = data.floorRobberyFreePurchasesUsed ?? new Dictionary<int, int>();
        // Only numbers were saved, so each counter comes back as a Lua number. Variables the run
        // already holds are not cleared here.
        foreach (var pair in data.ExpeditionCounters ?? new Dictionary<string, float>())
            run.SetExpeditionVars(pair.Key, DynValue.NewNumber(pair.Value));

        // data.PartyMembers is not null-checked here; data that came through FromSnapshot always
        // has at least one member.
        run.party = new Party { PartyMembers = data.PartyMembers.Select(RestoreMember).ToList() };
        run.PendingReturningMembers = (data.PendingReturningMembers ?? new List<PartyMemberSaveData>()).Select(RestoreMember).ToList();
        // Only the jobs of the current party count as known, not the jobs of pending returning
        // members. For example, a saved unlock list of [a, b] with a party that knows only a keeps
        // [a].
        var known = new HashSet<string>(run.party.PartyMembers.SelectMany(m => m.AvailableJobs).Select(j => j.jobId));
        run.GloballyUnlockedJobs = (data.GloballyUnlockedJobs ?? new List<string>()).Where(known.Contains).ToList();

        // data.Map is read without a null check; FromSnapshot rejects saves that lack one.
        run.currentSlayMap = RestoreMap(data.Map);
    }

    static Map.Map RestoreMap(MapSaveData data)
    {
        // Each node is rebuilt from its type, blueprint and grid point, then given its layout
        // position and its links as lists of points.
        var nodes = data.nodes.Select(n => new Map.Node(n.nodeType, n.blueprintName, FromData(n.point))
        {
            position = new Vector2(n.positionX, n.positionY),
            incoming = n.incoming.Select(FromData).ToList(),
            outgoing = n.outgoing.Select(FromData).ToList(),
        }).ToList();
        // bossFormationId is set after construction, from the saved map.
        return new Map.Map(data.configName, data.bossNodeName, nodes, data.path.Select(FromData).ToList())
        {
            bossFormationId = data.bossFormationId,
        };
    }

    static PartyMember RestoreMember(PartyMemberSaveData data)
    {
        var m = new PartyMember
        {
            Name = data.Name,
            Backstory = data.Backstory,
            Level = data.Level,
            Exp = data.Exp,
            UnspentStatPoints = data.UnspentStatPoints,
            Mainhand = data.Mainhand,
            Offhand = data.Offhand,
            Chest = data.Chest,
            Helmet = data.Helmet,
            RelicA = data.RelicA,
            RelicB = data.RelicB,
        };
        m.Position.Row = data.PositionRow;
        m.Position.Column = data.PositionColumn;
        // Base stats are set once per saved key. Saved investments are written over the member's
        // existing investment dictionary, not into a new one.
        foreach (var pair in data.BaseStats) m.SetBaseStat(pair.Key, pair.Value);
        foreach (var pair in data.StatPointInvestments) m.StatPointInvestments[pair.Key] = pair.Value;

        m.AvailableJobs = data.AvailableJobs.Select(j => new JobInstance
            { jobId = j.jobId, jobLevel = j.jobLevel, jobPoints = j.jobPoints, isTemporary = j.isTemporary }).ToList();
        // The job whose id matches the saved CurrentJobId is chosen. When none matches (for
        // example, a null id), the first available job is used, or null when the member has no
        // jobs.
        m.currentJob = m.AvailableJobs.FirstOrDefault(j => j.jobId == data.CurrentJobId) ?? m.AvailableJobs.FirstOrDefault();

        foreach (ActionSaveData a in data.Actions)
        {
            ActionHeader header = GameDatabase.Instance.GetAction(a.actionId);
            // An action whose id is no longer in the database is dropped from the restored member.
            if (header == null) continue;
            // isTemporary is nullable in the save; a missing value becomes false.
            m.AllKnownActions[a.actionId] = new ActionMember
            {
                actionId = a.actionId, learned = a.learned, isActive = a.isActive,
                isTemporary = a.isTemporary ?? false, Source = header, Owner = m,
            };
        }
        foreach (PassiveSaveData p in data.Passives)
        {
            var instance = new PassiveInstance { passiveId = p.passiveId, learned = p.learned, isActive = p.isActive, Owner = m };
            m.AllKnownPassives[p.passiveId] = instance;
            // Each active passive is equipped as soon as it is added. Passive ids are not checked
            // against the database.
            if (p.isActive) m.OnPassiveEquip(instance);
        }
        // A personality is set only when the saved id is non-empty.
        if (!string.IsNullOrEmpty(data.PersonalityId)) m.SetPersonality(data.PersonalityId);

        // Derived stats are recalculated from the restored stats, jobs and passives first. Current
        // HP and MP are assigned afterwards, so the saved values are what the member keeps.
        m.RecalculateDerivedStats();
        m.CurrHP = data.CurrHP;
        m.CurrMP = data.CurrMP;
        return m;
    }
}
