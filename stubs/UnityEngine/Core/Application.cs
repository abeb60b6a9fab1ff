// Stand-in for Unity's Application, headless: it is playing, in batch mode, and its data lives in the
// project's Assets/ folder, found from the working directory upwards.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static string assets;

        /// <summary>The Assets/ folder of the nearest directory, from the working directory up, that holds
        /// Assets/StreamingAssets (the working directory's Assets/ when none does).</summary>
        public static string dataPath
        {
            get
            {
                if (assets != null) return assets;
                for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "Assets", "StreamingAssets")))
                        return assets = Path.Combine(dir.FullName, "Assets");
                return assets = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
            }
        }

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static bool isPlaying => true;

        public static bool isBatchMode => true;

        /// <summary>Sets the fixed frame step (see Time); 0 or below means 60 frames a second.</summary>
        public static int targetFrameRate { get; set; } = -1;
    }
}
