/*
 * Plain serializable data classes that hold a run's state for saving and loading; none of them has
 * behaviour. RunSaveData is the root: it holds run counters, the map, the inventory and two lists
 * of PartyMemberSaveData, and each member nests its job, passive and action records. Links between
 * objects are stored as string ids and grid points rather than object references, so the code that
 * rebuilds live objects has to resolve them.
 */
using System.Collections.Generic;
using System;


[Serializable]
public class Vector2IntData
{
    /// <summary>
    /// Grid coordinates stored as two plain ints, so map points and links can be saved as values.
    /// </summary>
    public int x;
    public int y;
}

[Serializable]
public class InventorySlotSaveData
{
    public string itemId;
    public int count;
    
}

[Serializable]
public class JobInstanceSaveData
{
    public string jobId;
    public int jobLevel;
    public int jobPoints;
    public bool isTemporary;
}

[Serializable]
public class PassiveSaveData
{
    public string passiveId;
    public bool learned;
    public bool isActive;
}


[Serializable]
public class ActionSaveData
{
    public string actionId;
    public bool learned;
    public bool isActive;
    public bool? isTemporary; // Nullable bool so old saves load fine
}

[Serializable]
public class PartyMemberSaveData
{
    public string Name;
    public string Backstory;
    public int PositionRow;
    public int PositionColumn;
    public float CurrHP;
    public float CurrMP;
    public int Level;
    public int Exp;
    public int UnspentStatPoints; 
    public string CurrentJobId;
    /// <summary>
    /// Keyed by stat name; the initializer gives a newly constructed member an empty dictionary
    /// rather than null.
    /// </summary>
    public Dictionary<string, int> StatPointInvestments = new Dictionary<string, int>();
    public Dictionary<string, float> BaseStats = new Dictionary<string, float>();

    // Equipment References
    public string Mainhand;
    public string Offhand;
    public string Chest;
    public string Helmet;
    public string RelicA;
    public string RelicB;

    // Data Lists
    public List<JobInstanceSaveData> AvailableJobs = new List<JobInstanceSaveData>();
    public List<PassiveSaveData> Passives = new List<PassiveSaveData>();
    public List<ActionSaveData> Actions = new List<ActionSaveData>();
    public string PersonalityId;
}
// ==========================================
// map data
// ==========================================
[Serializable]
public class MapNodeSaveData
{
    public Vector2IntData point;
    /// <summary>
    /// Links are stored as the neighbouring nodes' points, so a link resolves only if a node in the
    /// same map's nodes list has that point.
    /// </summary>
    public List<Vector2IntData> incoming = new List<Vector2IntData>();
    public List<Vector2IntData> outgoing = new List<Vector2IntData>();
    
    public Map.NodeType nodeType; 
    public string blueprintName;
    
    /// <summary>
    /// Float position kept apart from the integer grid point.
    /// </summary>
    public float positionX; 
    public float positionY;
}

[Serializable]
public class MapSaveData
{
    public string bossNodeName;
    public string configName;
    public List<MapNodeSaveData> nodes = new List<MapNodeSaveData>();
    public List<Vector2IntData> path = new List<Vector2IntData>(); // Tracks the visited room path
    public string bossFormationId;
}

[Serializable]
public class RunSaveData
{
    public int Gold; 
    public int TotalExpAwarded;
    public int TotalJpAwarded;
    /// <summary>
    /// A new object starts at -1 here rather than 0, unlike the other counters.
    /// </summary>
    public int BestFloorAtRunStart = -1;
    public int BattlesCompleted;
    public float RunTimeSeconds;
    public int RareDroughtCounter; 
    /// <summary>
    /// Counts are stored as long, so they can grow past the int range.
    /// </summary>
    public Dictionary<string, long> rngCallIndices = new Dictionary<string, long>();
    public MapSaveData Map;
    public int CurrentAct = 1;

    public string currentRoomPool;
    public int currentFloorNumber;
    public bool Act1BossDefeated;
    public bool PendingActClear = false;
    public string lastEliteFormationId;
    public string lastBossFormationId;
    public int NewDiscoveriesThisRun = 0;
    public List<string> UsedEventIds = new List<string>(); // Tracks which shuffled events have happened

    public List<string> PendingBossRewardIds = new List<string>();
    public string seed;
    public int AscensionLevel = 0;
    public int TwinFinaleStage = 0;
    /// <summary>
    /// This list has no initializer, so it is null in a new object and readers must check before
    /// iterating.
    /// </summary>
    public List<string> usedFormationIds;
    public List<string> GloballyUnlockedJobs = new List<string>();
    public List<InventorySlotSaveData> Inventory = new List<InventorySlotSaveData>();

    /// <summary>
    /// These two shop dictionaries also start null, unlike the initialized collections around them.
    /// </summary>
    public Dictionary<string, List<string>> floorShopItems;
    public Dictionary<string, List<int>> floorShopItemPrices;
    /// <summary>
    /// Keyed by int, unlike the string-keyed shop dictionaries above.
    /// </summary>
    public Dictionary<int, int> floorRobberyFreePurchasesUsed = new Dictionary<int, int>();
    public Dictionary<string, float> ExpeditionCounters = new Dictionary<string, float>();
    public List<PartyMemberSaveData> PartyMembers = new List<PartyMemberSaveData>();
    /// <summary>
    /// Uses the same record type as PartyMembers but is kept in a separate list.
    /// </summary>
    public List<PartyMemberSaveData> PendingReturningMembers = new List<PartyMemberSaveData>();
    
}
