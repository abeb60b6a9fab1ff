// Stand-in for Unity's Vector3Int: an integer tilemap cell.
namespace UnityEngine
{
    public struct Vector3Int
    {
        public int x { get; set; }
        public int y { get; set; }
        public int z { get; set; }

        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }
}
