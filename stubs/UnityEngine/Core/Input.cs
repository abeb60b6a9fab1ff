// Stand-in for Unity's Input with no devices attached: no key, button or axis is ever pressed and the
// mouse stays at the origin. Keys reach the game only through KeyBindingManager's injected keys.
namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static bool anyKey => false;
        public static bool anyKeyDown => false;
        public static Vector3 mousePosition => new Vector3(0f, 0f, 0f);
    }
}
