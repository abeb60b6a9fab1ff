// Stand-in for Unity's TileBase and Tile: a tile asset set on a Tilemap cell; headless it is blank art.
namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject
    {
    }

    public class Tile : TileBase
    {
    }
}
