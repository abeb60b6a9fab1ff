using System;

/// <summary>
/// The player's battle and field options, read live by the battle and the field screens. The
/// speed toggles write into it for the length of a fight and put the old values back after.
/// </summary>
[Serializable]
public class GameplayOptions
{
    /// <summary>Multiplier on every battle animation; 2 plays them twice as fast.</summary>
    public float animationSpeed = 1f;
    /// <summary>Readiness gained per tick of the battle clock; 0 jumps straight to the next event.</summary>
    public float barSpeed = 1f;
    /// <summary>Enemy turns resolve without their waits.</summary>
    public bool instantEnemyTurns;
    /// <summary>Each member's command menu opens on the command it used last.</summary>
    public bool rememberCursor = true;
    public bool showStepCounter = true;
    /// <summary>Turn-order bars show their tick numbers.</summary>
    public bool showTickValues = true;
    /// <summary>Enemies show their HP and readiness on the bars over their heads.</summary>
    public bool swapEnemyHpRp;
}
