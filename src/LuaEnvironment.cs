using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// The one place Lua is set up: every script the game runs comes from CreateConfiguredScript, so
/// all of them share the same modules, globals and registered wrapper types; and the rules script
/// (Data/System/core.lua, which defines the global table "core") lives here as CoreScript.
/// </summary>
public class LuaEnvironment
{
    private const string CoreScriptPath = "Data/System/core.lua";

    private static LuaEnvironment instance;

    /// <summary>
    /// Created on first use, so touching it before any database loads makes sure the wrapper types
    /// are registered and the rules script is loaded.
    /// </summary>
    public static LuaEnvironment Instance => instance ??= new LuaEnvironment();

    /// <summary>The rules script: its global "core" holds the combat, levelling and party rules and hooks.</summary>
    public Script CoreScript { get; private set; }

    /// <summary>
    /// Runs before any script is made: every [MoonSharpUserData] type becomes userdata, and so do
    /// the member wrappers that inherit the mark without carrying it; a yielded C# coroutine or resume token stays userdata so LuaExecutor can wait
    /// on it.
    /// </summary>
    static LuaEnvironment()
    {
        UserData.RegisterAssembly(typeof(LuaEnvironment).Assembly);
        UserData.RegisterType<PartyMemberLua>();
        UserData.RegisterType<EnemyMemberLua>();
        UserData.RegisterType<ResumeToken>();
        UserData.RegisterType<IEnumerator>();
    }

    private LuaEnvironment()
    {
        ReloadCoreScript();
    }

    /// <summary>
    /// Loads core.lua into a fresh configured script; a missing or broken file is logged and leaves
    /// a script without the "core" table.
    /// </summary>
    public void ReloadCoreScript()
    {
        CoreScript = CreateConfiguredScript();
        string path = Path.Combine(Application.streamingAssetsPath, CoreScriptPath);
        if (!File.Exists(path))
        {
            Debug.LogError($"[LuaEnvironment] Rules script not found at {path}");
            return;
        }
        try
        {
            CoreScript.DoString(File.ReadAllText(path), null, "core.lua");
            CoreScript.Globals["__name"] = "core.lua";
        }
        catch (InterpreterException e)
        {
            Debug.LogError($"[LuaEnvironment] core.lua failed to load: {e.DecoratedMessage}");
        }
    }

    /// <summary>
    /// A sandboxed script (no file or OS access, coroutines on) whose print goes to the log, with
    /// the globals every game script may use: RNG (the expedition's random streams) and Sound.play(id),
    /// which plays a sound and returns false for an unknown id.
    /// </summary>
    public static Script CreateConfiguredScript()
    {
        var script = new Script(CoreModules.Preset_SoftSandbox);
        script.Options.DebugPrint = s => Debug.Log("[Lua] " + s);
        script.Globals["RNG"] = new LuaRNG();

        var sound = new Table(script);
        sound["play"] = DynValue.NewCallback((ctx, args) =>
        {
            string id = args.AsStringUsingMeta(ctx, 0, "Sound.play");
            if (SoundLibrary.Get(id) == null) return DynValue.False;
            SoundPlayer.Play(id, 1f, 1f);
            return DynValue.True;
        });
        script.Globals["Sound"] = sound;
        return script;
    }

    /// <summary>The core table's function of that name, or Nil when the rules script lacks it.</summary>
    public static DynValue CoreFunction(string name)
    {
        DynValue core = Instance.CoreScript.Globals.Get("core");
        return core.Type == DataType.Table ? core.Table.Get(name) : DynValue.Nil;
    }

    /// <summary>
    /// Calls a core rule synchronously; Nil when the rule is missing or fails (the error is logged),
    /// so callers fall back to their default.
    /// </summary>
    public static DynValue CallCore(string name, params object[] args)
    {
        DynValue fn = CoreFunction(name);
        if (fn.Type != DataType.Function) return DynValue.Nil;
        return Call(fn, Instance.CoreScript, args);
    }

    /// <summary>Calls fn with the arguments wrapped for Lua; Nil when it raises an error.</summary>
    public static DynValue Call(DynValue fn, Script script, params object[] args)
    {
        try
        {
            return script.Call(fn, args.Select(a => ToLua(script, a)).ToArray());
        }
        catch (InterpreterException e)
        {
            Debug.LogError($"[Lua] {script.Globals.Get("__name").CastToString()}: {e.DecoratedMessage}");
            return DynValue.Nil;
        }
    }

    /// <summary>Runs fn as a Lua coroutine (it may wait on C# coroutines) with the arguments wrapped for Lua.</summary>
    public static IEnumerator Run(DynValue fn, Script script, System.Action<DynValue> onComplete, params object[] args)
    {
        return LuaExecutor.Instance.RunLua(fn, script, onComplete, null, args.Select(a => ToLua(script, a)).ToArray());
    }

    /// <summary>
    /// Game objects become the wrappers scripts know (battle units by side, members by kind,
    /// actions, statuses, passives); anything else converts as MoonSharp does.
    /// </summary>
    public static DynValue ToLua(Script script, object value)
    {
        switch (value)
        {
            case DynValue dv: return dv;
            case BattleUnit unit: return DynValue.FromObject(script, BattleUnitLua.For(unit));
            case PartyMember pm: return DynValue.FromObject(script, new PartyMemberLua(pm));
            case EnemyMember em: return DynValue.FromObject(script, new EnemyMemberLua(em));
            case BaseMember m: return DynValue.FromObject(script, new UnitMemberLua(m));
            case ActionInstance action: return DynValue.FromObject(script, new ActionLua(action));
            case StatusInstance status: return DynValue.FromObject(script, new StatusLua(status));
            case PassiveInstance passive: return DynValue.FromObject(script, new PassiveLua(passive));
            case EquipmentJson equipment: return DynValue.FromObject(script, new EquipmentLua(equipment));
            case ResourceType type: return DynValue.NewString(type.ToString().ToLowerInvariant());
            default: return DynValue.FromObject(script, value);
        }
    }

    /// <summary>
    /// Runs a modifyTargets hook: the targets and the out list go to Lua as tables, which the hook
    /// edits in place; both lists are then refilled from them, so later hooks and the caller see
    /// the edits on the same list objects.
    /// </summary>
    public static IEnumerator RunTargetsHook(DynValue fn, Script script, object self, BattleUnit source,
        List<BattleUnitLua> targets, ActionInstance action, List<BattleUnitLua> modified)
    {
        Table targetTable = ListTable(script, targets);
        Table outTable = ListTable(script, modified);
        yield return Run(fn, script, null, self, source, DynValue.NewTable(targetTable), action, DynValue.NewTable(outTable));
        Refill(targets, targetTable);
        Refill(modified, outTable);
    }

    private static Table ListTable(Script script, List<BattleUnitLua> units)
    {
        var table = new Table(script);
        foreach (var unit in units)
            table.Append(UserData.Create(unit));
        return table;
    }

    private static void Refill(List<BattleUnitLua> units, Table table)
    {
        var edited = table.Values.Select(v => v.ToObject()).OfType<BattleUnitLua>().ToList();
        units.Clear();
        units.AddRange(edited);
    }
}
