using System;

/// <summary>
/// A field room; fights started in it use its battle background unless the formation names one.
/// </summary>
[Serializable]
public class RoomJson : BaseJson
{
    public string battleBackground;
}
