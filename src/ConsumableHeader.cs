using System;
using MoonSharp.Interpreter;

/// <summary>
/// A loaded consumable: used in battle it acts like an ability through its table's onExecute.
/// </summary>
public class ConsumableHeader : BaseHeader<ConsumableJson>, IActionSource
{
    /// <summary>Using an item counts as a combat art, not a spell.</summary>
    public ActionType Type => ActionType.CombatArt;
    public TargetingRule Targeting { get; }

    public DynValue OnExecute => Entry("onExecute");
    public DynValue GetChargeTime => Entry("getChargeTime");
    public DynValue BeforeCharge => Entry("beforeCharge");
    public DynValue OnCanCast => Entry("onCanCast");

    /// <summary>Only items with a battle effect are offered in battle.</summary>
    public bool HasBattleEffect => OnExecute?.Type == DataType.Function;

    /// <summary>A consumable has no ability card.</summary>
    ActionJson IActionSource.Json => null;

    public ConsumableHeader(ConsumableJson json, Script script, Table table) : base(json, script, table)
    {
        Targeting = Enum.Parse<TargetingRule>(json.targeting, true);
    }
}
