using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// The field room the player walks: its tilemaps, the objects placed in it, which cells can be
/// entered and how many steps the player has taken on this floor.
/// </summary>
public class FloorController : MonoBehaviour
{
    public static FloorController Instance { get; private set; }

    public Tilemap groundTilemap;
    public Tilemap collisionTilemap;
    public TileBase floorTile;
    public TileBase wallTile;
    public List<Tilemap> collisionTilemaps = new List<Tilemap>();
    /// <summary>Cells per second.</summary>
    public float movementSpeed = 6f;
    public List<RoomObjectInstance> roomObjects = new List<RoomObjectInstance>();
    public int stepCount;

    private SimpleMapGenerator.GeneratedMap layout;
    private Vector2Int playerCell;
    /// <summary>Every room but the floor's last has an exit, the one gap in its walls.</summary>
    private bool hasExit;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Takes the room layout and where the player starts, and paints it: ground under every cell
    /// (the room's bounds, past which a step leaves it), walls on the collision map. The floor's step
    /// count carries on.
    /// </summary>
    public void Build(SimpleMapGenerator.GeneratedMap map, Vector2Int playerStart)
    {
        layout = map;
        playerCell = playerStart;
        Floor floor = ExpeditionState.Instance?.currentFloor;
        hasExit = floor != null && floor.currentRoomIndex + 1 < floor.exitPoints.Count;
        stepCount = ExpeditionState.Instance != null ? ExpeditionState.Instance.floorStepCount : 0;
        for (int y = 0; y < map.height; y++)
        {
            for (int x = 0; x < map.width; x++)
            {
                groundTilemap.SetTile(new Vector3Int(x, y, 0), floorTile);
                if (!map.IsWalkable(x, y))
                    collisionTilemap.SetTile(new Vector3Int(x, y, 0), wallTile);
            }
        }
    }

    /// <summary>Whether the player can step onto the cell.</summary>
    public bool IsCellWalkable(int x, int y) => IsCellWalkable(x, y, null, false);

    /// <summary>
    /// Whether the cell can be entered. For the player (nothing ignored) walls and field objects
    /// block, while formations can be walked into (their onPlayerCollide runs), and past the room's
    /// edge is open where it has an exit, since only the exit leads there. For a moving object
    /// (ignored holds the object itself) every other object blocks, and only a formation may step
    /// onto the player.
    /// </summary>
    public bool IsCellWalkable(int x, int y, HashSet<RoomObjectInstance> ignored, bool ignoreIsFormation)
    {
        bool outside = layout != null && (x < 0 || y < 0 || x >= layout.width || y >= layout.height);
        if (layout != null && !layout.IsWalkable(x, y) && !(outside && hasExit && ignored == null))
            return false;
        bool objectMoving = ignored != null;
        if (objectMoving && !ignoreIsFormation && playerCell.x == x && playerCell.y == y)
            return false;
        foreach (RoomObjectInstance other in roomObjects)
        {
            if (other.x != x || other.y != y || (objectMoving && ignored.Contains(other)))
                continue;
            if (objectMoving || !other.isFormation)
                return false;
        }
        return true;
    }

    /// <summary>Counts a step the player has committed to, shows the new count and moves the formations.</summary>
    public void OnPlayerStep(Vector2Int cell)
    {
        playerCell = cell;
        stepCount++;
        if (ExpeditionState.Instance != null)
            ExpeditionState.Instance.floorStepCount = stepCount;
        StepCounterUI.UpdateAllDisplays(stepCount);
        MoveFormations();
    }

    /// <summary>
    /// Each formation whose entry names a field movement takes one step, to the cell its movement
    /// gives for the player's new cell. A formation whose movement is missing stays where it is.
    /// </summary>
    private void MoveFormations()
    {
        foreach (RoomObjectInstance obj in roomObjects)
        {
            string movementId = obj.isFormation ? GameDatabase.Instance.GetFormation(obj.id)?.Json.fieldMovement : null;
            MovementHeader movement = string.IsNullOrEmpty(movementId) ? null : GameDatabase.Instance.GetMovement(movementId);
            if (movement != null)
                (obj.x, obj.y) = new FieldMovementLua(movement).InvokeGetNextCell(obj, playerCell.x, playerCell.y);
        }
    }
}
