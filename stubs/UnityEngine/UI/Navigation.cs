// Stand-in for Unity UI's Navigation: how a Selectable hands focus on with the arrow keys.
namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }

        public Mode mode { get; set; }
    }
}
