using System;
using System.Collections.Generic;

/// <summary>
/// One named animation over a sprite sheet, as listed in battle_animations.json and
/// field_animations.json: the sheet frames in play order, how fast they run and whether they loop.
/// </summary>
[Serializable]
public class SpriteAnimationClip
{
    public string name;
    public List<int> frames = new List<int>();
    /// <summary>Frames per second at speed 1.</summary>
    public float frameRate = 8f;
    public bool loop;
}
