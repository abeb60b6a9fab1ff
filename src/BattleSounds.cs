using System.Collections;
using System.IO;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// The battle's stock cues. Data/System/sound_defaults.lua returns a table naming the sound for
/// each event ({ death = "battle/death", ... }); an action's own sounds table may name its own
/// crit or heal sound, or silence it with false.
/// </summary>
public static class BattleSounds
{
    const string DefaultsPath = "Data/System/sound_defaults.lua";

    static Table defaults;

    static Table Defaults
    {
        get
        {
            if (defaults != null) return defaults;
            string path = Path.Combine(Application.streamingAssetsPath, DefaultsPath);
            try
            {
                DynValue result = new Script(CoreModules.Preset_SoftSandbox).DoString(File.ReadAllText(path));
                defaults = result.Type == DataType.Table ? result.Table : new Table(null);
            }
            catch (System.Exception e)
            {
                // Cached empty, so a missing file is reported once and every default is silent.
                Debug.LogWarning($"[BattleSounds] Could not load {DefaultsPath}: {e.Message}");
                defaults = new Table(null);
            }
            return defaults;
        }
    }

    /// <summary>Plays the default sound of <paramref name="eventName"/>, if the defaults name one.</summary>
    public static void PlayDefault(string eventName)
    {
        DynValue id = Defaults.Get(eventName);
        if (id.Type == DataType.String) SoundPlayer.Play(id.String, 1f, 1f);
    }

    /// <summary>A critical hit's sound, run after the hit's own hooks.</summary>
    public static IEnumerator PlayCrit(ActionInstance action)
    {
        PlayFor(action, "crit");
        yield break;
    }

    public static void PlayHeal(ActionInstance action) => PlayFor(action, "heal");

    /// <summary>The action's own sound for the event when it names one, nothing when it says false,
    /// the default otherwise.</summary>
    static void PlayFor(ActionInstance action, string eventName)
    {
        DynValue sounds = action?.Source is ActionHeader header ? header.Sounds : DynValue.Nil;
        DynValue own = sounds.Type == DataType.Table ? sounds.Table.Get(eventName) : DynValue.Nil;
        if (own.Type == DataType.String) SoundPlayer.Play(own.String, 1f, 1f);
        else if (own.Type != DataType.Boolean) PlayDefault(eventName);
    }
}
