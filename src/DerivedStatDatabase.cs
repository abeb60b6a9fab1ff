/*
 * Holds derived-stat definitions read as DerivedStatJson from the Derived Stats folder, and can
 * check that a fixed set of stats the game depends on is present.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

public class DerivedStatDatabase : JsonAssetDatabase<DerivedStatJson>
{
    private static readonly string[] RequiredStats =
    {
        "maxhp",
        "maxmp",
        "speed",
        "spellchargespeed",
        "combatartchargespeed",
        "mhandAttack"
    };

    protected override string Scope => "derivedstat";

    protected override string FolderPath => "StreamingAssets/Data/System/Derived Stats";

    /// <summary>
    /// Stops at the first missing name: the error is logged and then thrown, so any later missing
    /// names go unreported.
    /// </summary>
    private void ValidateRequiredStats()
    {
        foreach (string required in RequiredStats)
        {
            if (!Contains(required))
            {
                Debug.LogError($"[DerivedStatDatabase] Missing required derived stat: '{required}'");
                throw new Exception($"[DerivedStatDatabase] Missing required derived stat: '{required}'");
            }
        }
    }
}
