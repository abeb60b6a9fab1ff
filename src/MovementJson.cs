using System;

/// <summary>
/// A field movement pattern; the behaviour is its Lua file's GetNextCell.
/// </summary>
[Serializable]
public class MovementJson : BaseJson
{
}
