using System;
using UnityEngine;

/// <summary>
/// Global cursor authority. Hotkeys tell this controller whether mouse or keyboard
/// input owns the experience; UI widgets only observe the change.
/// </summary>
public static class CursorModeService
{
    /// <summary>
    /// This tracks only the cursor mode. Controller use is tracked separately in UsingController.
    /// </summary>
    enum CursorMode { Mouse, Keyboard }

    static readonly string[] ControllerAxes =
    {
        "ControllerHorizontal",
        "ControllerVertical",
        "ControllerDPadHorizontal",
        "ControllerDPadVertical",
        "ControllerRightStickHorizontal",
        "ControllerRightStickVertical",
    };
    /// <summary>
    /// Axis values at or below 0.35 in magnitude are treated as stick drift, not controller use.
    /// </summary>
    const float ControllerAxisDeadzone = 0.35f;

    static CursorMode currentMode = CursorMode.Mouse;
    /// <summary>
    /// Latches on the first ArgumentException and is never cleared, so axis checks stay off for the
    /// rest of the session.
    /// </summary>
    static bool controllerAxesUnavailable;
    static CursorWatcher watcher;
    static bool mouseModeSuppressed;

    /// <summary>
    /// True while a controller is the active input device. Polled every watcher frame,
    /// independently of the mouse/keyboard cursor mode.
    /// </summary>
    public static bool UsingController { get; private set; }

    /// <summary>
    /// Precedence: held joystick buttons, then axes past the deadzone, then keyboard keys. With no
    /// input at all, the previous device stays.
    /// </summary>
    static void PollActiveDevice()
    {
        // Controller buttons are the unambiguous signal; check them first.
        for (KeyCode key = KeyCode.JoystickButton0; key <= KeyCode.JoystickButton19; key++)
        {
            if (!Input.GetKey(key)) continue;
            UsingController = true;
            return;
        }

        if (AnyControllerAxisActive())
        {
            UsingController = true;
            return;
        }

        // Any held keyboard key switches the active device back to the keyboard.
        if (Input.anyKey && AnyKeyboardKeyHeld())
            UsingController = false;
    }

    /// <summary>
    /// Checks the controller-mapped axes (left/right sticks and d-pad) declared in the
    /// input manager.
    /// </summary>
    static bool AnyControllerAxisActive()
    {
        if (controllerAxesUnavailable) return false;

        try
        {
            foreach (var axis in ControllerAxes)
                if (Mathf.Abs(Input.GetAxisRaw(axis)) > ControllerAxisDeadzone) return true;
        }
        catch (ArgumentException)
        {
            // The axes are not declared; treat it as permanently "no controller axes"
            // instead of throwing every poll.
            controllerAxesUnavailable = true;
        }

        return false;
    }

    static bool AnyKeyboardKeyHeld()
    {
        // Walks every KeyCode below Mouse0, which covers the keyboard range and excludes mouse and
        // joystick buttons.
        for (KeyCode key = KeyCode.Backspace; key < KeyCode.Mouse0; key++)
            if (Input.GetKey(key)) return true;
        return false;
    }

    /// <summary>
    /// Switches to keyboard mode, hides the system cursor, and starts watching for mouse
    /// movement to switch back. The optional flag ignores the next mouse-move event after
    /// programmatic cursor centering.
    /// </summary>
    public static void RequestKeyboardMode(bool ignoreNextMouseMove)
    {
        EnsureWatcher();
        // Outside play mode no watcher is created, so the request is ignored and the mode stays
        // unchanged.
        if (watcher == null) return;

        var wasMouseMode = currentMode == CursorMode.Mouse;
        currentMode = CursorMode.Keyboard;
        Cursor.visible = false;
        watcher.StartWatching(ignoreNextMouseMove);
        // Blocks RequestMouseMode calls from UI until real mouse movement arrives through the
        // watcher.
        mouseModeSuppressed = true;

        // Fires only on an actual transition, so repeated keyboard requests do not re-notify.
        if (wasMouseMode) keyboardModeActivated?.Invoke();
    }

    /// <summary>Keyboard mode without ignoring the next mouse move.</summary>
    public static void RequestKeyboardMode() => RequestKeyboardMode(false);

