using System;
using System.Collections.Generic;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// One stop of the map's graph: its grid point (x = column, y = layer), its kind, the blueprint
    /// it is drawn with, where it sits on screen, and its links to the layers before and after.
    /// </summary>
    [Serializable]
    public class Node
    {
        public Vector2Int point;
        public NodeType nodeType;
        public string blueprintName;
        public Vector2 position;
        public List<Vector2Int> incoming = new List<Vector2Int>();
        public List<Vector2Int> outgoing = new List<Vector2Int>();

        public Node(NodeType nodeType, string blueprintName, Vector2Int point)
        {
            this.nodeType = nodeType;
            this.blueprintName = blueprintName;
            this.point = point;
        }
    }
}
