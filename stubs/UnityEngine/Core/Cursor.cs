// Stand-in for Unity's Cursor: only whether the (absent) pointer is shown.
namespace UnityEngine
{
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
