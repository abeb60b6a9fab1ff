using MoonSharp.Interpreter;

/// <summary>
/// The status handed to its own Lua hooks: its hooks, applier and variables, plus every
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

    public void registerHook(string hookName) => instance.RegisterLuaHook(hookName);

    public BattleUnitLua getApplier() => BattleUnitLua.For(instance.Applier);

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
}
