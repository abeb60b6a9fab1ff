using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// One scenario run of the in-game harness: the checks it made, its log and notes, and the
/// steps the scenarios yield (waits, key presses through the injected keys, screenshots). A failed
/// check clears <see cref="Passed"/>, which is how a scenario knows to stop; a soft failure is
/// recorded as failed without stopping it. The runner reads <see cref="Checks"/> at the end.
/// </summary>
public class HarnessContext
{
    /// <summary>One recorded check.</summary>
    public class CheckResult
    {
        public bool Passed;
    }

    /// <summary>The context of the scenario running now, for flows that are not handed one.</summary>
    public static HarnessContext Current { get; private set; }

    public string Scenario { get; }
    public readonly List<CheckResult> Checks = new List<CheckResult>();
    public readonly List<string> Notes = new List<string>();
    public readonly List<string> Lines = new List<string>();

    /// <summary>False once a check has failed hard; scenarios stop on it.</summary>
    public bool Passed { get; private set; } = true;

    /// <summary>True when any check failed, soft ones included: the run as a whole failed.</summary>
    public bool Failed => Checks.Any(c => !c.Passed);

    /// <summary>Where each log line goes besides <see cref="Lines"/>; the runner prints them.</summary>
    public Action<string> Output = Debug.Log;

    int shots;

    public HarnessContext(string scenario)
    {
        Scenario = scenario;
        Current = this;
    }

    /// <summary>
    /// The scenario of that name: a key of <see cref="HarnessScenarios.All"/>, or the name a
    /// scenario method declares with <see cref="HarnessScenarioAttribute"/>. Null when none.
    /// </summary>
    public static Func<HarnessContext, IEnumerator> Find(string name)
    {
        if (HarnessScenarios.All.TryGetValue(name, out var scenario)) return scenario;
        const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        MethodInfo method = new[] { typeof(HarnessScenarios), typeof(HarnessAscension) }
            .SelectMany(t => t.GetMethods(Any))
            .FirstOrDefault(m => m.GetCustomAttribute<HarnessScenarioAttribute>()?.Name == name);
        return method == null ? null : ctx => (IEnumerator)method.Invoke(null, new object[] { ctx });
    }

    /// <summary>Every name <see cref="Find"/> knows.</summary>
    public static IEnumerable<string> Names =>
        HarnessScenarios.All.Keys.Concat(new[] { typeof(HarnessScenarios), typeof(HarnessAscension) }
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Select(m => m.GetCustomAttribute<HarnessScenarioAttribute>()?.Name).Where(n => n != null));

    // ---- checks and log ----------------------------------------------------------------------

    /// <summary>Records a check; a failure clears <see cref="Passed"/>. Returns the outcome.</summary>
    public bool Check(bool ok, string name, object detail = null) => Record(ok, name, detail, true);

    bool Record(bool ok, string name, object detail, bool hard)
    {
        string text = detail?.ToString();
        Checks.Add(new CheckResult { Passed = ok });
        if (!ok && hard) Passed = false;
        Log((ok ? "PASS " : hard ? "FAIL " : "FAIL (soft) ") + name + (string.IsNullOrEmpty(text) ? "" : " - " + text));
        return ok;
    }

    public void Log(string message)
    {
        Lines.Add(message);
        Output?.Invoke($"[{Scenario}] {message}");
    }

    // ---- steps -------------------------------------------------------------------------------

    /// <summary>
    /// Waits, in unscaled time so a paused game does not stall it, until <paramref name="done"/>
    /// holds. The outcome is a check named <paramref name="what"/>: a timeout fails it hard, or
    /// softly with <paramref name="soft"/>; with <paramref name="strict"/> false a timeout is only
    /// logged. A timeout also names a screenshot of the moment, of the battle's shared camera when
    /// <paramref name="sharedCamera"/>. <paramref name="verbose"/> false keeps a success out of the log.
    /// </summary>
    public IEnumerator WaitUntil(Func<bool> done, float timeout, string what, bool strict = true, bool soft = false,
        bool sharedCamera = false, bool verbose = true)
    {
        // Frames can run ahead of the real clock that tips and other real-time delays follow, so the
        // time is up only once both clocks have passed it.
        float deadline = Time.unscaledTime + timeout, realDeadline = Time.realtimeSinceStartup + timeout;
        while (!done())
        {
            if (Time.unscaledTime > deadline && Time.realtimeSinceStartup > realDeadline)
            {
                string detail = $"not within {timeout:0.#}s";
                if (strict) Record(false, what, detail, !soft);
                else Log("gave up waiting: " + what + " (" + detail + ")");
                yield return Screenshot("timeout_" + what + (sharedCamera ? "_shared_camera" : ""));
                yield break;
            }
            yield return null;
        }
        if (!strict) Log("done waiting: " + what);
        else if (verbose) Record(true, what, null, true);
        else Checks.Add(new CheckResult { Passed = true });
    }

    /// <summary>Waits in unscaled time.</summary>
    public IEnumerator Wait(float seconds)
    {
        float until = Time.unscaledTime + seconds;
        while (Time.unscaledTime < until) yield return null;
    }

    public IEnumerator Frames(int count)
    {
        for (int i = 0; i < count; i++) yield return null;
    }

    /// <summary>Presses the action once through the injected keys: down for one frame, then up, then
    /// <paramref name="settle"/> frames for the game to answer.</summary>
    public IEnumerator Press(KeyBindingManager.GameAction action, int settle = 1)
    {
        var keys = KeyBindingManager.Instance;
        if (!Check(keys != null, "press " + action, keys == null ? "no KeyBindingManager" : null)) yield break;
        keys.InjectPress(action);
        yield return null;
        keys.InjectRelease(action);
        for (int i = 0; i < settle; i++) yield return null;
    }

    /// <summary>Holds the action down for <paramref name="seconds"/> of unscaled time, then lets go.</summary>
    public IEnumerator Hold(KeyBindingManager.GameAction action, float seconds)
    {
        var keys = KeyBindingManager.Instance;
        if (!Check(keys != null, "hold " + action, keys == null ? "no KeyBindingManager" : null)) yield break;
        keys.InjectPress(action);
        yield return Wait(seconds);
        keys.InjectRelease(action);
        yield return null;
    }

    /// <summary>Names the moment in the log. There is no renderer here, so no picture is taken; the
    /// frame is let through as a capture would wait for the end of the frame.</summary>
    public IEnumerator Screenshot(string name)
    {
        shots++;
        Log($"screenshot {Scenario}_{shots:00}_{name}");
        yield return null;
    }

    /// <summary>
    /// Calls a game command by name with text arguments, as a remote harness command does: a
    /// public method of that name on a live manager (options, key bindings), else the run(...)
    /// function of the debug script of that name. A call nothing answers fails as a check.
    /// </summary>
    public object Call(string method, params string[] args)
    {
        foreach (object target in new object[] { OptionsManager.Instance, KeyBindingManager.Instance })
        {
            MethodInfo info = target?.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
            if (info == null) continue;
            object[] values = info.GetParameters()
                .Select((p, i) => Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            object result = info.Invoke(target, values);
            Log($"call {method}({string.Join(", ", args)}) -> {result}");
            return result;
        }

        Script script = DebugScriptLoader.Load(method);
        DynValue run = script?.Globals.Get("run") ?? DynValue.Nil;
        if (!Check(run.Type == DataType.Function, "call " + method, "no command or debug script of that name")) return null;
        DynValue answer = script.Call(run, args.Select(a => (object)a).ToArray());
        Log($"call {method}({string.Join(", ", args)}) -> {answer}");
        return answer.ToObject();
    }
}
