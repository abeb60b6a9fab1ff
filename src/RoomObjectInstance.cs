using System;

/// <summary>
/// Something placed in a field room: a field object, or an enemy formation walking the room, at a
/// cell. Its hooks and movement come from the entry named by id.
/// </summary>
[Serializable]
public class RoomObjectInstance
{
    /// <summary>The field object id, or the formation id when isFormation is set.</summary>
    public string id;
    public int x;
    public int y;
    public bool isFormation;
}
