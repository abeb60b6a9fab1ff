/*
 * Declares the chest-equipment database: EquipmentJson files from the Chest Pieces folder under
 * the "chest" scope.
 */
using Newtonsoft.Json;
using UnityEngine;

public class ChestPieceDatabase : JsonAssetDatabase<EquipmentJson>
{
    protected override string Scope => "chest";

    protected override string FolderPath => "StreamingAssets/Data/Items/Equipment/Chest Pieces";
}
