// Stand-ins for small Unity enums the game passes around (with Unity's values): object flags, the Find*
// options and the load type of [RuntimeInitializeOnLoadMethod].
namespace UnityEngine
{
    /// <summary>Headless nothing is saved, so the flags are only kept on the object.</summary>
    [System.Flags]
    public enum HideFlags { None = 0, DontSave = 52 }

    public enum FindObjectsInactive { Exclude, Include }

    /// <summary>Results come in hierarchy order.</summary>
    public enum FindObjectsSortMode { None }

    /// <summary>Every such method runs once at start, before the first scene loads.</summary>
    public enum RuntimeInitializeLoadType { BeforeSceneLoad = 1 }
}
