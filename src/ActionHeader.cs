using System;
using MoonSharp.Interpreter;

/// <summary>
/// A loaded ability: its card plus the hooks its Lua table defines (onExecute, getChargeTime,
/// beforeCharge, onCanCast) and the sounds it names.
/// </summary>
public class ActionHeader : BaseHeader<ActionJson>, IActionSource
{
    public ActionType Type { get; }
    public TargetingRule Targeting { get; }

    public DynValue OnExecute => Entry("onExecute");
    public DynValue GetChargeTime => Entry("getChargeTime");
    public DynValue BeforeCharge => Entry("beforeCharge");
    public DynValue OnCanCast => Entry("onCanCast");
    /// <summary>The table's sounds entry, e.g. { cast = "battle/fireball", hit = "battle/fire_hit" }.</summary>
    public DynValue Sounds => Table.Get("sounds");

    /// <summary>
    /// A card whose type or targeting names no known value throws, and the database logs and skips
    /// it.
    /// </summary>
    public ActionHeader(ActionJson json, Script script, Table table) : base(json, script, table)
    {
        Type = Enum.Parse<ActionType>(json.type, true);
        Targeting = Enum.Parse<TargetingRule>(json.targeting, true);
    }
}
