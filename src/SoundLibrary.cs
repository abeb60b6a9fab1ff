using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Indexes the sound files under StreamingAssets/Sounds by id: the path below that folder without
/// its extension, so Sounds/battle/hit.wav is "battle/hit". A file's bytes are read on first use
/// and kept.
/// </summary>
public static class SoundLibrary
{
    static readonly string[] Extensions = { ".wav", ".ogg", ".mp3" };

    static Dictionary<string, string> paths;
    static readonly Dictionary<string, byte[]> Loaded = new Dictionary<string, byte[]>();

    static string Root => Path.Combine(Application.streamingAssetsPath, "Sounds");

    static Dictionary<string, string> Paths
    {
        get
        {
            if (paths != null) return paths;
            paths = new Dictionary<string, string>();
            if (!Directory.Exists(Root)) return paths;
            foreach (string file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
            {
                if (!Extensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
                string id = Path.ChangeExtension(Path.GetRelativePath(Root, file), null).Replace('\\', '/').ToLowerInvariant();
                paths[id] = file;
            }
            return paths;
        }
    }

    /// <summary>Every id there is a file for, in order.</summary>
    public static List<string> AllIds => Paths.Keys.OrderBy(id => id).ToList();

    /// <summary>The sound's data, or null for an unknown id or a file that can't be read.</summary>
    public static byte[] Get(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        id = id.ToLowerInvariant();
        if (Loaded.TryGetValue(id, out byte[] data)) return data;
        if (!Paths.TryGetValue(id, out string path)) return null;
        try
        {
            data = File.ReadAllBytes(path);
            if (data.Length == 0) data = null;
        }
        catch (IOException e)
        {
            Debug.LogWarning($"[SoundLibrary] Could not read {path}: {e.Message}");
            data = null;
        }
        Loaded[id] = data;
        return data;
    }
}
