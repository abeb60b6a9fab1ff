/*
 * Serializable stat records: a key/value entry and a modifier that normalizes its stat id.
 */
using System;
using UnityEngine;

[System.Serializable]
public class StatEntry
{
    public string Key;
    public float Value;
}

[System.Serializable]
public class StatModifier
{
    public string StatId;
    public float Value;
    public StatModifierType Type;
    public string Source;

    public StatModifier(string statId, float value, StatModifierType type, string source = null)
    {
        // Lowercased with the invariant culture so ids match regardless of casing; a null statId
        // throws here.
        StatId = statId.ToLowerInvariant();
        Value = value;
        Type = type;
        Source = source;
    }
}