    /// <summary>
    /// Switches back to mouse mode and re-shows the system cursor. Ignored while keyboard
    /// mode suppresses mouse mode until the mouse actually moves.
    /// </summary>
    public static void RequestMouseMode()
    {
        EnsureWatcher();
        InternalRequestMouseMode(false);
    }

    internal static void InternalRequestMouseMode(bool fromMouseMovement)
    {
        EnsureWatcher();
        if (watcher == null) return;

        // Only mouse movement seen by the watcher may end keyboard mode early. Other mouse
        // requests are ignored.
        if (mouseModeSuppressed && !fromMouseMovement) return;

        var wasKeyboardMode = currentMode == CursorMode.Keyboard;
        watcher.StopWatching();
        currentMode = CursorMode.Mouse;
        Cursor.visible = true;
        mouseModeSuppressed = false;

        if (wasKeyboardMode) mouseModeActivated?.Invoke();
    }

    public static event Action MouseModeActivated
    {
        // Subscribing creates the watcher lazily, so listeners receive events without an explicit
        // Initialize call.
        add { EnsureWatcher(); mouseModeActivated += value; }
        remove { mouseModeActivated -= value; }
    }

    public static event Action KeyboardModeActivated
    {
        add { EnsureWatcher(); keyboardModeActivated += value; }
        remove { keyboardModeActivated -= value; }
    }

    public static bool IsMouseMode
    {
        get
        {
            EnsureWatcher();
            return currentMode == CursorMode.Mouse;
        }
    }

    public static bool IsKeyboardMode => !IsMouseMode;

    /// <summary>
    /// Broader than IsKeyboardMode: it also counts either navigator being driven by the keyboard.
    /// </summary>
    public static bool IsKeyboardModeActive =>
        IsKeyboardMode || FieldCursorNavigator.UsingKeyboard || BattleCursorNavigator.UsingKeyboard;

    /// <summary>
    /// Ensures the shared watcher exists. Widget code should call <see cref="Initialize"/>
    /// once or rely on subscription ensuring it lazily.
    /// </summary>
    public static void Initialize() => EnsureWatcher();

    static event Action mouseModeActivated;
    static event Action keyboardModeActivated;

    static void EnsureWatcher()
    {
        if (watcher != null) return;
        if (!Application.isPlaying) return;
        // DontSave keeps the runtime-created object out of saved scenes. Awake also makes it
        // persist across scene loads.
        var go = new GameObject("CursorModeWatcher") { hideFlags = HideFlags.DontSave };
        watcher = go.AddComponent<CursorWatcher>();
    }

    /// <summary>
    /// Dedicated frame-polling watcher for mouse movement and the active input device.
    /// </summary>
    class CursorWatcher : MonoBehaviour
    {
        Vector3 lastMousePosition;
        bool watchingMouse;
        bool ignoreNextMove;

        void Awake()
        {
            DontDestroyOnLoad(gameObject);
            lastMousePosition = Input.mousePosition;
        }

        public bool IsWatching => watchingMouse;

        public void StartWatching(bool ignoreNext)
        {
            watchingMouse = true;
            ignoreNextMove = ignoreNext;
            lastMousePosition = Input.mousePosition;
        }

        public void StopWatching()
        {
            watchingMouse = false;
            ignoreNextMove = false;
            lastMousePosition = Input.mousePosition;
        }

        void Update()
        {
            PollActiveDevice();

            // While idle, the position keeps tracking the mouse, so movement made before watching
            // starts never counts.
            if (!watchingMouse)
            {
                lastMousePosition = Input.mousePosition;
                return;
            }

            var current = Input.mousePosition;
            var delta = current - lastMousePosition;
            // A squared distance over 1 means a move of more than one pixel; smaller jitter is
            // ignored.
            if (delta.sqrMagnitude > 1f)
            {
                // Only one move is swallowed. The flag clears and the baseline updates, so the
                // next real move switches the mode.
                if (ignoreNextMove)
                {
                    // This move came from programmatic centering, not the user.
                    ignoreNextMove = false;
                }
                else
                {
                    InternalRequestMouseMode(true);
                    lastMousePosition = current;
                    return;
                }
            }

            lastMousePosition = current;
        }
    }
}
