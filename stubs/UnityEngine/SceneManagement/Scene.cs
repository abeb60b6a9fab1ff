// Stand-in for Unity's Scene: a handle on a loaded (or loading) scene. A default or unloaded one is not
// valid.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>The engine's record of one scene: its name, its root objects and whether it is loaded.</summary>
    internal sealed class SceneData
    {
        internal readonly string name;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal bool loaded, unloaded;

        internal SceneData(string name) { this.name = name; }
    }

    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data) { this.data = data; }

        public string name => data?.name;

        public bool isLoaded => data != null && data.loaded;

        public bool IsValid() => data != null && !data.unloaded;

        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.ToArray();
    }
}
