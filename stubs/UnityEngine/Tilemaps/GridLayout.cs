// Stand-in for Unity's GridLayout: a rectangular grid of cellSize cells whose cell (0,0) starts at the
// object's origin; maps world points to cells and back through the transform.
namespace UnityEngine.Tilemaps
{
    public class GridLayout : Behaviour
    {
        public Vector3 cellSize { get; } = new Vector3(1f, 1f, 0f);

        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            Vector3 local = transform.InverseTransformPoint(worldPosition);
            return new Vector3Int(Mathf.FloorToInt(local.x / cellSize.x), Mathf.FloorToInt(local.y / cellSize.y), 0);
        }

        public Vector3 GetCellCenterWorld(Vector3Int position) =>
            transform.TransformPoint(new Vector3((position.x + 0.5f) * cellSize.x, (position.y + 0.5f) * cellSize.y, position.z * cellSize.z));
    }
}
