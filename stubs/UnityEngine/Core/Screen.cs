// Stand-in for Unity's Screen: the headless screen has the 1920x1080 size the UI is laid out for.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }
}
