using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// How each sprite folder under StreamingAssets/Sprites is cut: tile size, pixels per unit and an
/// optional pivot. Read from Settings/sprite_settings.json so art can change size without a build.
/// </summary>
public static class SpriteSettings
{
    /// <summary>A folder of whole-image sprites.</summary>
    [Serializable]
    public class FullSheetSettings
    {
        /// <summary>Folder under Sprites, e.g. "Battle/Enemies".</summary>
        public string subfolder;
        public float pixelsPerUnit;
        public bool overridePivot;
        public Vector2 pivot;
    }

    /// <summary>A folder of sheets cut into equal tiles.</summary>
    [Serializable]
    public class SlicedSheetSettings : FullSheetSettings
    {
        public int tileWidth;
        public int tileHeight;
    }

    [Serializable]
    private class SettingsFile
    {
        public List<SlicedSheetSettings> sliced = new();
        public List<FullSheetSettings> full = new();
    }

    private const string SettingsPath = "Settings/sprite_settings.json";
    private static SettingsFile settings = new SettingsFile();

    /// <summary>
    /// Rereads the file; a missing or unreadable file is logged and leaves no folder configured.
    /// </summary>
    public static void Reload()
    {
        string path = Path.Combine(Application.streamingAssetsPath, SettingsPath);
        try
        {
            settings = JsonConvert.DeserializeObject<SettingsFile>(File.ReadAllText(path));
        }
        catch (Exception e)
        {
            Debug.LogError($"[SpriteSettings] Could not read {SettingsPath}: {e.Message}");
            settings = new SettingsFile();
        }
    }

    /// <summary>Null when the folder has no sliced settings.</summary>
    public static SlicedSheetSettings GetSlicedSheetSettings(string subfolder) =>
        settings.sliced.FirstOrDefault(s => string.Equals(s.subfolder, subfolder, StringComparison.OrdinalIgnoreCase));

    /// <summary>Null when the folder has no full-sheet settings.</summary>
    public static FullSheetSettings GetFullSheetSettings(string subfolder) =>
        settings.full.FirstOrDefault(s => string.Equals(s.subfolder, subfolder, StringComparison.OrdinalIgnoreCase));
}
