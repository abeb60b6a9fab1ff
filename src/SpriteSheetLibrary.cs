/*
 * Loads sprite sheets and animation clips from disk once, the first time any member of the class
 * is touched, and serves them by lowercase name. The static constructor reads the slicing settings
 * and fills five dictionaries: four from PNGs cut into fixed-size tiles, and one where each PNG
 * becomes a single sprite. It then reads the two shared clip lists from JSON. Files whose names
 * share a key, once their trailing number is dropped, are merged into one frame list. Lookups
 * return a fresh array copied from that list, or an empty array with a warning when the key is
 * missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;

public static class SpriteSheetLibrary
{
    private static readonly Dictionary<string, List<Sprite>> jobBattleSpriteSheets
        = new Dictionary<string, List<Sprite>>();
    private static readonly Dictionary<string, List<Sprite>> enemyBattleSpriteSheets
        = new Dictionary<string, List<Sprite>>();
    private static readonly Dictionary<string, List<Sprite>> jobFieldSpriteSheets
        = new Dictionary<string, List<Sprite>>();
    private static readonly Dictionary<string, List<Sprite>> enemyFieldSpriteSheets
        = new Dictionary<string, List<Sprite>>();
    private static readonly Dictionary<string, List<Sprite>> objectFieldSpriteSheets
        = new Dictionary<string, List<Sprite>>();
    private static List<SpriteAnimationClip> sharedBattleClips;
    private static List<SpriteAnimationClip> sharedFieldClips;

    static SpriteSheetLibrary()
    {
        // Settings are reloaded first because every LoadSlicedSheet and LoadFullSheet call below
        // reads them. The dictionaries are filled only here, so files added after the first access
        // are never seen.
        SpriteSettings.Reload();
        LoadSlicedSheet("Field/Jobs", jobFieldSpriteSheets);
        LoadSlicedSheet("Field/Enemies", enemyFieldSpriteSheets);
        LoadSlicedSheet("Field/Objects", objectFieldSpriteSheets);
        LoadSlicedSheet("Battle/Jobs", jobBattleSpriteSheets);
        // Battle enemies are loaded as whole images, one sprite per file, rather than cut into
        // tiles.
        LoadFullSheet("Battle/Enemies", enemyBattleSpriteSheets);
        LoadSharedBattleClips();
        LoadSharedFieldClips();
    }

    // Pulls the lowercase key out of a frame filename: "cloe_down_5" -> "cloe_down",
    // "emy_9" -> "emy". The key is everything before the final "_number".
    // Without a numeric suffix the whole name is the key.
    private static string GetKeyFromFileName(string fileName)
    {
        int us = fileName.LastIndexOf('_');
        // Requiring us > 0 keeps a name such as "_3" whole. A negative suffix also parses, so
        // "bat_-2" gives the key "bat".
        if (us > 0 && int.TryParse(fileName.Substring(us + 1), out _))
            return fileName.Substring(0, us).ToLowerInvariant();
        return fileName.ToLowerInvariant();
    }

    private static void LoadSpriteSheetsFrom(
        string subfolder,
        Dictionary<string, List<Sprite>> targetDict,
        int tileWidth,
        int tileHeight,
        float pixelsPerUnit,
        Vector2? pivotOverride = null)
    {
        string spritesPath = Path.Combine(Application.streamingAssetsPath, "Sprites", subfolder);
        if (!Directory.Exists(spritesPath))
        {
            Debug.LogWarning($"[SpriteSheetLibrary] Directory not found: {spritesPath}");
            return;
        }

        // Every file with a matching key lands in the same list, so "cloe_down_1.png" and
        // "cloe_down_2.png" both feed "cloe_down". The folder's listing order is not relied on,
        // because the sort below reorders each list.
        foreach (var file in Directory.GetFiles(spritesPath, "*.png"))
        {
            string fileName = Path.GetFileNameWithoutExtension(file);
            string key = GetKeyFromFileName(fileName);

            var texture = LoadTexture(file);
            var sprites = SliceSpriteSheet(texture, tileWidth, tileHeight, pixelsPerUnit, pivotOverride, fileName);

            if (!targetDict.TryGetValue(key, out var list))
                targetDict[key] = list = new List<Sprite>();

            // Sliced names are "{file}_{index}", so the sort below strips the index to recover the
            // file name. It orders files by their trailing number, breaks ties by ordinal file
            // name, then orders frames by index. With files "x_10" and "x_2", every frame of "x_2"
            // comes first, unlike a plain string sort. Every key in the target dictionary is
            // re-sorted, not just the new ones.
            list.AddRange(sprites);
        }

        // After loading all sheets, order them by file number, then by frame number within each file
        foreach (var key in targetDict.Keys.ToList())
            targetDict[key] = targetDict[key]
                .OrderBy(s => GetFrameNumber(s.name.Substring(0, s.name.LastIndexOf('_'))))
                .ThenBy(s => s.name.Substring(0, s.name.LastIndexOf('_')), System.StringComparer.Ordinal)
                .ThenBy(s => GetFrameNumber(s.name))
                .ToList();
    }

    private static void LoadFullSpritesFrom(
        string subfolder,
        Dictionary<string, List<Sprite>> targetDict,
        float pixelsPerUnit,
        Vector2? pivotOverride = null)
    {
        string spritesPath = Path.Combine(Application.streamingAssetsPath, "Sprites", subfolder);
        if (!Directory.Exists(spritesPath))
        {
            Debug.LogWarning($"[SpriteSheetLibrary] Directory not found: {spritesPath}");
            return;
        }

        foreach (var file in Directory.GetFiles(spritesPath, "*.png"))
        {
            string fileName = Path.GetFileNameWithoutExtension(file);
            string key = GetKeyFromFileName(fileName);

            var texture = LoadTexture(file);
            var rect = new Rect(0, 0, texture.width, texture.height);
            // Without an override the pivot is the image centre. Unlike the sliced path, these
            // lists are not re-sorted, so sprites keep the order in which the folder was listed.
            var pivot = pivotOverride ?? Vector2.one * 0.5f;
            var sprite = Sprite.Create(texture, rect, pivot, pixelsPerUnit);
            // The name is the plain file name, with no frame index appended.
            sprite.name = fileName;

            if (!targetDict.TryGetValue(key, out var list))
                targetDict[key] = list = new List<Sprite>();

            list.Add(sprite);
        }
    }

    /// <summary>
    /// Load a PNG from disk and configure it with pixel-art settings.
    /// </summary>
    private static Texture2D LoadTexture(string filePath)
    {
        byte[] bytes = File.ReadAllBytes(filePath);
        // The 2x2 size is a placeholder that LoadImage replaces with the decoded image size. Point
        // filtering, clamping and no mipmaps keep pixel edges sharp.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.LoadImage(bytes);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Point;
        tex.anisoLevel = 0;
        return tex;
    }

    /// <summary>
    /// Splits a single texture into sprites, top row first.
    /// </summary>
    private static List<Sprite> SliceSpriteSheet(
        Texture2D texture,
        int width,
        int height,
        float pixelsPerUnit,
        Vector2? pivotOverride,
        string baseName)
    {
        var sprites = new List<Sprite>();
        // Integer division drops partial tiles. A 100-pixel-wide sheet with 32-pixel tiles gives 3
        // columns, and the last 4 pixels are ignored.
        int cols = texture.width / width;
        int rows = texture.height / height;
        var defaultPivot = pivotOverride ?? new Vector2(0.5f, 0.5f);

        // Texture rects start at the bottom-left, so counting rows down from rows - 1 emits the
        // top row first. In a 2x2 grid, index 0 is top-left, 1 top-right, 2 bottom-left and 3
        // bottom-right.
        for (int row = rows - 1; row >= 0; row--)
        {
            for (int col = 0; col < cols; col++)
            {
                var rect = new Rect(col * width, row * height, width, height);
                var sprite = Sprite.Create(texture, rect, defaultPivot, pixelsPerUnit);
                // The index is the running count across all rows. These are the names the sort in
                // LoadSpriteSheetsFrom reads back.
                sprite.name = $"{baseName}_{sprites.Count}";
                sprites.Add(sprite);
            }
        }
        return sprites;
    }

    // Extracts the trailing frame number from a sprite name
    private static int GetFrameNumber(string spriteName)
    {
        var split = spriteName.Split('_');
        if (split.Length < 2)
            return 0;
        // Only the last underscore-separated part counts. "cloe_down_5_3" gives 3, while a name
        // with no underscore or a non-numeric tail such as "cloe_down" gives 0.
        string lastPart = split[split.Length - 1];
        return int.TryParse(lastPart, out int frameNumber) ? frameNumber : 0;
    }

    private static void LoadSlicedSheet(string subfolder, Dictionary<string, List<Sprite>> targetDict)
    {
        // Settings are looked up by the folder name passed in, but the files are read from
        // settings.subfolder.
        var settings = SpriteSettings.GetSlicedSheetSettings(subfolder);
        if (settings == null)
        {
            Debug.LogError($"[SpriteSheetLibrary] Missing sliced sprite settings for {subfolder}");
            return;
        }

        // A null pivot tells the slicer to use the tile centre.
        LoadSpriteSheetsFrom(
            settings.subfolder,
            targetDict,
            settings.tileWidth,
            settings.tileHeight,
            settings.pixelsPerUnit,
            settings.overridePivot ? settings.pivot : (Vector2?)null);
    }

    private static void LoadFullSheet(string subfolder, Dictionary<string, List<Sprite>> targetDict)
    {
        var settings = SpriteSettings.GetFullSheetSettings(subfolder);
        if (settings == null)
        {
            Debug.LogError($"[SpriteSheetLibrary] Missing full sprite settings for {subfolder}");
            return;
        }

        LoadFullSpritesFrom(
            settings.subfolder,
            targetDict,
            settings.pixelsPerUnit,
            settings.overridePivot ? settings.pivot : (Vector2?)null);
    }


    /// <summary>
    /// JsonUtility cannot read a bare top-level array, so the clip files are expected to be an
    /// object whose "clips" field holds the list.
    /// </summary>
    [System.Serializable]
    private class AnimationClipListWrapper
    {
        public List<SpriteAnimationClip> clips;
    }

    private static void LoadSharedBattleClips()
    {
        string jsonPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/battle_animations.json");
        // A missing file is logged and replaced by an empty list, so later lookups still succeed,
        // with no clips.
        if (File.Exists(jsonPath))
        {
            string json = File.ReadAllText(jsonPath);
            sharedBattleClips = JsonUtility.FromJson<AnimationClipListWrapper>(json).clips;
        }
        else
        {
            Debug.LogError($"[SpriteSheetLibrary] battle_animations.json not found in StreamingAssets/Settings");
            sharedBattleClips = new List<SpriteAnimationClip>();
        }
    }

    private static void LoadSharedFieldClips()
    {
        string jsonPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/field_animations.json");
        // Works the same way as the battle clips, but reads field_animations.json instead.
        if (File.Exists(jsonPath))
        {
            var wrapper = JsonUtility.FromJson<AnimationClipListWrapper>(File.ReadAllText(jsonPath));
            sharedFieldClips = wrapper.clips;
        }
        else
        {
            Debug.LogError("[SpriteSheetLibrary] field_animations.json not found in StreamingAssets/Settings");
            sharedFieldClips = new List<SpriteAnimationClip>();
        }
    }


    // Battle Sprites for Jobs
    public static Sprite[] GetBattleSpritesForJob(string job)
    {
        // Keys were lowercased at load, so lookup ignores case. ToArray gives the caller its own
        // array, so changing it leaves the stored list intact, while the Sprite objects themselves
        // are shared.
        string key = job.ToLowerInvariant();
        if (jobBattleSpriteSheets.TryGetValue(key, out var s))
            return s.ToArray();
        Debug.LogWarning($"[SpriteSheetLibrary] No battle sprites found for job {job}");
        return new Sprite[0];
    }

    // Field Sprites for Jobs
    public static Sprite[] GetFieldSpritesForJob(string job)
    {
        string key = job.ToLowerInvariant();
        if (jobFieldSpriteSheets.TryGetValue(key, out var s))
            return s.ToArray();
        Debug.LogWarning($"[SpriteSheetLibrary] No field sprites found for job {job}");
        return new Sprite[0];
    }

    // Battle Sprites for Enemies
    public static Sprite[] GetBattleSpritesForEnemy(string enemy)
    {
        string key = enemy.ToLowerInvariant();
        if (enemyBattleSpriteSheets.TryGetValue(key, out var s))
            return s.ToArray();
        Debug.LogWarning($"[SpriteSheetLibrary] No battle sprites found for enemy {enemy}");
        return new Sprite[0];
    }

    /// <summary>
    /// Follows the same pattern as the job lookups, against the sheets from Field/Objects.
    /// </summary>
    public static Sprite[] GetFieldSpritesForObject(string obj)
    {
        string key = obj.ToLowerInvariant();
        if (objectFieldSpriteSheets.TryGetValue(key, out var s))
            return s.ToArray();
        Debug.LogWarning($"[SpriteSheetLibrary] No field sprites found for obj {obj}");
        return new Sprite[0];
    }

    /// <summary>
    /// Follows the same pattern, against the sheets from Field/Enemies.
    /// </summary>
    public static Sprite[] GetFieldSpritesForEnemy(string enemy)
    {
        string key = enemy.ToLowerInvariant();
        if (enemyFieldSpriteSheets.TryGetValue(key, out var s))
            return s.ToArray();
        Debug.LogWarning($"[SpriteSheetLibrary] No field sprites found for enemy {enemy}");
        return new Sprite[0];
    }
    // Return the shared battle clips
    public static List<SpriteAnimationClip> GetSharedBattleClips()
    {
        // Returns the stored list itself, not a copy, so changes a caller makes are seen by every
        // later caller. The fallback only applies if the field is null.
        return sharedBattleClips
            ?? new List<SpriteAnimationClip>();
    }

    public static List<SpriteAnimationClip> GetSharedFieldClips()
    {
        return sharedFieldClips
            ?? new List<SpriteAnimationClip>();
    }

}
