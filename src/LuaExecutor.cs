/*
 * Hosts the single persistent MonoBehaviour that runs game coroutines and Lua functions. Run,
 * RunAwaited and RunAsTask start a coroutine wrapped by Protect, which logs an exception thrown
 * while stepping it and ends that coroutine instead of letting the exception escape. RunLua turns
 * a Lua function into a MoonSharp coroutine and steps it. When Lua yields a C# IEnumerator, that
 * runs to completion first; when it yields a ResumeToken, execution waits until C# code supplies a
 * value, which is handed back into Lua.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using System.Reflection;
using System.Linq;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;
using UnityEngine;
using Coroutine = UnityEngine.Coroutine;

[MoonSharpUserData]
public class LuaExecutor : MonoBehaviour
{
    public static LuaExecutor Instance { get; private set; }

    /// <summary>
    /// Keeps one instance alive across scene loads; a later duplicate destroys its own GameObject
    /// and leaves Instance pointing at the first.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public Coroutine Run(IEnumerator coro)
    {
        return StartCoroutine(Protect(coro));
    }

    public Coroutine RunAwaited(IEnumerator coro)
    {
        return StartCoroutine(InlineCoroutine.Run(Protect(coro)));
    }

    public Task RunAsTask(IEnumerator coro)
    {
        // The task completes once the protected coroutine finishes, including when its MoveNext
        // threw and the error was logged; the task is never faulted.
        var tcs = new TaskCompletionSource<bool>();
        StartCoroutine(Wrap(coro, () => tcs.SetResult(true)));
        return tcs.Task;
    }

    IEnumerator Wrap(IEnumerator coro, Action onDone)
    {
        yield return Protect(coro);
        onDone();
    }

    /// <summary>
    /// Steps the inner enumerator by hand because C# forbids yield return inside a try block that
    /// has a catch. Each MoveNext is guarded, while the yielded value passes to Unity unchanged.
    /// </summary>
    IEnumerator Protect(IEnumerator coro)
    {
        while (true)
        {
            bool moved;
            try
            {
                moved = coro.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError($"[LuaExecutor] Coroutine error: {e}");
                yield break;
            }
            if (!moved) yield break;
            yield return coro.Current;
        }
    }

    private Coroutine StartYielded(IEnumerator ie)
    {
        // If the wrapped work finishes during the first synchronous step of StartCoroutine,
        // finished is already true and null is returned, so the caller skips waiting. Otherwise
        // the caller gets the Coroutine to yield on.
        bool finished = false;
        var c = StartCoroutine(InlineCoroutine.Run(Wrap(ie, () => finished = true)));
        return finished ? null : c;
    }

    public IEnumerator RunConcurrently(params IEnumerator[] coros)
    {
        // A null or empty array finishes at once. Otherwise all coroutines start together, each
        // setting its own done slot, and this one polls once per frame until every slot is set. A
        // coroutine whose MoveNext throws still sets its slot, because Protect ends it normally.
        int n = coros?.Length ?? 0;
        if (n == 0) yield break;

        var done = new bool[n];
        for (int i = 0; i < n; i++)
        {
            // idx copies i so each callback captures its own index rather than the loop variable
            // shared by every iteration.
            int idx = i;
            StartCoroutine(Wrap(coros[idx], () => done[idx] = true));
        }

        while (Array.Exists(done, d => !d))
            yield return null;
    }

/// <summary>
/// Runs a Lua function as a MoonSharp coroutine driven from a Unity coroutine. onComplete receives
/// the final result, or nil when the value is not a function or a script error occurs. onYielded
/// reports whether an IEnumerator or ResumeToken was yielded and is called only on normal
/// completion.
/// </summary>
public IEnumerator RunLua(DynValue function, Script script, Action<DynValue> onComplete = null, Action<bool> onYielded = null, params DynValue[] args)
{
    if (function.Type != DataType.Function)
    {
        Debug.LogError($"[LuaExecutor] RunLua: provided value is not a function");
        onComplete?.Invoke(DynValue.Nil);
        yield break;
    }
    
    // Get function name, file, and line for better error messages
    string location = null;
    // Builds a label for error messages, trying in turn the formatted entry point of the closure,
    // a name:line pair from the global __name or the chunk's source name, __name alone, and
    // finally unknown. For example, __name set to a.lua with a first line of 12 gives a.lua:12 in
    // the fallback branch.
    var closure = function.Function;
    if (closure != null && closure.OwnerScript != null)
    {
        // Try public API first
        var nameDynValue = closure.OwnerScript.Globals.Get("__name");
        string luaName = nameDynValue.Type == DataType.String ? nameDynValue.String : null;
        
        // The entry location is read by reflection, so any failure here is only logged as a
        // warning and the run goes on with __name as the label.
        try
        {
            // Access EntryPointByteCodeLocation via reflection
            var bytecodeLocation = closure.GetType().GetProperty("EntryPointByteCodeLocation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(closure);
            if (bytecodeLocation != null)
            {
                // Use FormatLocation (takes Script, IncludeAddress)
                var formatMethod = bytecodeLocation.GetType().GetMethod("FormatLocation", new[] { typeof(MoonSharp.Interpreter.Script), typeof(bool) });
                if (formatMethod != null)
                {
                    location = formatMethod.Invoke(bytecodeLocation, new object[] { closure.OwnerScript, false }) as string;
                }
                else
                {
                    // Fallback to SourceIdx/FromLine with simple format
                    var sourceIdxProp = bytecodeLocation.GetType().GetProperty("SourceIdx");
                    var fromLineProp = bytecodeLocation.GetType().GetProperty("FromLine");
                    int lineNum = -1;
                    if (fromLineProp != null)
                    {
                        lineNum = (int)fromLineProp.GetValue(bytecodeLocation);
                    }
                    // Prioritize Lua name from global __name if available, otherwise fall back to file name from source index
                    string fileName = luaName;
                    if (sourceIdxProp != null)
                    {
                        int sourceIdx = (int)sourceIdxProp.GetValue(bytecodeLocation);
                        if (sourceIdx >= 0 && sourceIdx < closure.OwnerScript.SourceCodeCount)
                        {
                            var sourceCode = closure.OwnerScript.GetSourceCode(sourceIdx);
                            if (fileName == null)
                            {
                                fileName = sourceCode?.Name;
                            }
                        }
                    }
                    // Build simple format: "filename:line" or "filename"
                    if (fileName != null)
                    {
                        location = lineNum >= 0 ? $"{fileName}:{lineNum}" : fileName;
                    }
                }
            }
            // If location is still null but luaName exists, use that as fallback
            if (location == null && luaName != null)
            {
                location = luaName;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[LuaExecutor] Failed to get script location: {e.Message}");
            // Fallback to luaName if available
            location = luaName;
        }
    }
    if (location == null)
    {
        location = "unknown";
    }
    bool hasYielded = false;
    // The first Resume passes the hook arguments; later resumes pass only the value handed back
    // for a yield.
    var coroutine = script.CreateCoroutine(function).Coroutine;
    DynValue result;
    try
    {
        result = coroutine.Resume(args);
    }
    catch (ScriptRuntimeException e)
    {
        Debug.LogError($"[LuaExecutor] Runtime error at {location}: {e.DecoratedMessage}");
        onComplete?.Invoke(DynValue.Nil);
        yield break;
    }
    catch (Exception e)
    {
        Debug.LogError($"[LuaExecutor] Unexpected error at {location}: {e}");
        onComplete?.Invoke(DynValue.Nil);
        yield break;
    }

    // Each pass handles one yield from Lua and resumes the coroutine. When it is dead, result
    // holds the function's return value.
    while (coroutine.State != CoroutineState.Dead)
    {
        if (result.Type == DataType.UserData)
        {
            object obj = result.ToObject();
            // A yielded IEnumerator runs as its own Unity coroutine, and Lua is resumed with no
            // value once it completes, so Lua code can wait on C# coroutines.
            if (obj is IEnumerator ie)
            {
                hasYielded = true;
                var coro = StartYielded(ie);
                if (coro != null) yield return coro;
                try
                {
                    result = coroutine.Resume();
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaExecutor] Runtime error at {location}: {e.DecoratedMessage}");
                    onComplete?.Invoke(DynValue.Nil);
                    yield break;
                }
                catch (Exception e)
                {
                    Debug.LogError($"[LuaExecutor] Unexpected error at {location}: {e}");
                    onComplete?.Invoke(DynValue.Nil);
                    yield break;
                }
                continue;
            }
            else if (obj is ResumeToken token)
            {
                // Installing the Resume callback lets other C# code end the wait by passing a
                // value; the wait is skipped when HasResumed is already true.
                token.Resume = (DynValue resumed) => { token.ResumedVal = resumed; token.HasResumed = true; };
                hasYielded = true;
                if (!token.HasResumed)
                    yield return new WaitUntil(() => token.HasResumed);

                DynValue luaResume = token.ResumedVal;
                // Userdata and table values are converted to objects and wrapped again with this
                // script before going back into Lua.
                if (luaResume.Type == DataType.UserData || luaResume.Type == DataType.Table)
                    luaResume = DynValue.FromObject(script, luaResume.ToObject());

                try
                {
                    result = coroutine.Resume(luaResume);
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaExecutor] Runtime error at {location}: {e.DecoratedMessage}");
                    onComplete?.Invoke(DynValue.Nil);
                    yield break;
                }
                catch (Exception e)
                {
                    Debug.LogError($"[LuaExecutor] Unexpected error at {location}: {e}");
                    onComplete?.Invoke(DynValue.Nil);
                    yield break;
                }
                continue;
            }
        }
        else if (result.Type == DataType.YieldRequest || result.Type == DataType.Tuple)
        {
            // When Lua yields several values, the first may be an IEnumerator or ResumeToken to
            // wait on, and the second is what Lua receives when resumed; a missing second value
            // gives nil.
            var vals = result.Type == DataType.YieldRequest ? result.YieldRequest.ReturnValues : result.Tuple;
            if (vals != null && vals.Length > 0)
            {
                DynValue first = vals[0];
                if (first.Type == DataType.UserData)
                {
                    object a = first.ToObject();
                    if (a is IEnumerator ie)
                    {
                        hasYielded = true;
                        var coro = StartYielded(ie);
                        if (coro != null) yield return coro;
                    }
                    else if (a is ResumeToken tok2)
                    {
                        tok2.Resume = (DynValue resumed) => { tok2.ResumedVal = resumed; tok2.HasResumed = true; };
                        hasYielded = true;
                        if (!tok2.HasResumed)
                            yield return new WaitUntil(() => tok2.HasResumed);
                    }
                }

                DynValue second = vals.Length > 1 ? vals[1] : DynValue.Nil;
                if (second.Type == DataType.UserData || second.Type == DataType.Table)
                    second = DynValue.FromObject(script, second.ToObject());

                try
                {
                    result = coroutine.Resume(second);
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaExecutor] Runtime error at {location}: {e.DecoratedMessage}");
                    onComplete?.Invoke(DynValue.Nil);
                    yield break;
                }
                catch (Exception e)
                {
                    Debug.LogError($"[LuaExecutor] Unexpected error at {location}: {e}");
                    onComplete?.Invoke(DynValue.Nil);
                    yield break;
                }
                continue;
            }
        }
        // Any other yield, including userdata that is neither an IEnumerator nor a ResumeToken and
        // an empty tuple, is resumed with no value.
        try
        {
            result = coroutine.Resume();
        }
        catch (ScriptRuntimeException e)
        {
            Debug.LogError($"[LuaExecutor] Runtime error at {location}: {e.DecoratedMessage}");
            onComplete?.Invoke(DynValue.Nil);
            yield break;
        }
        catch (Exception e)
        {
            Debug.LogError($"[LuaExecutor] Unexpected error at {location}: {e}");
            onComplete?.Invoke(DynValue.Nil);
            yield break;
        }
    }

    // Reached only when the coroutine ended normally; every error path above has already called
    // onComplete with nil and returned.
    onYielded?.Invoke(hasYielded);
    onComplete?.Invoke(result);
}

}
