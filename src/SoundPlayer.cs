using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays sound cues. There is no audio device here, so playing a cue means recording it: the
/// id, the unscaled time and the volume and pitch it would sound at go on <see cref="Recent"/>, which is what
/// the harness reads to check that the game made a sound.
/// </summary>
public static class SoundPlayer
{
    /// <summary>How many cues <see cref="Recent"/> keeps; older ones drop off the front.</summary>
    const int RecentLimit = 256;

    /// <summary>The cues played, oldest first.</summary>
    public static readonly List<(string id, float time, float volume, float pitch)> Recent = new List<(string id, float time, float volume, float pitch)>();

    /// <summary>
    /// Plays the cue at <paramref name="volume"/> times its volume setting (Menu Sounds for the
    /// ui/ cues, Sound for the rest). False, and nothing played, for an id with no sound.
    /// </summary>
    public static bool Play(string id, float volume, float pitch)
    {
        if (SoundLibrary.Get(id) == null) return false;
        float setting = id.StartsWith("ui/") ? SoundSettings.MenuSoundVolume : SoundSettings.SoundVolume;
        Recent.Add((id, Time.unscaledTime, volume * setting, pitch));
        if (Recent.Count > RecentLimit) Recent.RemoveAt(0);
        return true;
    }
}
