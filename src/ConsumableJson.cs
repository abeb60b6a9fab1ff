using System;

/// <summary>
/// A usable item. Its Lua file holds the effect; the card says how it is targeted in battle.
/// </summary>
[Serializable]
public class ConsumableJson : ItemJson
{
    public string targeting;
    public bool stepForward;
    public bool stopDefend;
}
