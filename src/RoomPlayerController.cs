using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

[RequireComponent(typeof(SpriteAnimator))]
public class RoomPlayerController : MonoBehaviour
{
    [Header("Appearance")]
    [Tooltip("Job ID, e.g. \"warrior\", \"thief\" (auto-updated to your current leader)")]
    public string jobId = "warrior"; 

    [Header("Collision")]
    [Tooltip("Tilemap containing your blocking tiles (e.g. walls)")]
    public Tilemap collisionTilemap;
    /// <summary>
    /// Each step is checked against every map in this list. The single collisionTilemap is used for
    /// cell conversion and for alignment.
    /// </summary>
    public List<Tilemap> collisionTilemaps = new List<Tilemap>();
    /// <summary>
    /// Static, so it affects every player controller. It skips both the tile check and the
    /// walkability check.
    /// </summary>
    public static bool IgnoreCollisions;

    public SpriteAnimator animator;
    /// <summary>
    /// Also blocks new input in Update, so only one move or interaction runs at a time.
    /// </summary>
    public bool isMoving = false; // True while a move or interaction is in flight.
    private string _lastLeaderJobId;

    private Facing _facing = Facing.Down;
    private SpriteRenderer _sr;
    private bool _alignedToCellBottom = false;

    void Awake()
    {
        // An animator set in the inspector is kept. The ?? operator bypasses Unity's
        // destroyed-object null check, so only a true null falls back.
        animator = animator ?? GetComponent<SpriteAnimator>();
        _sr = animator.GetComponent<SpriteRenderer>();

        RefreshAppearance();
        SnapToIdleFrame();

        // Auto-grab or seed the collision-tilemaps list.
        if (FloorController.Instance != null)
        {
            if (collisionTilemap == null)
                collisionTilemap = FloorController.Instance.collisionTilemap;

            // The list is filled only while empty. A list set in the inspector is never merged
            // with the floor's maps.
            if (collisionTilemaps.Count == 0)
                collisionTilemaps.AddRange(FloorController.Instance.collisionTilemaps);

            if (collisionTilemaps.Count == 0 && collisionTilemap != null)
                collisionTilemaps.Add(collisionTilemap);
        }

        AlignToCellBottomIfNeeded();
    }

