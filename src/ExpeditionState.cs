/*
 * A single persistent MonoBehaviour holds the state of one run: inventory, party, gold, totals,
 * map and floor position, act progress, shop stock and Lua-side expedition variables.
 * ResetRunState puts every such field back to its start value and reseeds ExpeditionRNG last. Key
 * items live in the inventory under scoped ids, and adding or removing one clears a cache of
 * run-scope passive mirrors that GetActiveKeyItemRunEffects rebuilds lazily. Lua values are
 * deep-copied on store and on read. Party helpers place joiners after the highest occupied column,
 * renumber columns from zero on removal, and spread non-temporary jobs to every member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

[Serializable]
public class ExpeditionState : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake to run; later copies destroy themselves, so this stays the first live
    /// instance.
    /// </summary>
    public static ExpeditionState Instance { get; private set; }

    public Inventory Inventory = new Inventory();
    public Party party = new Party();
    public int Gold;

    public List<string> GloballyUnlockedJobs = new List<string>();

    public int TotalExpAwarded;
    public int TotalJpAwarded;
    public int BattlesCompleted;
    public float RunTimeSeconds;
    public string currentFormation;
    public string currentRoom;
    public Map.Map currentSlayMap;
    public int currentFloorNumber;

    /// <summary> True when this expedition is the configured final act's playthrough. </summary>
    public bool IsFinalAct
    {
        get
        {
            // A missing settings chain yields 0, and any value of 0 or below turns the check off.
            // For example, finalAct 3 with CurrentAct 3 or 4 gives true, while finalAct 0 gives
            // false in every act.
            int finalAct = MasterSettings.Instance?.gameBalance?.generalBalance?.finalAct ?? 0;
            return finalAct > 0 && CurrentAct >= finalAct;
        }
    }
    public string currentRoomPool;
    public Floor currentFloor;
    public int floorStepCount;
    public SimpleMapGenerator.GeneratedMap generatedMap;
    public string customEditorMap;
    public string seed;

    /// <summary>
    /// Floor shop stock and prices, kept across visits.
    /// </summary>
    public Dictionary<string, List<string>> floorShopItems = new Dictionary<string, List<string>>();
    public Dictionary<string, List<int>> floorShopItemPrices = new Dictionary<string, List<int>>();

    public Dictionary<int, int> floorRobberyFreePurchasesUsed = new Dictionary<int, int>();

    /// <summary>
    /// Mirror PassiveInstances keyed by lowercased passive id. Adding a key item, removing one or
    /// resetting the run empties it, so the next enumeration recreates each mirror and runs its
    /// onApply again.
    /// </summary>
    private readonly Dictionary<string, PassiveInstance> keyItemRunEffects = new Dictionary<string, PassiveInstance>();


    /// <summary>
    /// Lua sandbox
    /// </summary>
    public Dictionary<string, DynValue> expeditionVariables = new Dictionary<string, DynValue>();
    public int RareDroughtCounter;
    public int NewDiscoveriesThisRun;
    /// <summary>
    /// Snapshot of ProfileService.DeepestFloorEver, taken in ResetRunState.
    /// </summary>
    public int BestFloorAtRunStart;

    // =========================================================================
    // ACT 2 TRACKERS
    // =========================================================================
    public List<PartyMember> PendingReturningMembers = new List<PartyMember>();
    public bool Act1BossDefeated = false;
    public int CurrentAct = 1;

    /// <summary> The active expedition's ascension level, snapshotted from BootstrapSettings.PendingAscension at ResetRunState. </summary> 
    public int AscensionLevel;
        
    // =========================================================================
    // ACT 3 CLOCK TRACKERS
    // =========================================================================
    public int TwinFinaleStage = 0;

    public bool PendingActClear;
    /// <summary>
    /// Readonly, so ResetRunState empties it in place rather than replacing it; lookups ignore
    /// case.
    /// </summary>
    public readonly HashSet<string> UsedEventIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public List<string> PendingBossRewardIds = new List<string>();

    public void Awake()
    {
        // A duplicate returns before touching Instance, the seed or the RNG.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        // A seed that is already set is kept, so ExpeditionRNG starts from it; only an empty seed
        // gets a fresh GUID.
        if (string.IsNullOrEmpty(seed)) seed = Guid.NewGuid().ToString();
        ExpeditionRNG.Initialize(seed);
    }

    public void ResetRunState()
    {
        Inventory  = new Inventory();
        // The list is created explicitly because later party methods add to and iterate
        // PartyMembers directly.
        party      = new Party { PartyMembers = new List<PartyMember>() };
        Gold       = MasterSettings.Instance?.gameBalance?.generalBalance?.startingGold ?? 0;
        GoldCounterUI.UpdateAllDisplays(Gold);
        TotalExpAwarded    = 0;
        TotalJpAwarded     = 0;
        BattlesCompleted   = 0;
        RunTimeSeconds     = 0f;
        currentFormation   = null;
        currentRoom        = null;
        currentSlayMap     = null;
        currentFloorNumber = 0;
        NewDiscoveriesThisRun = 0;
        BestFloorAtRunStart   = ProfileService.DeepestFloorEver;
        currentRoomPool    = null;
        currentFloor       = null;
        floorStepCount     = 0;
        generatedMap       = null;
        customEditorMap    = null;
        expeditionVariables.Clear();
        floorShopItems.Clear();
        floorShopItemPrices.Clear();
        floorRobberyFreePurchasesUsed.Clear();
        keyItemRunEffects.Clear();
        KeyItemBarController.UpdateAllDisplays();
        PendingReturningMembers.Clear();
        GloballyUnlockedJobs.Clear();
        Act1BossDefeated = false;
        CurrentAct       = 1;
        // Ascension is snapshotted here, so later edits to BootstrapSettings.PendingAscension
        // leave this run unchanged.
        AscensionLevel   = Ascension.Clamp(BootstrapSettings.PendingAscension);
        TwinFinaleStage  = 0;
        PendingActClear  = false;
        UsedEventIds.Clear();
        RareDroughtCounter = 0;
        // Formation pool state is static, so it must be reset here or the last elite and boss
        // picks would carry into the next run.
        FormationPools.LastEliteFormationId = string.Empty;
        FormationPools.LastBossFormationId = string.Empty;
        FormationPools.ResetUniqueAct1();
        
        ClearRoomEntryOverride();
        // A non-empty PendingSeed is reused as given; otherwise a new GUID is made. The RNG is
        // reseeded after every other field has been reset.
        seed             = string.IsNullOrEmpty(BootstrapSettings.PendingSeed) ? Guid.NewGuid().ToString() : BootstrapSettings.PendingSeed;
        ExpeditionRNG.Initialize(seed);
    }

    /// <summary>
    /// Stores a copy of the value, cloned into the core Lua script when one is available.
    /// </summary>
    public void SetExpeditionVars(string key, DynValue value)
    {
        if (string.IsNullOrEmpty(key)) return;
        var core = LuaEnvironment.Instance?.CoreScript;
        // Without a core script the value is stored as passed, with no copy made.
        if (core != null) value = CloneDynValue(value, core);
        expeditionVariables[key] = value;
    }

    public DynValue GetExpeditionVars(string key, Script script = null)
    {
        if (string.IsNullOrEmpty(key)) return DynValue.Nil;
        // Missing keys read as Nil, and so does an empty key.
        if (!expeditionVariables.TryGetValue(key, out var val)) return DynValue.Nil;
        // Every read returns a fresh copy built in the caller's script, or the core script by
        // default, so editing a returned table leaves the stored value unchanged until
        // SetExpeditionVars is called.
        if (script == null) script = LuaEnvironment.Instance?.CoreScript;
        return CloneDynValue(val, script);
    }

    public void ClearExpeditionVar(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        expeditionVariables.Remove(key);
    }

    // =========================================================================
    // ROOM ENTRY OVERRIDE
    // =========================================================================

    /// <summary>
    /// One-shot spawn-cell override for the next room entry.
    /// </summary>
    private bool _hasRoomEntryOverride;
    /// <summary>
    /// Meaningful only while _hasRoomEntryOverride is true.
    /// </summary>
    private Vector2Int _roomEntryOverride;

    public void SetRoomEntryOverride(Vector2Int cell)
    {
        _hasRoomEntryOverride = true;
        _roomEntryOverride = cell;
    }

    public void ClearRoomEntryOverride()
    {
        _hasRoomEntryOverride = false;
        _roomEntryOverride = default;
    }

    /// <summary>
    /// Reads and clears the pending room entry override. Returns false (leaving
    /// `cell` default) when none is set.
    /// </summary>
    public bool TryConsumeRoomEntryOverride(out Vector2Int cell)
    {
        // One-shot: after SetRoomEntryOverride((3,4)), the first call returns true with (3,4), and
        // a second call returns false with default.
        if (_hasRoomEntryOverride)
        {
            cell = _roomEntryOverride;
            _hasRoomEntryOverride = false;
            return true;
        }
        cell = default;
        return false;
    }

    /// <summary>
    /// Creates an isolated clone of the DynValue. Required for Shared Lua Objects.
    /// </summary>
    private static DynValue CloneDynValue(DynValue val, Script target) 
    {
        // Tables are rebuilt key by key inside the target script, so the stored copy never aliases
        // a table that a script can still change. Nested tables are copied recursively, and a
        // table met again while copying maps to its existing copy.
        if (val.Type == DataType.Table)
            return CloneTableValue(val, target, new Dictionary<Table, Table>());
            
        // Each tuple element is cloned on its own through CloneDynValue, so a table inside a tuple
        // gets its own fresh seen map.
        if (val.Type == DataType.Tuple && val.Tuple != null) {
            var t = val.Tuple;
            var newT = new DynValue[t.Length];
            for (int i = 0; i < t.Length; i++) newT[i] = CloneDynValue(t[i], target);
            return DynValue.NewTuple(newT);
        }
            
        // Any value that is neither a table nor a tuple is converted to a CLR object and rebuilt
        // inside the target script.
        return DynValue.FromObject(target, val.ToObject());
    }

    private static DynValue CloneTableValue(DynValue val, Script target, Dictionary<Table, Table> seen)
    {
        // Keys and values that are not tables go back through CloneDynValue.
        if (val.Type != DataType.Table) return CloneDynValue(val, target);
        // The seen map handles cycles and shared subtables. If t.self = t, the copy's self field
        // points at the copy itself, and a table reached twice is copied once.
        if (seen.TryGetValue(val.Table, out var existing)) return DynValue.NewTable(existing);
        var newTable = new Table(target);
        // The copy is registered before its pairs are walked, so a cycle leading back to this
        // table finds it instead of recursing forever.
        seen[val.Table] = newTable;
        foreach (var pair in val.Table.Pairs)
            newTable.Set(CloneTableValue(pair.Key, target, seen), CloneTableValue(pair.Value, target, seen));
        return DynValue.NewTable(newTable);
    }
    
    /// <summary>
    /// Adds a key item to the run inventory once and runs its on-acquire hooks.
    /// </summary>
    public bool AddKeyItem(string keyItemId)
    {
        if (string.IsNullOrWhiteSpace(keyItemId))
            return false;

        // The database lookup uses the lowercased id, while the inventory is keyed by the scoped
        // id taken from the found entry.
        keyItemId = keyItemId.ToLowerInvariant();

        var keyItem = GameDatabase.Instance?.Get<KeyItemJson>(keyItemId);
        if (keyItem == null)
            return false;

        var scopedId = keyItem.GetScopedId();

        bool alreadyHas = Inventory.GetAll().Any(slot =>
            string.Equals(slot.itemId, scopedId, StringComparison.OrdinalIgnoreCase) && slot.count > 0);

        // Adding follows a fixed order: inventory, mirror-cache clear, bar refresh, onAcquire
        // hooks, then stat recalculation, so the stats see both the new item and whatever the
        // hooks changed.
        if (!alreadyHas)
        {
            Inventory.Add(scopedId, 1);
            keyItemRunEffects.Clear();
            KeyItemBarController.UpdateAllDisplays();
            RunKeyItemAcquireHook(keyItem);
            RefreshPartyStats();
        }

        // True only when the item is newly added; a duplicate changes nothing and returns false.
        return !alreadyHas;
    }
    
    /// <summary>
    /// Re-derives every party member's stats immediately so a key item's effect
    /// reads live at the moment it changes.
    /// </summary>
    private void RefreshPartyStats()
    {
        if (party?.PartyMembers == null) return;

        foreach (var member in party.PartyMembers)
            member?.RecalculateDerivedStats();
    }

    private static void RunKeyItemAcquireHook(KeyItemJson keyItem)
    {
        if (keyItem?.keyItemEffects == null) return;

        // Each effect's onAcquire runs with no arguments. A Lua runtime error is logged and the
        // loop goes on to the next effect, but other exception types propagate.
        foreach (var effectId in keyItem.keyItemEffects)
        {
            var header = GameDatabase.Instance?.GetPassive(effectId);
            var fn = header?.Table?.Get("onAcquire");
            if (fn != null && fn.Type == DataType.Function)
            {
                try { header.Script.Call(fn); }
                catch (ScriptRuntimeException ex)
                {
                    Debug.LogError(
                        $"[ExpeditionState] onAcquire failed for '{effectId}': {ex.DecoratedMessage}");
                }
            }
        }
    }
    
    /// <summary>
    /// Removes a key item from the run inventory and refreshes party stats.
    /// </summary>
    public bool RemoveKeyItem(string keyItemId)
    {
        if (string.IsNullOrWhiteSpace(keyItemId))
            return false;

        keyItemId = keyItemId.ToLowerInvariant();

        var keyItem = GameDatabase.Instance?.Get<KeyItemJson>(keyItemId);
        if (keyItem == null)
            return false;

        var scopedId = keyItem.GetScopedId();

        bool hasItem = Inventory.GetAll().Any(slot =>
            string.Equals(slot.itemId, scopedId, StringComparison.OrdinalIgnoreCase) && slot.count > 0);

        if (!hasItem)
            return false;

        // Removes one unit; once the count reaches zero, Inventory drops the slot entirely.
        Inventory.Remove(scopedId, 1);
        keyItemRunEffects.Clear();
        KeyItemBarController.UpdateAllDisplays();
        RefreshPartyStats();
        return true;
    }

    /// <summary>
    /// Reads an expedition counter from the Lua expedition variables.
    /// </summary>
    public int GetCounter(string key)
    {
        var v = GetExpeditionVars(key);
        // Anything that is not a number, including Nil for a missing key, reads as 0. Fractions
        // are truncated, so 2.7 gives 2.
        return v.Type == MoonSharp.Interpreter.DataType.Number ? (int)v.Number : 0;
    }

    public void SetCounter(string key, int value)
    {
        SetExpeditionVars(key, MoonSharp.Interpreter.DynValue.NewNumber(value));
    }

    public void AddCounter(string key, int amount)
    {
        // A missing key starts from 0, so AddCounter("x", 3) on an absent key stores 3.
        SetCounter(key, GetCounter(key) + amount);
    }

    /// <summary>
    /// Consumes one from a counter if it's positive. Returns false when empty.
    /// </summary>
    public bool TryConsumeCounter(string key)
    {
        int current = GetCounter(key);
        // A zero or negative counter is left unwritten.
        if (current <= 0) return false;
        SetCounter(key, current - 1);
        return true;
    }
    
    /// <summary>
    /// Checks whether the party currently owns a key item.
    /// </summary>
    public bool HasKeyItem(string keyItemId)
    {
        if (string.IsNullOrWhiteSpace(keyItemId))
            return false;

        keyItemId = keyItemId.ToLowerInvariant();

        var keyItem = GameDatabase.Instance?.Get<KeyItemJson>(keyItemId);
        if (keyItem == null)
            return false;

        var scopedId = keyItem.GetScopedId();

        return Inventory.GetAll().Any(slot =>
            string.Equals(slot.itemId, scopedId, StringComparison.OrdinalIgnoreCase) &&
            slot.count > 0);
    }
    
    public IEnumerable<KeyItemJson> GetOwnedKeyItems()
    {
        foreach (var slot in Inventory.GetAll())
        {
            if (slot == null || slot.count <= 0)
                continue;

            // Slots whose id GetKeyItem does not resolve are skipped.
            var keyItem = GameDatabase.Instance?.GetKeyItem(slot.itemId);
            if (keyItem != null)
                yield return keyItem;
        }
    }

    /// <summary>
    /// Owned key items' effect passives, each mirrored as a party-less run-scope
    /// PassiveInstance. First sight of a passive runs its onApply; mirrors for
    /// passives no longer owned are dropped once enumeration completes.
    /// </summary>
    public IEnumerable<PassiveInstance> GetActiveKeyItemRunEffects()
    {
        // Collects the passive ids seen during this pass. A passive shared by two owned items is
        // yielded once.
        var activeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in Inventory.GetAll())
        {
            if (slot == null || slot.count <= 0 || string.IsNullOrWhiteSpace(slot.itemId))
                continue;
            var header = GameDatabase.Instance?.Get<KeyItemJson>(slot.itemId);
            var effects = header?.keyItemEffects;
            if (effects == null) continue;
            foreach (var rawId in effects)
            {
                if (string.IsNullOrWhiteSpace(rawId)) continue;
                var passiveId = rawId.ToLowerInvariant();
                if (!activeIds.Add(passiveId)) continue;
                // A mirror is created, and onApply run, only on first sight; later passes reuse
                // the cached instance, which has no owner.
                if (!keyItemRunEffects.TryGetValue(passiveId, out var instance))
                {
                    instance = new PassiveInstance { passiveId = passiveId, learned = false, isActive = true, Owner = null };
                    keyItemRunEffects[passiveId] = instance;
                    ApplyRunEffectOnAcquire(instance);
                }
                // An inactive mirror stays cached but is not yielded.
                if (instance.isActive) yield return instance;
            }
        }
        // Dead keys are copied to a list first, because removing from the dictionary while
        // iterating its Keys would throw.
        var dead = keyItemRunEffects.Keys.Where(k => !activeIds.Contains(k)).ToList();
        foreach (var k in dead) keyItemRunEffects.Remove(k);
    }

    private static void ApplyRunEffectOnAcquire(PassiveInstance instance)
    {
        var header = instance?.GetHeader();
        var onApply = header?.Table?.Get("onApply");
        if (onApply != null && onApply.Type == DataType.Function)
        {
            // onApply receives a PassiveLua wrapper around the mirror. No exception is caught
            // here, so a script error ends the enumeration.
            var passiveLua = new PassiveLua(instance);
            header.Script.Call(onApply, passiveLua);
        }
    }
    
    /// <summary>
    /// The amount is applied as given with no bounds check, and every display is refreshed.
    /// </summary>
    public void AddGold(int amount) { Gold += amount; GoldCounterUI.UpdateAllDisplays(Gold); }

    public void RecordBattleRewards(int exp, int jp)
    {
        TotalExpAwarded += exp;
        TotalJpAwarded  += jp;
        BattlesCompleted++;
        ProfileService.NotifyBattleWon();
    }

    public void AddPartyMember(PartyMember member)
    {
        if (member == null) return;
        if (party != null && party.PartyMembers != null)
        {
            // Starting from -1 gives column 0 in an empty party. With columns 0, 1 and 3 taken,
            // the new member gets 4.
            var maxOccupiedColumn = -1;
            foreach (var partyMember in party.PartyMembers)
            {
                if (partyMember == null) continue;
                maxOccupiedColumn = Mathf.Max(maxOccupiedColumn, partyMember.Position.Column);
            }

            member.Position.Column = maxOccupiedColumn + 1;
        }

        party.PartyMembers.Add(member);
        // Syncing after the add hands the newcomer every shared job and shares its own
        // non-temporary jobs with the rest.
        SyncJobsAcrossParty();

        // The onRecruit hook runs as a coroutine only when a LuaExecutor exists; otherwise it is
        // skipped.
        if (LuaExecutor.Instance != null)
            LuaExecutor.Instance.Run(HandleRecruit(member));
    }

    private IEnumerator HandleRecruit(PartyMember member)
    {
        yield return LuaHookDispatcher.Run("onRecruit", member);
    }
    
    /// <summary>
    /// Removes a member immediately and compacts the live party row.
    /// This never writes removed members into PendingReturningMembers.
    /// </summary>
    public bool RemovePartyMember(PartyMember member)
    {
        if (member == null || party?.PartyMembers == null)
            return false;

        if (!party.PartyMembers.Remove(member))
            return false;

        // Nulls are dropped, the rest are sorted by column and renumbered from zero. Columns 0, 2
        // and 3 left after a removal become 0, 1 and 2, keeping their order.
        var survivors = party.PartyMembers
            .Where(remaining => remaining != null)
            .OrderBy(remaining => remaining.Position.Column)
            .ToList();

        for (int column = 0; column < survivors.Count; column++)
            survivors[column].Position.Column = column;

        return true;
    }
    
    /// <summary>
    /// Removes the member from the live party and benches them for return.
    /// </summary>
    public bool BenchMemberForReturn(PartyMember member)
    {
        if (!RemovePartyMember(member))
            return false;

        // Benching happens only if the member was actually in the party. The bench acts as a
        // queue: it appends here, and TryReclaimReturningMember takes from the front.
        PendingReturningMembers.Add(member);
        return true;
    }
    
    /// <summary>
    /// Pops the next benched member awaiting return.
    /// </summary>
    public bool TryReclaimReturningMember(out PartyMember member)
    {
        if (PendingReturningMembers.Count == 0)
        {
            member = null;
            return false;
        }

        // The member benched earliest comes back first.
        member = PendingReturningMembers[0];
        PendingReturningMembers.RemoveAt(0);
        return true;
    }

    /// <summary>
    /// Appends a previously benched member back onto the tail of the party list.
    /// This method only touches <c>party.PartyMembers</c>.
    /// </summary>
    public void RejoinPartyMember(PartyMember member)
    {
        if (member == null) return;
        // Uses the same column placement as AddPartyMember, but no onRecruit hook runs.
        var maxOccupiedColumn = -1;
        foreach (var partyMember in party.PartyMembers)
        {
            if (partyMember == null) continue;
            maxOccupiedColumn = Mathf.Max(maxOccupiedColumn, partyMember.Position.Column);
        }

        member.Position.Column = maxOccupiedColumn + 1;
        party.PartyMembers.Add(member);
        SyncJobsAcrossParty();
    }

    private IEnumerator ShowRecruitJobMenu(PartyMember member)
    {
        FieldMenu menu = null;
        // Polls once per frame, including inactive objects, until a FieldMenu exists, then
        // registers it as Instance if none is set.
        while (menu == null)
        {
            menu = FieldMenu.Instance ?? FindObjectOfType<FieldMenu>(true);
            yield return null;
        }

        if (FieldMenu.Instance == null)
            FieldMenu.Instance = menu;

        if (!menu.gameObject.activeInHierarchy)
            menu.gameObject.SetActive(true);

        menu.Open();
        // Waits one frame after Open, then selects the member and switches the menu to the Jobs
        // state.
        yield return null;

        menu.EmulateClickPartyMember(member);
        menu.OnMenuStateRequested(FieldMenu.FieldMenuState.Jobs, true);
    }
    public void UnlockJobForAll(string jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return;
        // Stored lowercased so the global list and members' unlocks share one form; the id is
        // recorded only once.
        jobId = jobId.ToLowerInvariant();
        
        if (!GloballyUnlockedJobs.Contains(jobId))
            GloballyUnlockedJobs.Add(jobId);
            
        // Every current member gets UnlockJob called, including members who already have the job.
        foreach (var member in party.PartyMembers)
            member.UnlockJob(jobId);
    }
    
    /// <summary>
    /// Unlocks every job for all party members.
    /// </summary>
    public void UnlockAllJobsForAll()
    {
        foreach (var jobJson in GameDatabase.Instance.GetAll<JobJson>())
        {
            UnlockJobForAll(jobJson.id);
        }
    }

    public void SyncJobsAcrossParty()
    {
        // Builds the union of every member's non-temporary current and available jobs, then
        // unlocks each job for everyone and records it globally. If A knows knight and B knows
        // mage, both end with both, and temporary jobs never spread.
        HashSet<string> allJobs = new HashSet<string>();
        
        foreach (var member in party.PartyMembers)
        {
            if (member.currentJob != null && !member.currentJob.isTemporary)
                allJobs.Add(member.currentJob.jobId.ToLowerInvariant());
                
            foreach (var job in member.AvailableJobs)
            {
                if (!job.isTemporary && !string.IsNullOrEmpty(job.jobId))
                    allJobs.Add(job.jobId.ToLowerInvariant());
            }
        }
        
        foreach (var job in allJobs)
        {
            UnlockJobForAll(job);
        }
    }

    /// <summary>
    /// Unscaled time keeps the run clock running while Time.timeScale is 0.
    /// </summary>
    private void Update() { RunTimeSeconds += Time.unscaledDeltaTime; }
}

[Serializable]
public class Inventory
{
    /// <summary>
    /// Remove also drops an emptied slot from this list.
    /// </summary>
    [SerializeField] private List<InventorySlot> serializedSlots = new List<InventorySlot>();
    /// <summary>
    /// The live store that every lookup and GetAll read.
    /// </summary>
    private Dictionary<string, InventorySlot> items = new Dictionary<string, InventorySlot>();

    public void Add(string itemId, int amount = 1)
    {
        // Stacks are capped: with maxCount 0 or a missing entry the cap is 99. Adding 150 new
        // gives 99, and 90 plus 20 gives 99.
        int maxStack = GetMaxStack(itemId);
        if (!items.ContainsKey(itemId))
        {
            int toAdd = Mathf.Min(amount, maxStack);
            items[itemId] = new InventorySlot(itemId, toAdd);
        }
        else
        {
            items[itemId].count = Mathf.Min(items[itemId].count + amount, maxStack);
        }

        // The acquisition is reported even when the cap absorbed part or all of the amount.
        ProfileService.NotifyItemAcquired(itemId);
    }

    public void Remove(string itemId, int amount = 1)
    {
        // Unknown ids are ignored, and removing more than is held drops the slot.
        if (!items.TryGetValue(itemId, out var slot)) return;
        slot.count -= amount;
        if (slot.count <= 0) { items.Remove(itemId); serializedSlots.Remove(slot); }
    }

    public IEnumerable<InventorySlot> GetAll() => items.Values;

    public List<InventorySlot> GetBattleItems()
    {
        // Keeps slots with a positive count whose consumable header exists and has a battle
        // effect.
        return items.Values
            .Where(slot => slot.count > 0)
            .Where(slot =>
            {
                var header = GameDatabase.Instance
                    .GetHeader<ConsumableJson, ConsumableHeader>(slot.itemId);
                return header != null && header.HasBattleEffect;
            })
            .ToList();
    }

    private int GetMaxStack(string itemId)
    {
        var itemJson = GameDatabase.Instance.Get<ItemJson>(itemId);
        return (itemJson != null && itemJson.maxCount > 0) ? itemJson.maxCount : 99;
    }
}

[Serializable]
public class InventorySlot
{
    public string itemId;
    public int count;

    public InventorySlot(string itemId, int count = 1)
    {
        this.itemId = itemId;
        this.count = count;
    }
}

[Serializable]
public class JobInstance
{
    public string jobId;
    public int jobLevel;
    public int jobPoints;
    public bool isTemporary;

    public JobJson GetHeader()
    {
        // An empty id gives null, and the lookup lowercases the id, so stored case does not
        // matter.
        if (string.IsNullOrEmpty(jobId)) return null;
        return GameDatabase.Instance.GetJob(jobId.ToLowerInvariant());
    }

    /// <summary>
    /// A missing header yields a placeholder naming the raw id instead of null.
    /// </summary>
    public string GetDisplayName() => GetHeader()?.displayName ?? $"[Missing Job: {jobId}]";
}

[Serializable]
public class Sigil
{
    /// <summary>
    /// Only holds data; nothing in this class acts on it.
    /// </summary>
    public enum SigilType { Active, Passive }
    public SigilType Type;
    public string SigilId;

}
