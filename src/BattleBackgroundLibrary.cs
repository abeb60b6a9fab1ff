using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Battle backdrops, loaded on first use from StreamingAssets/Sprites/Backgrounds/{id}.png and
/// kept. Backdrops are drawn with transparent margins, so the stage also asks how far the painted
/// part reaches when it scales one to cover a taller view.
/// </summary>
public static class BattleBackgroundLibrary
{
    private const float PixelsPerUnit = 100f;

    private static readonly Dictionary<string, Sprite> backgrounds = new Dictionary<string, Sprite>();
    private static readonly Dictionary<Sprite, (float bottom, float top)?> extents = new Dictionary<Sprite, (float, float)?>();

    /// <summary>The backdrop for the id, or null when there is no such file.</summary>
    public static Sprite GetBackground(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (backgrounds.TryGetValue(id, out var cached)) return cached;

        string path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Backgrounds", id + ".png");
        Sprite sprite = null;
        if (File.Exists(path))
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.LoadImage(File.ReadAllBytes(path));
            texture.filterMode = FilterMode.Point;
            sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), PixelsPerUnit);
            sprite.name = id;
        }
        else
        {
            Debug.LogWarning($"[BattleBackgroundLibrary] No backdrop '{id}' at {path}");
        }
        backgrounds[id] = sprite;
        return sprite;
    }

    /// <summary>
    /// Lowest and highest painted (not fully transparent) rows of the sprite, in world units from
    /// its pivot. False when the sprite has no painted row.
    /// </summary>
    public static bool TryGetArtExtent(Sprite sprite, out float bottom, out float top)
    {
        bottom = top = 0f;
        if (sprite == null || sprite.texture == null) return false;
        if (!extents.TryGetValue(sprite, out var extent))
            extents[sprite] = extent = Measure(sprite);
        if (extent == null) return false;
        (bottom, top) = extent.Value;
        return true;
    }

    private static (float, float)? Measure(Sprite sprite)
    {
        Texture2D texture = sprite.texture;
        Color32[] pixels = texture.GetPixels32();
        Rect rect = sprite.rect;
        int x0 = (int)rect.x, y0 = (int)rect.y, width = (int)rect.width, height = (int)rect.height;
        int lowest = -1, highest = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (pixels[(y0 + y) * texture.width + x0 + x].a == 0) continue;
                if (lowest < 0) lowest = y;
                highest = y;
                break;
            }
        }
        if (lowest < 0) return null;
        float ppu = sprite.pixelsPerUnit;
        return ((lowest - sprite.pivot.y) / ppu, (highest + 1 - sprite.pivot.y) / ppu);
    }
}
