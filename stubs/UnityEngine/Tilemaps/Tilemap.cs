// Stand-in for Unity's Tilemap: the set of cells holding a tile; cellBounds spans them (empty when
// there are none). Draws nothing.
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public class TileBase : ScriptableObject
    {
    }

    public class Tilemap : GridLayout
    {
        private readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();

        public bool HasTile(Vector3Int position) => tiles.ContainsKey(position);

        /// <summary>A null tile clears the cell.</summary>
        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) tiles.Remove(position);
            else tiles[position] = tile;
        }

        public BoundsInt cellBounds
        {
            get
            {
                if (tiles.Count == 0) return new BoundsInt(new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 0));
                int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
                int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
                foreach (var p in tiles.Keys)
                {
                    minX = Mathf.Min(minX, p.x); minY = Mathf.Min(minY, p.y); minZ = Mathf.Min(minZ, p.z);
                    maxX = Mathf.Max(maxX, p.x); maxY = Mathf.Max(maxY, p.y); maxZ = Mathf.Max(maxZ, p.z);
                }
                return new BoundsInt(new Vector3Int(minX, minY, minZ), new Vector3Int(maxX - minX + 1, maxY - minY + 1, maxZ - minZ + 1));
            }
        }
    }
}
