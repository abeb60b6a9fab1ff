using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// Reads map settings from a JSON file under StreamingAssets (the fields of MapConfigJsonData)
    /// into a MapConfig, so acts can be tuned without rebuilding the game.
    /// </summary>
    public static class MapConfigJsonLoader
    {
        public static bool Exists(string relativePath)
        {
            return File.Exists(Path.Combine(Application.streamingAssetsPath, relativePath));
        }

        /// <summary>
        /// Null when the file is missing or holds no settings; MapManager then builds its own.
        /// </summary>
        public static MapConfig LoadFromStreamingAssets(string relativePath)
        {
            string path = Path.Combine(Application.streamingAssetsPath, relativePath);
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[MapConfigJsonLoader] No map config at {path}");
                return null;
            }

            MapConfigJsonData data = JsonConvert.DeserializeObject<MapConfigJsonData>(File.ReadAllText(path));
            if (data == null)
                return null;

            MapConfig config = ScriptableObject.CreateInstance<MapConfig>();
            config.name = data.name;
            config.layerDistanceMultiplier = data.layerDistanceMultiplier;
            config.numOfPreBossNodes = data.numOfPreBossNodes;
            config.numOfStartingNodes = data.numOfStartingNodes;
            config.extraPaths = data.extraPaths;

            foreach (MapNodeBlueprintJsonData entry in data.nodeBlueprints)
            {
                if (!TryParseType(entry.nodeType, out NodeType type))
                    continue;
                NodeBlueprint blueprint = ScriptableObject.CreateInstance<NodeBlueprint>();
                blueprint.name = entry.name;
                blueprint.nodeType = type;
                config.nodeBlueprints.Add(blueprint);
            }

            foreach (string name in data.randomNodes)
            {
                if (TryParseType(name, out NodeType type))
                    config.randomNodes.Add(type);
            }

            foreach (MapLayerJsonData layer in data.layers)
            {
                // A layer whose kind does not parse keeps the enum's first kind, an ordinary fight.
                TryParseType(layer.nodeType, out NodeType type);
                config.layers.Add(new MapLayer
                {
                    nodeType = type,
                    distanceFromPreviousLayer = layer.distanceFromPreviousLayer,
                    nodesApartDistance = layer.nodesApartDistance,
                    randomizePosition = layer.randomizePosition,
                    randomizeNodes = layer.randomizeNodes
                });
            }

            // A preset other than "Custom" replaces the file's own rules, when the file defines it.
            MapGenerationRulesJsonData rules = data.rules;
            if (rules != null && !string.Equals(rules.actWeightPreset, "Custom", StringComparison.OrdinalIgnoreCase)
                && data.actWeightPresets != null
                && data.actWeightPresets.TryGetValue(rules.actWeightPreset ?? string.Empty, out MapGenerationRulesJsonData preset)
                && preset != null)
            {
                rules = preset;
            }
            config.rules = rules;
            return config;
        }

        private static bool TryParseType(string name, out NodeType type)
        {
            if (Enum.TryParse(name, true, out type))
                return true;
            Debug.LogWarning($"[MapConfigJsonLoader] Unknown node type '{name}'");
            return false;
        }
    }
}
