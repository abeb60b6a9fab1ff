using System;
using System.Collections.Generic;

/// <summary>
/// A field room: the objects placed in it, and the battle background of fights started in it
/// unless the formation names one.
/// </summary>
[Serializable]
public class RoomJson : BaseJson
{
    public string battleBackground;
    public List<RoomObjectInstance> objects = new List<RoomObjectInstance>();
}
