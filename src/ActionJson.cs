using System;

/// <summary>
/// An ability's card; what it does is its Lua file's onExecute.
/// </summary>
[Serializable]
public class ActionJson : BaseJson
{
    /// <summary>Name of an ActionType, e.g. "Spell".</summary>
    public string type;
    /// <summary>Name of a TargetingRule, e.g. "Enemy".</summary>
    public string targeting;
    public int power;
    /// <summary>Readiness spent to act; negative means the default of 100.</summary>
    public int rpCost;
    public int cooldown;
    public bool oncePerBattle;
    /// <summary>The caster steps forward to act.</summary>
    public bool stepForward;
    /// <summary>Acting ends the caster's defending stance.</summary>
    public bool stopDefend;
    public bool hideFromActionScreen;
    /// <summary>Never drawn as a new hero's starting sigil.</summary>
    public bool disableLearnStart;
}
