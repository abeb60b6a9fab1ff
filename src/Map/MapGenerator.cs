using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Map
{
    /// <summary>
    /// Builds an act's map from a MapConfig. Paths are walked layer by layer from the starting
    /// nodes to the pre-boss nodes and every path ends at the boss, so each node lies on a route
    /// from the first layer to the boss. All draws come from UnityEngine.Random, which
    /// MapManager.GenerateForRun seeds from the run seed, so a seed always gives the same map.
    /// </summary>
    public static class MapGenerator
    {
        public static Map GetMap(MapConfig config)
        {
            int layerCount = config.layers.Count;
            int lastRow = layerCount - 2;
            int width = Mathf.Max(1, Mathf.Max(config.numOfStartingNodes.max, config.numOfPreBossNodes.max) + config.extraPaths);
            var grid = new Node[width, layerCount];
            var boss = new Node(NodeType.Boss, null, new Vector2Int(width / 2, layerCount - 1));

            List<int> starts = PickColumns(width, Roll(config.numOfStartingNodes));
            List<int> ends = PickColumns(width, Roll(config.numOfPreBossNodes));
            // The first paths join each start and each pre-boss column once; extra paths pick both
            // ends at random and only add branches.
            int pathCount = Mathf.Max(starts.Count, ends.Count) + config.extraPaths;
            for (int p = 0; p < pathCount; p++)
            {
                int x = p < starts.Count ? starts[p] : starts[RangeInt(0, starts.Count)];
                int target = p < ends.Count ? ends[p] : ends[RangeInt(0, ends.Count)];
                Node previous = null;
                for (int y = 0; y <= lastRow; y++)
                {
                    Node node = grid[x, y] ??= new Node(config.layers[y].nodeType, null, new Vector2Int(x, y));
                    if (previous != null)
                        Link(previous, node);
                    previous = node;
                    if (y < lastRow)
                        x = Step(grid, x, y, target, lastRow - y, width);
                }
                if (previous != null)
                    Link(previous, boss);
            }

            var rows = new List<List<Node>>();
            for (int y = 0; y <= lastRow; y++)
                rows.Add(Enumerable.Range(0, width).Select(x => grid[x, y]).Where(n => n != null).ToList());
            rows.Add(new List<Node> { boss });

            PlaceNodes(rows, config, width);
            if (config.rules != null && config.rules.enableAdvancedNodeRules)
                AssignTypesByRules(rows, config, config.rules);
            else
                AssignTypesByLayers(rows, config);

            List<Node> nodes = rows.SelectMany(r => r).ToList();
            foreach (Node node in nodes)
            {
                var blueprints = config.nodeBlueprints.Where(b => b != null && b.nodeType == node.nodeType).ToList();
                node.blueprintName = blueprints.Count > 0 ? blueprints[RangeInt(0, blueprints.Count)].name : node.nodeType.ToString();
            }

            var map = new Map(config.name, boss.blueprintName, nodes, new List<Vector2Int>());
            // The act's boss is rolled with the layout; the last boss met is left out when another
            // one can be had.
            List<string> roster = FormationPools.CurrentActBossRoster();
            if (roster.Count > 1)
                roster.Remove(FormationPools.LastBossFormationId);
            map.bossFormationId = roster.Count > 0 ? roster[RangeInt(0, roster.Count)] : null;
            return map;
        }

        /// <summary>
        /// The next column of a path: one step left, straight or right, still able to reach the
        /// target column in the rows left, and not crossing a link already drawn between the same
        /// two rows when another step is possible.
        /// </summary>
        private static int Step(Node[,] grid, int x, int y, int target, int rowsLeft, int width)
        {
            var options = new List<int>();
            for (int nx = x - 1; nx <= x + 1; nx++)
            {
                if (nx >= 0 && nx < width && Mathf.Abs(nx - target) <= rowsLeft - 1)
                    options.Add(nx);
            }
            // A target too far away to reach is walked towards as far as the rows allow.
            if (options.Count == 0)
                return x + Math.Sign(target - x);

            var straight = options.Where(nx => nx == x || grid[nx, y] == null
                                               || !grid[nx, y].outgoing.Contains(new Vector2Int(x, y + 1))).ToList();
            if (straight.Count > 0)
                options = straight;
            return options[RangeInt(0, options.Count)];
        }

        private static void Link(Node from, Node to)
        {
            if (!from.outgoing.Contains(to.point))
                from.outgoing.Add(to.point);
            if (!to.incoming.Contains(from.point))
                to.incoming.Add(from.point);
        }

        /// <summary>
        /// Screen positions: rows stack upwards by each layer's distance, columns are centred and
        /// spaced by the layer's node distance, and both wander by the layer's randomizePosition.
        /// </summary>
        private static void PlaceNodes(List<List<Node>> rows, MapConfig config, int width)
        {
            float rowY = 0f;
            for (int y = 0; y < rows.Count; y++)
            {
                MapLayer layer = config.layers[y];
                if (y > 0)
                    rowY += Range(layer.distanceFromPreviousLayer.min, layer.distanceFromPreviousLayer.max) * config.layerDistanceMultiplier;
                float wander = layer.randomizePosition * layer.nodesApartDistance * 0.5f;
                foreach (Node node in rows[y])
                {
                    float x = node.nodeType == NodeType.Boss ? 0f : (node.point.x - (width - 1) * 0.5f) * layer.nodesApartDistance;
                    node.position = new Vector2(x + Range(-wander, wander), rowY + Range(-wander, wander));
                }
            }
        }

        /// <summary>Without rules, a node keeps its layer's kind unless the layer's randomizeNodes chance rolls a random kind.</summary>
        private static void AssignTypesByLayers(List<List<Node>> rows, MapConfig config)
        {
            for (int y = 0; y < rows.Count - 1; y++)
            {
                foreach (Node node in rows[y])
                {
                    if (config.randomNodes.Count > 0 && Random.value < config.layers[y].randomizeNodes)
                        node.nodeType = config.randomNodes[RangeInt(0, config.randomNodes.Count)];
                }
            }
        }

        private static void AssignTypesByRules(List<List<Node>> rows, MapConfig config, MapGenerationRulesJsonData rules)
        {
            int bossRow = rows.Count - 1;
            int preBossRow = bossRow - 1;
            Dictionary<Vector2Int, Node> byPoint = rows.SelectMany(r => r).ToDictionary(n => n.point);

            // Elite Territory, on at every Ascension level, raises the elite chance, lets elites
            // appear earlier (shifted down, but never below its floor layer) and allows more of them
            // per map.
            Ascension.EliteTerritorySettings territory = Ascension.Level > 0 ? Ascension.EliteTerritory : null;
            float eliteMultiplier = territory?.chanceMultiplier ?? 1f;
            int eliteMinLayer = territory != null
                ? Mathf.Min(rules.eliteMinLayer, Mathf.Max(territory.minLayerFloor, rules.eliteMinLayer + territory.minLayerShift))
                : rules.eliteMinLayer;
            int maxElites = rules.maxElitesPerMap + (territory?.extraElitesPerMap ?? 0);

            HashSet<int> specialRows = SpecialRows(rules, bossRow);
            bool hasSpecialType = Enum.TryParse(rules.forcedSpecialLayerType, true, out NodeType specialType);
            var forced = new HashSet<Node>();
            int elites = 0;

            for (int y = 0; y < bossRow; y++)
            {
                foreach (Node node in rows[y])
                {
                    NodeType? fixedType = null;
                    if ((rules.forceFirstLayerMinorEnemy && y == 0) || y < rules.guaranteedEarlyMinorEnemyLayers)
                        fixedType = NodeType.MinorEnemy;
                    else if (rules.forcePreBossRestSite && y == preBossRow)
                        fixedType = NodeType.RestSite;
                    else if (rules.forceSpecialLayers && hasSpecialType && specialRows.Contains(y))
                        fixedType = specialType;

                    if (fixedType.HasValue)
                    {
                        node.nodeType = fixedType.Value;
                        forced.Add(node);
                        continue;
                    }
                    // The legacy gate keeps the layer's own kind unless its randomizeNodes chance
                    // lets the node roll.
                    if (rules.useLegacyLayerRandomizeGate && Random.value >= config.layers[y].randomizeNodes)
                    {
                        node.nodeType = config.layers[y].nodeType;
                        continue;
                    }

                    var chances = new List<(NodeType type, float chance)>();
                    if (y >= eliteMinLayer && elites < maxElites)
                        chances.Add((NodeType.EliteEnemy, (rules.eliteBaseChance + rules.eliteChancePerLayer * y) * eliteMultiplier));
                    if (y >= rules.restSiteMinLayer && !(rules.preventRestOnPreBossApproachLayer && y == preBossRow - 1))
                        chances.Add((NodeType.RestSite, rules.restSiteChance));
                    if (y >= rules.storeMinLayer)
                        chances.Add((NodeType.Store, rules.storeChance));
                    if (y >= rules.treasureMinLayer)
                        chances.Add((NodeType.Treasure, rules.treasureChance));
                    if (y >= rules.mysteryMinLayer)
                        chances.Add((NodeType.Mystery, rules.mysteryChance));
                    chances.RemoveAll(c => Forbidden(node, c.type, rules, byPoint));

                    // One roll walks the chances in order; what is left over is an ordinary fight.
                    float roll = Random.value;
                    node.nodeType = NodeType.MinorEnemy;
                    foreach (var (type, chance) in chances)
                    {
                        if (roll < chance)
                        {
                            node.nodeType = type;
                            break;
                        }
                        roll -= chance;
                    }
                    if (node.nodeType == NodeType.EliteEnemy)
                        elites++;
                }
            }

            List<Node> free = rows.Take(bossRow).SelectMany(r => r).Where(n => !forced.Contains(n)).ToList();
            // Part of the ordinary fights become treasure or mystery stops.
            List<Node> fights = free.Where(n => n.nodeType == NodeType.MinorEnemy).ToList();
            int convert = Mathf.RoundToInt(fights.Count * rules.minorEnemyConversionFraction);
            for (int i = 0; i < convert; i++)
            {
                Node node = TakeRandom(fights);
                node.nodeType = Random.value < rules.minorEnemyConversionTreasureShare ? NodeType.Treasure : NodeType.Mystery;
            }

            List<Node> all = rows.SelectMany(r => r).ToList();
            EnforceCount(all, free, NodeType.Store, rules.exactStoresPerMap, rules.storeMinLayer);
            EnforceCount(all, free, NodeType.Treasure, rules.exactTreasuresPerMap, rules.treasureMinLayer);
            EnforceCount(all, free, NodeType.Recruit, rules.exactRecruitsPerMap, 0);
        }

        /// <summary>Whether the parent, sibling and neighbour rules forbid this kind on this node.</summary>
        private static bool Forbidden(Node node, NodeType type, MapGenerationRulesJsonData rules, Dictionary<Vector2Int, Node> byPoint)
        {
            List<Node> parents = node.incoming.Select(p => byPoint[p]).ToList();
            if (rules.enableParentPathConstraints)
            {
                bool parentIs = parents.Any(p => p.nodeType == type);
                if (parentIs && ((type == NodeType.RestSite && rules.preventRestAfterRest)
                                 || (type == NodeType.Store && rules.preventStoreAfterStore)
                                 || (type == NodeType.EliteEnemy && rules.preventEliteAfterElite)))
                    return true;
                // Siblings to the left are already decided; the ones to the right are not yet.
                if (rules.preventSameTypeSiblingsFromParent && parents.Any(p => p.outgoing
                        .Any(s => s.x < node.point.x && s.y == node.point.y && byPoint[s].nodeType == type)))
                    return true;
            }
            if (type != NodeType.EliteEnemy)
                return false;
            if (rules.preventAdjacentElites && byPoint.TryGetValue(new Vector2Int(node.point.x - 1, node.point.y), out Node left)
                && left.nodeType == NodeType.EliteEnemy)
                return true;
            if (rules.preventEliteNearPreviousLayer)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (byPoint.TryGetValue(new Vector2Int(node.point.x + dx, node.point.y - 1), out Node below)
                        && below.nodeType == NodeType.EliteEnemy)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The layers forced to the special kind: "Fixed" puts them every specialFixedLayer layers,
        /// any other strategy spreads them evenly, specialLayerPosition 0.5 meaning evenly over
        /// the whole map. They never land on the first layer or the pre-boss layer.
        /// </summary>
        private static HashSet<int> SpecialRows(MapGenerationRulesJsonData rules, int bossRow)
        {
            var result = new HashSet<int>();
            int count = rules.guaranteedSpecialLayerCount;
            for (int k = 1; k <= count; k++)
            {
                int y = string.Equals(rules.specialLayerStrategy, "Fixed", StringComparison.OrdinalIgnoreCase)
                    ? rules.specialFixedLayer * k
                    : Mathf.RoundToInt(k * rules.specialLayerPosition * 2f * bossRow / (count + 1));
                result.Add(Mathf.Clamp(y, 1, Mathf.Max(1, bossRow - 2)));
            }
            return result;
        }

        /// <summary>
        /// Brings the map's count of one kind to exactly <paramref name="exact"/> (a negative value
        /// leaves it free): extra unforced ones become fights, missing ones replace unforced fights
        /// from <paramref name="minLayer"/> up.
        /// </summary>
        private static void EnforceCount(List<Node> all, List<Node> free, NodeType type, int exact, int minLayer)
        {
            if (exact < 0)
                return;
            int have = all.Count(n => n.nodeType == type);
            List<Node> removable = free.Where(n => n.nodeType == type).ToList();
            for (; have > exact && removable.Count > 0; have--)
                TakeRandom(removable).nodeType = NodeType.MinorEnemy;
            List<Node> fights = free.Where(n => n.nodeType == NodeType.MinorEnemy && n.point.y >= minLayer).ToList();
            for (; have < exact && fights.Count > 0; have++)
                TakeRandom(fights).nodeType = type;
        }

        private static Node TakeRandom(List<Node> nodes)
        {
            int index = RangeInt(0, nodes.Count);
            Node node = nodes[index];
            nodes.RemoveAt(index);
            return node;
        }

        private static List<int> PickColumns(int width, int count)
        {
            var columns = Enumerable.Range(0, width).ToList();
            var picked = new List<int>();
            for (int i = 0; i < Mathf.Clamp(count, 1, width); i++)
            {
                int index = RangeInt(0, columns.Count);
                picked.Add(columns[index]);
                columns.RemoveAt(index);
            }
            picked.Sort();
            return picked;
        }

        private static int Roll(IntMinMax range) => RangeInt(range.min, range.max + 1);

        /// <summary>A whole number from min up to but not including maxExclusive.</summary>
        private static int RangeInt(int min, int maxExclusive)
        {
            return Mathf.Clamp(min + Mathf.FloorToInt(Random.value * (maxExclusive - min)), min, Mathf.Max(min, maxExclusive - 1));
        }

        private static float Range(float min, float max) => min + Random.value * (max - min);
    }
}
