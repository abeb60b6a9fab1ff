using System.Collections.Generic;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// Everything the generator needs to build one act's map. Loaded from JSON by
    /// MapConfigJsonLoader, or built in memory by MapManager when no file is found; the in-memory
    /// one has no rules, so the generator rolls node kinds only from the layers and randomNodes.
    /// </summary>
    public class MapConfig : ScriptableObject
    {
        public List<NodeBlueprint> nodeBlueprints = new List<NodeBlueprint>();
        public List<NodeType> randomNodes = new List<NodeType>();
        public IntMinMax numOfPreBossNodes = new IntMinMax { min = 2, max = 3 };
        public IntMinMax numOfStartingNodes = new IntMinMax { min = 3, max = 4 };
        /// <summary>
        /// Paths walked on top of the ones that join every start and pre-boss node, so the map gets
        /// more branches.
        /// </summary>
        public int extraPaths;
        public float layerDistanceMultiplier = 1f;
        public List<MapLayer> layers = new List<MapLayer>();
        public MapGenerationRulesJsonData rules;
    }
}
