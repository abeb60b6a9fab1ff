using System;
using System.Collections;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

/// <summary>
/// Base for script-facing objects; the variable helpers require an active ExpeditionState.
/// </summary>
[MoonSharpUserData]
public abstract class ExpeditionLua
{
    public Script script;

    protected DynValue GetExpeditionPersistentVar(string key)
    {
        // Falls back to the core script when this object has none, so returned DynValues always
        // have an owning script.
        return ExpeditionState.Instance.GetExpeditionVars(key, script ?? LuaEnvironment.Instance.CoreScript);
    }

    protected void SetExpeditionPersistentVar(string key, DynValue value)
    {
        // Only the read needs a script; the write stores the DynValue as given.
        ExpeditionState.Instance.SetExpeditionVars(key, value);
    }

    public DynValue GetExpeditionVar(string key)
    {
        return ExpeditionState.Instance.GetExpeditionVars(key, script ?? LuaEnvironment.Instance.CoreScript);
    }

    public void SetExpeditionVar(string key, DynValue value)
    {
        ExpeditionState.Instance.SetExpeditionVars(key, value);
    }

    /// <summary>
    /// Runs a UI coroutine asynchronously and blocks the Lua thread until it completes.
    /// Returns a ResumeToken that the UI can use to resume the script.
    /// </summary>
    protected DynValue BlockAndReturn<T>(
        Func<Action<T>, IEnumerator> coroutineFactory,
        Func<T, DynValue> resultConverter,
        bool awaitedInline = false)
    {
        // A new token per call, so each blocking request resumes only its own waiting script.
        var token = new ResumeToken();

        Action<T> onComplete = result =>
        {
            // The converter runs on the completion callback, so the Lua value is built only once
            // the UI has produced a result.
            token.TryResume(resultConverter(result));
        };

        var coroutine = coroutineFactory(onComplete);

        // Ordinary presentation runs through the executor's normal queue; an
        // awaited-inline call runs the coroutine via RunAwaited instead.
        if (awaitedInline)
            LuaExecutor.Instance.RunAwaited(coroutine);
        else
            LuaExecutor.Instance.Run(coroutine);

        // The token is created under the core script, not this object's script.
        return DynValue.FromObject(LuaEnvironment.Instance.CoreScript, token);
    }

    // --- Thin wrappers over BlockAndReturn<T> for the coroutine-to-Lua handoff ---
    // Each wrapper fixes the callback type and how its result is converted to a
    // DynValue.

    /// <summary>
    /// Blocks until the coroutine hands back a concrete C# list (units, items, vars);
    /// the list is surfaced to Lua as a userdata. Callers enumerate it from script.
    /// </summary>
    protected DynValue BlockList<T>(Func<Action<List<T>>, IEnumerator> factory)
        => BlockAndReturn<List<T>>(factory,
            list => DynValue.FromObject(LuaEnvironment.Instance.CoreScript, list));

    /// <summary>Blocks until the coroutine hands back a bool (cancel / execute / changed).</summary>
    protected DynValue BlockBool(Func<Action<bool>, IEnumerator> factory, bool awaitedInline = false)
        => BlockAndReturn<bool>(factory, b => DynValue.NewBoolean(b), awaitedInline);

    /// <summary>Blocks until the coroutine hands back a 0-based index (−1 for cancel).</summary>
    protected DynValue BlockNumber(Func<Action<int>, IEnumerator> factory)
        => BlockAndReturn<int>(factory, i => DynValue.NewNumber(i));

    /// <summary>Blocks until the coroutine hands back a string (or null for cancel).</summary>
    protected DynValue BlockString(Func<Action<string>, IEnumerator> factory)
        => BlockAndReturn<string>(factory, s => s == null ? DynValue.Nil : DynValue.NewString(s));
}
