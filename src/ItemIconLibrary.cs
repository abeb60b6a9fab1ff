using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Item icons, read as PNG files from StreamingAssets/Sprites/Icons/Items by icon id. Hits and
/// misses are both cached, so each file is read at most once.
/// </summary>
public static class ItemIconLibrary
{
    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

    public static Sprite GetIcon(string iconId) => Load("Items", iconId);

    /// <summary>Shows the item's icon on the image, or hides the image when there is none.</summary>
    public static void Apply(Image image, string iconId)
    {
        if (image == null) return;
        Sprite sprite = GetIcon(iconId);
        image.sprite = sprite;
        image.enabled = sprite != null;
    }

    /// <summary>Loads Sprites/Icons/<paramref name="folder"/>/<paramref name="key"/>.png as a point-filtered sprite.</summary>
    internal static Sprite Load(string folder, string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        string cacheKey = folder + "/" + key.ToLowerInvariant();
        if (Cache.TryGetValue(cacheKey, out Sprite cached)) return cached;

        Sprite sprite = null;
        string path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Icons", folder, key.ToLowerInvariant() + ".png");
        if (File.Exists(path))
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (texture.LoadImage(File.ReadAllBytes(path)))
            {
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = key;
            }
        }
        Cache[cacheKey] = sprite;
        return sprite;
    }
}