    void Update()
    {
        // Re-grab in case multiple maps build.
        if (FloorController.Instance != null)
        {
            if (collisionTilemap == null)
                collisionTilemap = FloorController.Instance.collisionTilemap;

            if (collisionTilemaps.Count == 0)
                collisionTilemaps.AddRange(FloorController.Instance.collisionTilemaps);

            if (collisionTilemaps.Count == 0 && collisionTilemap != null)
                collisionTilemaps.Add(collisionTilemap);
        }

        // One-time deferred alignment - runs once after the tilemap is built.
        AlignToCellBottomIfNeeded();

        // Track the leader's current job - recruiting, or failing, changes it.
        RefreshAppearanceIfNeeded();

        // Movement and confirm are read only when no menu, transition or console is open.
        bool fieldMenuClosed = FieldMenu.Instance == null || !FieldMenu.Instance.isActiveAndEnabled;
        bool recruitClosed = RecruitSlayMenuController.Instance == null || !RecruitSlayMenuController.Instance.IsShowing;
        bool shopClosed = ShopMenu.Instance == null || !ShopMenu.Instance.IsShowing;

        if (!isMoving && fieldMenuClosed && recruitClosed && shopClosed &&
            (TransitionManager.Instance == null || !TransitionManager.Instance.InTransition) &&
            (DebugConsole.Instance == null || !DebugConsole.Instance.isOpen))
        {

            // GetAxisRaw has no smoothing, but a game-pad stick can give a fraction, so each axis is
            // rounded to -1, 0 or 1 and each step is exactly one cell.
            var input = new Vector2(Mathf.Round(Input.GetAxisRaw("Horizontal")), Mathf.Round(Input.GetAxisRaw("Vertical")));

            // No diagonal movement: if horizontal input exists, the player always faces horizontally, ignoring vertical input.
            if (input.x != 0)
                input.y = 0;

            // If we move, start the MoveCoroutine
            if (input != Vector2.zero)
            {
                // The coroutine sets isMoving on its first line, before the next Update, so the
                // step cannot be started twice.
                StartCoroutine(MoveCoroutine(input));
            }
            else
            {
                // Idle to the standard facing frame for the job.
                SnapToIdleFrame();

                // React to confirm if the player isn't moving.
                if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm))
                    StartCoroutine(InteractCoroutine());
            }
        }
    }

    /// <summary>Rebuilds the sprite map if the leader's job changed since last check.</summary>
    private void RefreshAppearanceIfNeeded()
    {
        Party party = ExpeditionState.Instance?.party;
        // An empty party keeps the current sprites and leaves _lastLeaderJobId unchanged.
        if (party == null || party.PartyMembers.Count == 0) return;

        string leaderJob = party.PartyMembers[0].currentJob.jobId;
        // The sprite map is rebuilt only when the leader's job changes, not every frame.
        if (leaderJob == _lastLeaderJobId) return;

        jobId = leaderJob;
        RefreshAppearance();
        SnapToIdleFrame();
    }

    /// <summary>Rebuilds the per-frame sprite map for the current jobId.</summary>
    private void RefreshAppearance()
    {
        _lastLeaderJobId = jobId;

        var fieldSprites = SpriteSheetLibrary.GetFieldSpritesForJob(jobId);
        var clips = SpriteSheetLibrary.GetSharedFieldClips();
        animator.Initialize(fieldSprites, clips);
    }

    /// <summary>Swaps to the standard walk-frame for the current facing.</summary>
    private void SnapToIdleFrame()
    {
        // The idle pose is the first frame of the walk clip for the current facing, for example
        // walk_left.
        string idleClip = "walk_" + _facing.ToString().ToLower();
        animator.Stop();
        var frame = animator.GetFirstFrameOf(idleClip);
        if (frame != null) _sr.sprite = frame;
    }

    /// <summary>
    /// Faces the requested way without moving.
    /// </summary>
    public void Face(Facing facing)
    {
        _facing = facing;
        SnapToIdleFrame();
    }

    // One-shot floor alignment: lifts the sprite so its feet sit at the bottom of the starting cell.
    private void AlignToCellBottomIfNeeded()
    {
        // Runs only once. Later frames keep the position that was set, even after the sprite
        // changes.
        if (_alignedToCellBottom) return;

        Tilemap grid = collisionTilemap != null
            ? collisionTilemap
            : FloorController.Instance != null
                ? FloorController.Instance.groundTilemap
                : null;

        // Awake may run before the floor has built. Update keeps calling until a grid exists.
        if (grid == null) return; // Retry next frame.

        // Snap to the cell center.
        Vector3Int cell = grid.WorldToCell(transform.position);
        Vector3 cellCenter = grid.GetCellCenterWorld(cell);
        // The floor is half a cell below the center. With a cell height of 1 and a center y of
        // 3.5, floorY is 3.
        float floorY = cellCenter.y - grid.cellSize.y * 0.5f;

        // Measure sprite bottom-vs-pivot; fall back to assumed half-height if renderer isn't ready.
        transform.position = cellCenter;
        if (_sr != null && _sr.sprite != null)
        {
            float spriteBottom = _sr.bounds.min.y;
            // The lift is measured after moving to the cell center, because bounds follow the
            // transform.
            float lift = floorY - spriteBottom;
            transform.position += new Vector3(0f, lift, 0f);
        }
        else
        {
            // Fallback: place the pivot on the cell's floor.
            transform.position = cellCenter - new Vector3(0f, grid.cellSize.y * 0.5f, 0f);
        }

        _alignedToCellBottom = true;
    }

    // The core logic. It moves, changes animation, and ends.
    IEnumerator MoveCoroutine(Vector2 dir)
    {
        isMoving = true;

        // Set direction and snap to the matching clip.
        if (dir.y > 0)
            _facing = Facing.Up;
        else if (dir.y < 0)
            _facing = Facing.Down;
        else if (dir.x < 0)
            _facing = Facing.Left;
        else
            _facing = Facing.Right;

        string moveClip = "walk_" + _facing.ToString().ToLower();
        var clipInfo = animator.GetClip(moveClip);

        // Step duration comes from the floor's movement speed.
        float duration = 1f / FloorController.Instance.movementSpeed;
        if (clipInfo != null)
        {
            animator.Play(moveClip, 1f);
        }
        else
        {
            animator.Play(moveClip, 1f);
        }

        // Movement Logic
        Vector3 start = transform.position;
        // One world unit per step. This matches a cell size of 1, which the rounding fallbacks
        // below also assume.
        Vector3 end = start + (Vector3)dir;

        // Taken before moving, because the exit test below compares the cell the step left from.
        Vector3Int startCell = collisionTilemap != null ? collisionTilemap.WorldToCell(start) : new Vector3Int(Mathf.RoundToInt(start.x), Mathf.RoundToInt(start.y), 0);

        // Collision Check
        if (!IgnoreCollisions)
        {
            bool blocked = false;
            foreach (var tm in collisionTilemaps)
            {
                if (tm != null && tm.HasTile(tm.WorldToCell(end))) { blocked = true; break; }
            }
            // A blocked step still turns the player to face the wall, because _facing was already
            // set.
            if (blocked)
            {
                isMoving = false;
                SnapToIdleFrame();
                yield break;
            }
        }

        Vector3Int endCell = collisionTilemap != null ? collisionTilemap.WorldToCell(end) : new Vector3Int(Mathf.RoundToInt(end.x), Mathf.RoundToInt(end.y), 0);

        // Tile walkability — unwalkable cells stop the player here.
        if (!IgnoreCollisions && !FloorController.Instance.IsCellWalkable(endCell.x, endCell.y))
        {
            isMoving = false;
            SnapToIdleFrame();
            yield break;
        }

        // The step is committed; tell the floor before the move plays out.
        FloorController.Instance.OnPlayerStep(new Vector2Int(endCell.x, endCell.y));

        float t = 0;
        while (t < duration)
        {
            t += Time.deltaTime;
            transform.position = Vector3.Lerp(start, end, t / duration);
            yield return null;
        }
        // Snapped to the end so frame timing cannot leave the player slightly off the grid.
        transform.position = end;

        // Find any RoomObject at the destination.
        var step = FloorController.Instance.roomObjects
            .FirstOrDefault(o => o.x == endCell.x && o.y == endCell.y);

        // Exit trigger - auto-advance when leaving toward the next map.
        BoundsInt bounds = FloorController.Instance.groundTilemap.cellBounds;

        if (ExpeditionState.Instance.currentFloor != null)
        {
            var f = ExpeditionState.Instance.currentFloor;
            int i = f.currentRoomIndex;

            // The exit for room i is stored at index i + 1. The last room has no entry there, so
            // it has no exit.
            if (i + 1 < f.exitPoints.Count)
            {
                var e = f.exitPoints[i + 1];

                // Leaving happens only when the step goes from the exit cell to a cell outside the
                // ground tilemap's bounds.
                if (startCell.x == e.x &&
                    startCell.y == e.y &&
                    !bounds.Contains(endCell))
                {
                    // Clamped to the last room id, so a list of exit points longer than the list
                    // of rooms cannot index past the end.
                    f.currentRoomIndex = Mathf.Min(f.currentRoomIndex + 1, f.roomIds.Count - 1);
                    ExpeditionState.Instance.currentRoom = f.roomIds[f.currentRoomIndex];
                    GameFlowController.Instance.EnterField(f.roomIds[f.currentRoomIndex]);
                    // isMoving stays true here. The player object is not expected to take input
                    // again after entering the next field.
                    yield break;
                }
            }
        }

        // Walk-step trigger - returns to facing-based idle once done.
        if (step != null)
        {
            // Movement stays locked while the hook runs, so a hook that waits or shows dialog
            // cannot be walked out of.
            isMoving = true;
            yield return StartCoroutine(LuaRoomObjectHooks.RunHookCoroutine(step, "onPlayerCollide"));
            isMoving = false;
            SnapToIdleFrame();
            yield break;
        }

        isMoving = false;
    }

    IEnumerator InteractCoroutine()
    {
        isMoving = true;

        Vector3Int cellPos = collisionTilemap != null ? collisionTilemap.WorldToCell(transform.position) : new Vector3Int(Mathf.RoundToInt(transform.position.x), Mathf.RoundToInt(transform.position.y), 0);
        int targetX = cellPos.x;
        int targetY = cellPos.y;

        // The target is the cell next to the player in the direction it faces, for example cell
        // (5,5) facing Left targets (4,5).
        switch (_facing)
        {
            case Facing.Up: targetY += 1; break;
            case Facing.Down: targetY -= 1; break;
            case Facing.Left: targetX -= 1; break;
            case Facing.Right: targetX += 1; break;
        }

        // Find any RoomObject in the cell planted in front of the player.
        var target = FloorController.Instance.roomObjects
            .FirstOrDefault(o => o.x == targetX && o.y == targetY);

        if (target != null)
        {

            yield return StartCoroutine(LuaRoomObjectHooks.RunHookCoroutine(target, "onInteract"));

        }

        // Also reached when nothing is found, which unlocks movement on the next frame.
        isMoving = false;
    }
}
