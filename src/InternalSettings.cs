using System;

/// <summary>
/// Developer tuning of the battle screen: the readiness a unit needs to act, the intent pointer
/// wiggle, and an optional fixed command-menu position.
/// </summary>
[Serializable]
public class InternalSettings
{
    /// <summary>Readiness at which a unit is ready to act.</summary>
    public float readinessMax = 100f;

    public float intentWiggleDuration = 2f;
    public float intentWiggleAmplitude = 0.05f;
    public float intentWiggleSpeed = 10f;

    /// <summary>Pins the command menu at (fixedCommandMenuX, fixedCommandMenuY) instead of following the member.</summary>
    public bool useFixedCommandMenuX;
    public float fixedCommandMenuX;
    public float fixedCommandMenuY;
}
