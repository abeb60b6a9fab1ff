using UnityEngine;

/// <summary>
/// The two volume settings of the config screen: Sound, for everything the game plays, and Menu
/// Sounds, for the cursor and menu cues. Both live in the profile, so they carry across runs.
/// </summary>
public static class SoundSettings
{
    public static float SoundVolume => ProfileService.Data.soundVolume;

    public static float MenuSoundVolume => ProfileService.Data.menuSoundVolume;

    public static void SetSoundVolume(float value)
    {
        ProfileService.Data.soundVolume = Clamp(value);
        ProfileService.MarkDirty();
    }

    public static void SetMenuSoundVolume(float value)
    {
        ProfileService.Data.menuSoundVolume = Clamp(value);
        ProfileService.MarkDirty();
    }

    /// <summary>Kept to 0..1 and to hundredths, so repeated 0.1 steps land on round values.</summary>
    static float Clamp(float value) => Mathf.RoundToInt(Mathf.Clamp01(value) * 100f) / 100f;
}
