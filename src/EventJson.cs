using System;

/// <summary>
/// A map event; what it shows and does is its Lua file.
/// </summary>
[Serializable]
public class EventJson : BaseJson
{
}
