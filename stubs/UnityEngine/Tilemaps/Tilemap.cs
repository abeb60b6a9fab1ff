// Stand-in for Unity's Tilemap: holds the tiles code sets on it (headless, no scene file places any);
// cellBounds is the box around them, the empty box at the origin while there are none. Draws nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Tilemaps
{
    public class Tilemap : GridLayout
    {
        readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) tiles.Remove(position);
            else tiles[position] = tile;
        }

        public bool HasTile(Vector3Int position) => tiles.ContainsKey(position);

        public BoundsInt cellBounds
        {
            get
            {
                if (tiles.Count == 0) return new BoundsInt(new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 0));
                var min = new Vector3Int(tiles.Keys.Min(p => p.x), tiles.Keys.Min(p => p.y), tiles.Keys.Min(p => p.z));
                return new BoundsInt(min, new Vector3Int(tiles.Keys.Max(p => p.x) + 1 - min.x,
                    tiles.Keys.Max(p => p.y) + 1 - min.y, tiles.Keys.Max(p => p.z) + 1 - min.z));
            }
        }
    }
}
