using UnityEngine;

/// <summary>
/// Sets up the Field scene when it loads: hands the floor its layout and the current room's
/// objects, and puts the player on the room's entry cell. Bootstrap waits for IsReady before
/// handing the run over to the field.
/// </summary>
public class FieldSceneLoader : MonoBehaviour
{
    public static FieldSceneLoader Instance { get; private set; }

    public bool IsReady { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    private void Start()
    {
        ExpeditionState state = ExpeditionState.Instance;
        // A one-shot entry override (set by a script) wins over the floor's entry.
        Vector2Int start = state.TryConsumeRoomEntryOverride(out Vector2Int cell) ? cell : state.generatedMap.entry;
        FloorController.Instance.Build(state.generatedMap, start);
        RoomHeader room = string.IsNullOrEmpty(state.currentRoom) ? null : GameDatabase.Instance.GetRoom(state.currentRoom);
        if (room != null)
            FloorController.Instance.roomObjects.AddRange(room.Json.objects);
        var player = FindObjectOfType<RoomPlayerController>();
        if (player != null)
            player.transform.position = new Vector3(start.x, start.y, 0f);
        IsReady = true;
    }
}
