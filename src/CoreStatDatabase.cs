/// <summary>
/// Declares the base-stat database: CoreStatJson files from the Base Stats folder.
/// </summary>
public class CoreStatDatabase : JsonAssetDatabase<CoreStatJson>
{
    protected override string Scope => "corestat";

    protected override string FolderPath => "StreamingAssets/Data/System/Base Stats";
}
