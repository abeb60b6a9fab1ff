/*
 * Relic equipment database: JSON files from the Relics folder, scoped "relic".
 */
using UnityEngine;

public class RelicDatabase : JsonAssetDatabase<EquipmentJson>
{
    protected override string Scope => "relic";
    protected override string FolderPath => "StreamingAssets/Data/Items/Equipment/Relics";
}
