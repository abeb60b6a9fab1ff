/*
 * Picks the sprite for a map node by trying, in order, the rolled boss formation for boss nodes,
 * the blueprint name, a default name for the node type, and finally the blueprint's own sprite.
 * Named lookups go through TryLoadSprite, which lowercases the key and loads a PNG from the
 * StreamingAssets map icon folder. Loaded sprites and misses are both kept in a static cache that
 * is never cleared, so each key touches the disk at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Map
{
    public static class MapIconLibrary
    {
        /// <summary>
        /// Keys are lowercased, and a null value marks a key known to have no usable file.
        /// </summary>
        private static readonly Dictionary<string, Sprite> IconCache = new Dictionary<string, Sprite>();
        private static readonly Dictionary<NodeType, string> DefaultTypeIcons = new Dictionary<NodeType, string>
        {
            { NodeType.MinorEnemy, "fight" },
            { NodeType.EliteEnemy, "elite" },
            { NodeType.RestSite, "inn" },
            { NodeType.Treasure, "chest" },
            { NodeType.Store, "shop" },
            { NodeType.Mystery, "event" },
            { NodeType.Recruit, "mercenary" },
            { NodeType.Boss, "boss" }
        };

        public static Sprite GetIcon(Node node, NodeBlueprint blueprint)
        {
            if (node != null && node.nodeType == NodeType.Boss && TryGetRolledBossIcon(out Sprite rolledBossSprite))
                return rolledBossSprite;

            if (TryGetByBlueprintName(blueprint?.name, out Sprite byName))
                return byName;

            // A null node passes default(NodeType), so it gets whatever default icon that enum
            // value has in the table.
            if (TryGetByNodeType(node != null ? node.nodeType : default, out Sprite byType))
                return byType;

            return blueprint != null ? blueprint.sprite : null;
        }

        private static bool TryGetRolledBossIcon(out Sprite sprite)
        {
            sprite = null;
            string bossId = MapView.Instance != null ? MapView.Instance.Map?.bossFormationId : null;
            if (string.IsNullOrWhiteSpace(bossId))
                return false;

            return TryLoadSprite($"bosses/{bossId}", out sprite);
        }

        private static bool TryGetByBlueprintName(string blueprintName, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(blueprintName))
                return false;

            // For example "Transaction_Boss" becomes "transaction boss", which is tried as a file
            // name first.
            string normalized = NormalizeName(blueprintName);
            if (TryLoadSprite(normalized, out sprite))
                return true;

            // Match [Transaction]Boss/[Ultimate]Boss type naming.
            if (normalized.Contains("boss"))
            {
                // "transaction boss" becomes "transaction" and loads bosses/transaction.png; a
                // name like "megaboss", without the leading space, is tried unchanged.
                string bossName = normalized.Replace(" boss", string.Empty).Trim();
                if (TryLoadSprite($"bosses/{bossName}", out sprite))
                    return true;
            }

            return false;
        }

        private static bool TryGetByNodeType(NodeType type, out Sprite sprite)
        {
            sprite = null;
            if (!DefaultTypeIcons.TryGetValue(type, out string fallbackName))
                return false;

            return TryLoadSprite(fallbackName, out sprite);
        }

        private static bool TryLoadSprite(string key, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(key))
                return false;

            key = key.ToLowerInvariant();
            // A cached null returns false at once, without another disk check.
            if (IconCache.TryGetValue(key, out sprite))
                return sprite != null;

            // Keys may contain a slash, as in "bosses/x", which resolves to a subfolder.
            string iconPath = Path.Combine(Application.streamingAssetsPath, "Sprites", "Icons", "Map", $"{key}.png");
            if (!File.Exists(iconPath))
            {
                IconCache[key] = null;
                return false;
            }

            byte[] bytes = File.ReadAllBytes(iconPath);
            // The 2x2 size is only a starting size, since LoadImage resizes the texture to the
            // image.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(bytes))
            {
                UnityEngine.Object.Destroy(texture);
                IconCache[key] = null;
                return false;
            }

            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // The pivot is at the centre, at 100 pixels per world unit.
            sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = key;
            IconCache[key] = sprite;
            return true;
        }

        private static string NormalizeName(string value)
        {
            return value.Trim().ToLowerInvariant().Replace('_', ' ');
        }
    }
}
