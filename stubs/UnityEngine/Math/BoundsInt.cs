// Stand-in for Unity's BoundsInt: an integer cell box (a tilemap's used area), min inclusive, max exclusive.
namespace UnityEngine
{
    public struct BoundsInt
    {
        public Vector3Int position { get; set; }
        public Vector3Int size { get; set; }

        public BoundsInt(Vector3Int position, Vector3Int size) { this.position = position; this.size = size; }

        public bool Contains(Vector3Int p) =>
            p.x >= position.x && p.y >= position.y && p.z >= position.z &&
            p.x < position.x + size.x && p.y < position.y + size.y && p.z < position.z + size.z;
    }
}
