using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// One act's map: its nodes, the points the player has visited in order (the last one is where
    /// the player stands), and the boss rolled for it. The run keeps it in ExpeditionState and the
    /// save stores it, so a resumed run gets the same layout and position.
    /// </summary>
    [Serializable]
    public class Map
    {
        public string configName;
        public string bossNodeName;
        public List<Node> nodes;
        public List<Vector2Int> path;
        /// <summary>
        /// Rolled with the layout, so the boss icon and the boss fight agree and a seed repeats it.
        /// </summary>
        public string bossFormationId;

        public Map(string configName, string bossNodeName, List<Node> nodes, List<Vector2Int> path)
        {
            this.configName = configName;
            this.bossNodeName = bossNodeName;
            this.nodes = nodes;
            this.path = path;
        }

        public Node GetBossNode()
        {
            return nodes.FirstOrDefault(n => n.nodeType == NodeType.Boss);
        }

        public Node GetNode(Vector2Int point)
        {
            return nodes.FirstOrDefault(n => n.point == point);
        }
    }
}
