using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The start: does Unity's part for the game on the engine stand-in. It registers every scene's
/// builder, loads the title screen and runs frames until the frame limit passes.
/// Given a harness scenario name it runs that scenario from the title screen instead, prints each
/// check with its result and exits non-zero when one fails.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        int frames = -1;
        string scenario = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
            else if (args[i] == "--scenario" && i + 1 < args.Length) scenario = args[++i];
            else if (args[i] == "--list")
            {
                foreach (var name in HarnessContext.Names) Console.WriteLine(name);
                return 0;
            }
        }

        GameScenes.RegisterAll();
        // A scenario plays a run through, so its default limit is far above the title screen's.
        return scenario == null ? RunGame(frames < 0 ? 600 : frames) : RunScenario(scenario, frames < 0 ? 100000 : frames);
    }

    /// <summary>The title screen, then frames until the limit passes.</summary>
    public static int RunGame(int frames)
    {
        SceneManager.LoadScene(GameScenes.First);
        Engine.RunFrames(frames);
        var title = UnityEngine.Object.FindAnyObjectByType<StartScreen>();
        Console.WriteLine(SceneManager.GetActiveScene().name + ": title screen " + (title != null ? "up" : "not up")
            + ", after " + Time.frameCount + " frames");
        return 0;
    }

    /// <summary>
    /// Runs one harness scenario from the title screen, as the harness's comments describe: a
    /// host object that survives scene loads runs it as a coroutine while frames are stepped. The
    /// context prints each check as it is made; a closing line counts them.
    /// </summary>
    public static int RunScenario(string name, int frames)
    {
        var scenario = HarnessContext.Find(name);
        if (scenario == null)
        {
            Console.Error.WriteLine("Unknown scenario: " + name);
            return 2;
        }

        SceneManager.LoadScene(GameScenes.First);
        Engine.Step();
        var ctx = new HarnessContext(name) { Output = Console.WriteLine };
        bool done = false;
        var host = new GameObject("HarnessRunner").AddComponent<HarnessRunner>();
        UnityEngine.Object.DontDestroyOnLoad(host.gameObject);
        host.StartCoroutine(host.Run(scenario(ctx), () => done = true));
        if (!Engine.RunUntil(() => done, frames))
            ctx.Check(false, "scenario finishes within the frame limit");

        int failed = ctx.Checks.Count(c => !c.Passed);
        Console.WriteLine($"{name}: {ctx.Checks.Count - failed} passed, {failed} failed");
        return ctx.Failed ? 1 : 0;
    }
}

/// <summary>The object the runner's scenario coroutine lives on.</summary>
public class HarnessRunner : MonoBehaviour
{
    public IEnumerator Run(IEnumerator scenario, Action finished)
    {
        yield return scenario;
        finished();
    }
}
