// Stand-in for Unity's Input with a plain keyboard and mouse (a device stand-in, not real devices): the
// start and the tests press and release keys and mouse buttons and move the mouse through the stand-in-only
// Press/Release/PressMouse/ReleaseMouse/MoveMouse calls. A press made before or during frame N reads as
// down on frame N+1 exactly once, as a key going down between frames; it is held until released.
// "Horizontal"/"Vertical" come from the arrows and WASD, as Unity's default input axes; "Submit" from
// Return, keypad Enter, Space and joystick button 0. Axes no device here drives read 0.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> pressFrame = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> releaseFrame = new Dictionary<KeyCode, int>();
        static Vector3 mouse;

        /// <summary>Stand-in only: puts a key (or a mouse button's KeyCode) down.</summary>
        public static void Press(KeyCode key)
        {
            held.Add(key);
            pressFrame[key] = Time.frameCount;
        }

        /// <summary>Stand-in only: lets a key go.</summary>
        public static void Release(KeyCode key)
        {
            if (held.Remove(key)) releaseFrame[key] = Time.frameCount;
        }

        public static void PressMouse(int button) => Press(KeyCode.Mouse0 + button);

        public static void ReleaseMouse(int button) => Release(KeyCode.Mouse0 + button);

        /// <summary>Stand-in only: moves the mouse to a screen position.</summary>
        public static void MoveMouse(Vector3 position) => mouse = position;

        /// <summary>Stand-in only: every key up, the mouse back at the origin.</summary>
        internal static void ResetDevices()
        {
            held.Clear();
            pressFrame.Clear();
            releaseFrame.Clear();
            mouse = Vector3.zero;
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => pressFrame.TryGetValue(key, out int frame) && Time.frameCount == frame + 1;

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) =>
            releaseFrame.TryGetValue(KeyCode.Mouse0 + button, out int frame) && Time.frameCount == frame + 1;

        public static bool GetButtonDown(string buttonName) => buttonName == "Submit"
            && (GetKeyDown(KeyCode.Return) || GetKeyDown(KeyCode.KeypadEnter) || GetKeyDown(KeyCode.Space) || GetKeyDown(KeyCode.JoystickButton0));

        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Axis(KeyCode.LeftArrow, KeyCode.A, KeyCode.RightArrow, KeyCode.D);
                case "Vertical": return Axis(KeyCode.DownArrow, KeyCode.S, KeyCode.UpArrow, KeyCode.W);
                default: return 0f;
            }
        }

        static float Axis(KeyCode negative, KeyCode altNegative, KeyCode positive, KeyCode altPositive) =>
            (GetKey(positive) || GetKey(altPositive) ? 1f : 0f) - (GetKey(negative) || GetKey(altNegative) ? 1f : 0f);

        public static bool anyKey => held.Count > 0;

        public static bool anyKeyDown => pressFrame.Values.Any(frame => Time.frameCount == frame + 1);

        public static Vector3 mousePosition => mouse;
    }
}
