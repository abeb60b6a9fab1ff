/*
 * Loads offhand equipment records from JSON files under scope 'offhand'.
 */
using UnityEngine;

public class OffhandDatabase : JsonAssetDatabase<EquipmentJson>
{
    protected override string Scope => "offhand";
    protected override string FolderPath => "StreamingAssets/Data/Items/Equipment/Offhands";
}
