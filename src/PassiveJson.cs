using System;

/// <summary>
/// A passive sigil, personality or key item effect; its Lua file holds the hooks.
/// </summary>
[Serializable]
public class PassiveJson : BaseJson
{
    /// <summary>Not shown in passive lists.</summary>
    public bool hidden;
    /// <summary>Never drawn as a new hero's starting sigil.</summary>
    public bool disableLearnStart;
}
