using System.Collections.Generic;
using MoonSharp.Interpreter;

/// <summary>
/// One status on one member: its definition, how many turns are left and who applied it to whom.
/// The Lua hooks it answers are registered per instance (from its onBattleApply or onFieldApply),
/// so every application starts with none.
/// </summary>
public class StatusInstance
{
    public StatusHeader Header;

    /// <summary>
    /// Turns left; null means the status lasts until removed. Counts down at the end of the holder's
    /// turn, and the status expires at 0.
    /// </summary>
    public int? RemainingTurns;

    /// <summary>Key under which the holder stores it: the id, or id#applier for per-applier statuses.</summary>
    public string Key;

    /// <summary>Set once removal starts, so the expire hook runs only once.</summary>
    public bool IsExpiring;

    /// <summary>Turns the instance it replaced still had left when it was refreshed.</summary>
    public int ReplacedStacks;

    public BattleUnit Applier;
    public BattleUnit Target;

    public Dictionary<string, DynValue> battleVariables = new Dictionary<string, DynValue>();
    public Dictionary<string, DynValue> persistentVariables = new Dictionary<string, DynValue>();

    private readonly HashSet<string> registeredLuaHooks = new HashSet<string>();

    /// <summary>
    /// Starts with the duration the status's Lua table gives as "duration" (a number of turns);
    /// without one the status lasts until removed.
    /// </summary>
    public StatusInstance(StatusHeader header)
    {
        Header = header;
        DynValue duration = header?.Table?.Get("duration");
        if (duration != null && duration.Type == DataType.Number)
            RemainingTurns = (int)duration.Number;
    }

    /// <summary>Hook names are stored lower-cased, so checks ignore case.</summary>
    public void RegisterLuaHook(string hookName) => registeredLuaHooks.Add(hookName.ToLowerInvariant());

    public bool IsHookRegistered(string hookName) => registeredLuaHooks.Contains(hookName.ToLowerInvariant());
}
