using MoonSharp.Interpreter;

/// <summary>
/// What an action instance is made from: an ability or a consumable. Battle code reads the
/// targeting, the type and the Lua entry points through this, whichever kind it is.
/// </summary>
public interface IActionSource
{
    string Id { get; }
    ActionJson Json { get; }
    ActionType Type { get; }
    TargetingRule Targeting { get; }
    DynValue OnExecute { get; }
    DynValue GetChargeTime { get; }
    DynValue BeforeCharge { get; }
    DynValue OnCanCast { get; }
}
