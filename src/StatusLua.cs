using MoonSharp.Interpreter;

/// <summary>
/// The status handed to its own Lua hooks: its turns, applier, target and variables, plus every
/// battle helper (hitAttempt, heal, applyStatus, ...) a status effect acts through.
/// </summary>
[MoonSharpUserData]
public class StatusLua : BattleLua
{
    private readonly StatusInstance instance;

    public StatusLua(StatusInstance statusInstance)
    {
        instance = statusInstance;
        script = statusInstance.Header.Script;
    }

    /// <summary>Hidden statuses give no source, keeping their name out of the battle log.</summary>
    internal override string LogSource => instance.Header.Json.hidden ? null : instance.Header.Json.displayName;

    public string getId() => instance.Header.Json.id;

    public string getName() => instance.Header.Json.displayName;

    /// <summary>Turns left, or nil for a status that lasts until removed.</summary>
    public DynValue getRemainingTurns() =>
        instance.RemainingTurns.HasValue ? DynValue.NewNumber(instance.RemainingTurns.Value) : DynValue.Nil;

    public void setRemainingTurns(int turns) => instance.RemainingTurns = turns;

    /// <summary>Turns the refreshed instance this one replaced still had left.</summary>
    public int getReplacedStacks() => instance.ReplacedStacks;

    public void registerHook(string hookName) => instance.RegisterLuaHook(hookName);

    public BattleUnitLua getApplier() => BattleUnitLua.For(instance.Applier);

    public BattleUnitLua getTarget() => BattleUnitLua.For(instance.Target);

    /// <summary>
    /// Ends this status on its target through the battle path (expire hook, log), so the script
    /// waits for it. Does nothing outside battle or once removal has started.
    /// </summary>
    public DynValue remove()
    {
        if (instance.Target == null) return DynValue.Nil;
        var co = instance.Target.member.BattleRemoveStatus(instance, instance.Target);
        return DynValue.NewYieldReq(new[] { DynValue.FromObject(script, co) });
    }

    public void SetStatusBattleVar(string key, DynValue value) => instance.battleVariables[key] = value;

    public DynValue GetStatusBattleVar(string key) =>
        instance.battleVariables.TryGetValue(key, out var value) ? value : DynValue.Nil;

    public void SetStatusPersistentVar(string key, DynValue value) => instance.persistentVariables[key] = value;

    public DynValue GetStatusPersistentVar(string key) =>
        instance.persistentVariables.TryGetValue(key, out var value) ? value : DynValue.Nil;
}
