using System;

/// <summary>
/// A status effect; its Lua file holds the hooks, the card how it stacks and shows.
/// </summary>
[Serializable]
public class StatusJson : BaseJson
{
    /// <summary>Grouping for tutorial tips and icons, e.g. "debuff".</summary>
    public string category;
    public bool hidden;
    public bool isCrowdControl;
    /// <summary>Each applier keeps its own instance on the target.</summary>
    public bool perApplier;
    /// <summary>Removed when the unit that applied it dies.</summary>
    public bool removalOnApplierDeath;
    public bool showCombatText;
    public bool showDurationBar;
    /// <summary>Repeated applications last shorter (crowd-control resistance).</summary>
    public bool usesDiminishingReturns;
}
