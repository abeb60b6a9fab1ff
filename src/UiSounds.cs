/// <summary>The menu cues, named for what the player did.</summary>
public static class UiSounds
{
    public static void Open() => SoundPlayer.Play("ui/open", 1f, 1f);
    public static void Close() => SoundPlayer.Play("ui/close", 1f, 1f);
    public static void Confirm() => SoundPlayer.Play("ui/confirm", 1f, 1f);
    public static void Cancel() => SoundPlayer.Play("ui/cancel", 1f, 1f);
    public static void Cursor() => SoundPlayer.Play("ui/cursor", 1f, 1f);
    public static void Error() => SoundPlayer.Play("ui/error", 1f, 1f);
}
