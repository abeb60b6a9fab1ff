/// <summary>
/// How a combat number leaves once its hold is over.
/// </summary>
public enum DigitExitAnimation
{
    Fade,
    Shrink,
    FadeAndShrink
}
