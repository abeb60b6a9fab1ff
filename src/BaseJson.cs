using System;

/// <summary>
/// Fields every content definition shares. The databases overwrite id and scope from the file name
/// and the database that loaded it, so a JSON file need not carry them.
/// </summary>
[Serializable]
public class BaseJson
{
    public string id;
    public string scope;
    public string displayName;
    public string description;

    /// <summary>
    /// The id under which GameDatabase registers this entry, e.g. "consumable:potion".
    /// </summary>
    public string GetScopedId() => $"{scope}:{id}";
}
