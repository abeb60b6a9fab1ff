using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The start: does Unity's part for the game on the engine stand-in. It registers every scene's
/// builder, loads the title screen and runs frames until the frame limit passes.
/// Given a harness scenario name it runs that scenario from the title screen instead, prints each
/// check with its result and exits non-zero when one fails. Another first scene can be named, as
/// Unity lets any scene start the game, and with --keys the game is played by typed key names.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        int frames = -1;
        string scenario = null, scene = GameScenes.First;
        bool keys = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
            else if (args[i] == "--scenario" && i + 1 < args.Length) scenario = args[++i];
            else if (args[i] == "--scene" && i + 1 < args.Length) scene = args[++i];
            else if (args[i] == "--keys") keys = true;
            else if (args[i] == "--list")
            {
                foreach (var name in HarnessContext.Names) Console.WriteLine(name);
                return 0;
            }
        }

        GameScenes.RegisterAll();
        // A scenario plays a run through, so its default limit is far above the title screen's.
        if (keys) return PlayKeys(scene);
        return scenario == null ? RunGame(scene, frames < 0 ? 600 : frames) : RunScenario(scenario, frames < 0 ? 100000 : frames);
    }

    /// <summary>The first scene (the title screen by default), then frames until the limit passes.</summary>
    public static int RunGame(string scene, int frames)
    {
        SceneManager.LoadScene(scene);
        Engine.RunFrames(frames);
        var title = UnityEngine.Object.FindAnyObjectByType<StartScreen>();
        Console.WriteLine(SceneManager.GetActiveScene().name + ": title screen " + (title != null ? "up" : "not up")
            + ", after " + Time.frameCount + " frames");
        return 0;
    }

    /// <summary>
    /// Plays the game by keys typed on standard input, one KeyCode name a line: each is pressed on
    /// the stand-in keyboard for a frame, then let go while the game runs a second. What the game
    /// logs is printed as it goes, and after each key where the field's hero stands.
    /// </summary>
    public static int PlayKeys(string scene)
    {
        SceneManager.LoadScene(scene);
        Engine.RunFrames(120);
        Console.WriteLine(ScreenState());
        for (string line; (line = Console.ReadLine()) != null;)
        {
            if (!Enum.TryParse(line.Trim(), true, out KeyCode key))
            {
                Console.WriteLine("> " + line.Trim() + ": not a KeyCode name");
                continue;
            }
            Input.Press(key);
            Engine.Step();
            Input.Release(key);
            Engine.RunFrames(60);
            Console.WriteLine("> " + key + ": " + ScreenState());
        }
        return 0;
    }

    /// <summary>
    /// The scene and what a player would read on it: in the field the room, the hero's cell and
    /// whether the field menu is open; in a battle whose turn it is, what the battle cursor is on
    /// and the enemies' HP; elsewhere, and on a lost fight's run summary, what the menu cursor is on.
    /// </summary>
    private static string ScreenState()
    {
        string text = SceneManager.GetActiveScene().name;
        var hero = UnityEngine.Object.FindAnyObjectByType<RoomPlayerController>();
        if (hero != null && ExpeditionState.Instance != null)
        {
            Vector3 at = hero.transform.position;
            return text + ", room " + ExpeditionState.Instance.currentRoom + ", hero at (" + Mathf.FloorToInt(at.x) + ","
                + Mathf.FloorToInt(at.y) + "), field menu " + (FieldMenu.Instance != null && FieldMenu.Instance.isActiveAndEnabled ? "open" : "closed");
        }
        var battle = GameOverWindow.IsShowing ? null : BattleController.Instance;
        if (battle != null && BattleView.Instance != null)
            return text + (BattleView.Instance.IsVictoryScreenShowing ? ", rewards" : ", turn " + battle.currentUnit?.UnitName)
                + ", cursor on " + Label(BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour) + ", enemies "
                + string.Join(" ", battle.enemyUnits.Select(e => e.UnitName + " " + Mathf.CeilToInt(e.CurrHP)));
        return text + ", cursor on " + Label(FieldCursorNavigator.HasInstance ? FieldCursorNavigator.Instance.CurrentHover as MonoBehaviour : null);
    }

    /// <summary>A hovered thing's label, or its object's name.</summary>
    private static string Label(MonoBehaviour hovered)
    {
        if (hovered == null) return "nothing";
        var label = hovered.GetComponentInChildren<TMPro.TMP_Text>();
        return label != null && label.text.Trim() != "" ? label.text.Trim() : hovered.name;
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
