using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One floor of the field crawl: its rooms in order, the room the player is in, and the exit cells.
/// exitPoints[0] is where the player enters the first room; the exit of room i is exitPoints[i + 1],
/// so the last room has none.
/// </summary>
[Serializable]
public class Floor
{
    public List<string> roomIds = new List<string>();
    public List<Vector2Int> exitPoints = new List<Vector2Int>();
    public int currentRoomIndex;
}
