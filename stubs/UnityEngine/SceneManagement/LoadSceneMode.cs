// Stand-in for Unity's LoadSceneMode: Single replaces the loaded scenes, Additive adds beside them.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
}
