/*
 * Serializable data classes that hold a map-generation configuration in JSON form. The top-level
 * config carries node blueprints, a list of random-node names, start and pre-boss node counts,
 * per-layer settings, one rules block and a dictionary of named rule blocks. Node types,
 * strategies and preset names are kept as strings, not enum values, so any reader of these classes
 * has to convert them. Field initializers give each new instance its defaults.
 */
using System;
using System.Collections.Generic;

namespace Map
{
    [Serializable]
    public class MapConfigJsonData
    {
        public string name = "JsonMapConfig";
        public float layerDistanceMultiplier = 1f;
        public List<MapNodeBlueprintJsonData> nodeBlueprints = new();
        public List<string> randomNodes = new();
        /// <summary>
        /// Both counts are min/max ranges, so each map can roll between 2 and 3 pre-boss nodes and
        /// between 3 and 4 starting nodes.
        /// </summary>
        public IntMinMax numOfPreBossNodes = new() { min = 2, max = 3 };
        public IntMinMax numOfStartingNodes = new() { min = 3, max = 4 };    
        public int extraPaths = 2;
        public List<MapLayerJsonData> layers = new();
        public MapGenerationRulesJsonData rules = new();
        /// <summary>
        /// Each entry is a complete rules block stored under a string key, with the same shape as
        /// the rules field above.
        /// </summary>
        public Dictionary<string, MapGenerationRulesJsonData> actWeightPresets = new();

    }

    /// <summary>
    /// Switches and numbers that steer node placement. Each node type has a chance, stored as a
    /// float such as 0.05 or 0.14, and a minimum layer number. Other fields cap or fix how many of
    /// a type appear per map.
    /// </summary>
    [Serializable]
    public class MapGenerationRulesJsonData
    {
        public bool useLegacyLayerRandomizeGate;
        public float minorEnemyConversionFraction;
        public bool enableAdvancedNodeRules = true;
        public bool forceFirstLayerMinorEnemy = true;
        public int guaranteedEarlyMinorEnemyLayers = 1;
        public bool preventAdjacentElites = true;
        public bool preventEliteNearPreviousLayer = true;
        public bool forcePreBossRestSite = true;
        public bool forceSpecialLayers = true;
        public string forcedSpecialLayerType = "Recruit";
        public string specialLayerStrategy = "Relative";
        public int specialFixedLayer = 7;
        public float specialLayerPosition = 0.5f;
        public int guaranteedSpecialLayerCount = 2;
        public bool enableParentPathConstraints = true;
        public string actWeightPreset = "Custom";
        public bool preventRestAfterRest = true;
        public bool preventStoreAfterStore = true;
        public bool preventEliteAfterElite = true;
        public bool preventSameTypeSiblingsFromParent = true;
        public bool preventRestOnPreBossApproachLayer = true;

        public float eliteBaseChance = 0.05f;
        public float eliteChancePerLayer = 0.04f;
        public int eliteMinLayer = 5;
        public int maxElitesPerMap = 4;

        public float restSiteChance = 0.14f;
        public int restSiteMinLayer = 5;

        public float storeChance = 0.09f;
        public int storeMinLayer = 1;

        public int exactStoresPerMap = 3;
        public int exactTreasuresPerMap = 3;
        public int exactRecruitsPerMap = -1;
        public float minorEnemyConversionTreasureShare = 0.5f;

        public float treasureChance = 0.10f;
        public int treasureMinLayer = 1;

        public float mysteryChance = 0.18f;
        public int mysteryMinLayer = 1;
    }

    [Serializable]
    public class MapNodeBlueprintJsonData
    {
        public string name;
        public string nodeType;
    }

    /// <summary>
    /// Settings for one map layer. The node type is a plain string, and the gap from the previous
    /// layer is a min/max range that defaults to 4 to 5.
    /// </summary>
    [Serializable]
    public class MapLayerJsonData
    {
        public string nodeType;
        public FloatMinMax distanceFromPreviousLayer = new() { min = 4f, max = 5f };
        public float nodesApartDistance = 2.2f;
        public float randomizePosition = 0.2f;
        public float randomizeNodes = 0.5f;
    }
}
