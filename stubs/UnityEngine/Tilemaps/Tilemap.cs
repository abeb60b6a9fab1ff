// Stand-in for Unity's Tilemap: its tiles come from scene files, and headless there are none (nothing
// places a tile), so no cell holds one and cellBounds is the empty box at the origin. Draws nothing.
namespace UnityEngine.Tilemaps
{
    public class Tilemap : GridLayout
    {
        public bool HasTile(Vector3Int position) => false;

        public BoundsInt cellBounds => new BoundsInt(new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 0));
    }
}
