/*
 * Loads job records from JSON files under the Jobs folder, scoped 'job'.
 */
using UnityEngine;

public class JobDatabase : JsonAssetDatabase<JobJson>
{
    protected override string Scope => "job";
    protected override string FolderPath => "StreamingAssets/Data/Jobs";
}
