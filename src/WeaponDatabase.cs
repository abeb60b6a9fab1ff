/*
 * Weapon equipment database: JSON files from the Weapons folder, scoped "weapon".
 */
using UnityEngine;

public class WeaponDatabase : JsonAssetDatabase<WeaponJson>
{
    protected override string Scope => "weapon";
    protected override string FolderPath => "StreamingAssets/Data/Items/Equipment/Weapons";
}
