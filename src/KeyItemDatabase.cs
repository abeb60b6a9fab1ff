/*
 * Loads key item records from JSON files, registered under scope 'keyitem'.
 */
using UnityEngine;

public class KeyItemDatabase : JsonAssetDatabase<KeyItemJson>
{
    protected override string Scope => "keyitem";
    protected override string FolderPath => "StreamingAssets/Data/Items/Key Items";
}
