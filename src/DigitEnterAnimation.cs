/// <summary>
/// How each digit of a combat number arrives: hopping up and back, or swelling and settling.
/// </summary>
public enum DigitEnterAnimation
{
    PositionBounce,
    ScaleBounce
}
