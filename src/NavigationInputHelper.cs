using UnityEngine;

/// <summary>
/// Turns keyboard, injected and controller input into one navigation direction per frame, with a
/// press, then a RepeatDelay pause, then a repeat every RepeatInterval.
/// </summary>
internal static class NavigationInputHelper
{
    /// <summary>
    /// Example: holding right from t=0 yields moves at 0, 0.35, 0.43 and 0.51 seconds.
    /// </summary>
    internal const float RepeatDelay = 0.35f;  // Initial delay before repeat (seconds)
    internal const float RepeatInterval = 0.08f;  // Time between repeats (seconds)

    // Analog stick threshold
    private const float StickThreshold = 0.5f;

    // D-pad tighter threshold - requires nearly full deflection to prevent
    // accidental triggering when d-pad rests in adjacent positions
    private const float DPadThreshold = 0.9f;

    /// <summary>
    /// Frame stamp that keeps the stick cache shifting only once per frame, however many directions
    /// are queried.
    /// </summary>
    private static int stickCacheFrame = -1;
    private static Vector2? currentFrameStickDir;
    private static Vector2? previousFrameStickDir;

    /// <summary>
    /// Call once per frame; the ref state is owned by the caller and must persist between frames.
    /// Returns null when nothing new should move the selection.
    /// </summary>
    internal static Vector2? GetNavigationDirection(ref bool navigationConsumed, ref Vector2? lastNavigationDir, ref float nextNavigationRepeatTime)
    {
        // Use KeyBindingManager for keyboard and stick input
        if (KeyBindingManager.Instance == null) return null;

        // If navigation was consumed, require release before accepting new input
        if (navigationConsumed)
        {
            // Stays locked until every key and stick is released, so a hold that caused an action
            // cannot also navigate afterwards.
            if (!AnyNavigationHeld())
            {
                navigationConsumed = false;
                lastNavigationDir = null;
            }
            return null;
        }

        // Check for new press on any direction
        Vector2? pressedDir = GetPressedNavigationDirection();
        if (pressedDir.HasValue)
        {
            lastNavigationDir = pressedDir;
            // Unscaled time keeps repeat timing working while the game is paused or time-scaled.
            nextNavigationRepeatTime = Time.unscaledTime + RepeatDelay;
            return pressedDir;
        }

        // Re-evaluate held direction (controller D-pad needs this each frame)
        Vector2? heldDir = GetHeldNavigationDirection();

        // Clearing the last direction makes the next hold count as fresh and wait the full delay.
        if (!heldDir.HasValue)
        {
            // No longer holding anything
            lastNavigationDir = null;
            return null;
        }

        // Check if held direction changed (mixing injected and controller input)
        if (!lastNavigationDir.HasValue || heldDir.Value != lastNavigationDir.Value)
        {
            // A direction switch while holding, such as a D-pad rolling from up to right, moves at
            // once and restarts the initial delay.
            lastNavigationDir = heldDir;
            nextNavigationRepeatTime = Time.unscaledTime + RepeatDelay;
            return heldDir;
        }

        // Same direction still held - check for repeat
        if (Time.unscaledTime >= nextNavigationRepeatTime)
        {
            // Measured from now rather than the previous deadline, so a long frame delays the next
            // repeat instead of firing several at once.
            nextNavigationRepeatTime = Time.unscaledTime + RepeatInterval;
            return heldDir;
        }

        return null;
    }

    /// <summary>
    /// Call when the navigation context changes; anything held at that moment must be released
    /// before it navigates.
    /// </summary>
    internal static void SyncNavigationState(ref bool navigationConsumed, ref Vector2? lastNavigationDir, ref float nextNavigationRepeatTime)
    {
        navigationConsumed = AnyNavigationHeld();
        lastNavigationDir = null;
        nextNavigationRepeatTime = 0f;
    }

    internal static bool AnyNavigationHeld()
    {
        if (KeyBindingManager.Instance == null)
            return false;

        return KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateUp)
            || KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateDown)
            || KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateLeft)
            || KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateRight)
            || GetStickDirection().HasValue;
    }

    /// <summary>
    /// Keys report presses directly; the stick only counts on the frame it first reaches this
    /// direction, so a held stick yields one press.
    /// </summary>
    internal static bool IsDirectionPressed(KeyBindingManager.GameAction action, Vector2 direction)
    {
        // Check keyboard/button press (handles both key and injected input)
        if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(action))
            return true;

        // Check stick direction with edge detection
        if (Time.frameCount != stickCacheFrame)
        {
            // The previous value only refreshes on frames this method runs; after skipped frames,
            // a stick still held can look newly pressed.
            previousFrameStickDir = currentFrameStickDir;
            currentFrameStickDir = GetStickDirection();
            stickCacheFrame = Time.frameCount;
        }

        return currentFrameStickDir.HasValue
            && currentFrameStickDir.Value == direction
            && (!previousFrameStickDir.HasValue || previousFrameStickDir.Value != direction);
    }

    /// <summary>
    /// Both injected holds and every bound physical key must be up. No manager counts as released,
    /// so callers never wait forever.
    /// </summary>
    internal static bool KeysReleased(KeyBindingManager.GameAction action)
    {
        if (KeyBindingManager.Instance == null)
            return true;

        // If injected input is still held, keys are not released
        if (KeyBindingManager.Instance.IsInjectedHeld(action))
            return false;

        // KeyCode.None marks an unbound slot and is skipped.
        var keys = KeyBindingManager.Instance.GetKeys(action);
        foreach (var key in keys)
        {
            if (key != KeyCode.None && Input.GetKey(key))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Fixed priority up, down, left, right when several are pressed on one frame.
    /// </summary>
    private static Vector2? GetPressedNavigationDirection()
    {
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.NavigateUp))
            return Vector2.up;
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.NavigateDown))
            return Vector2.down;
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.NavigateLeft))
            return Vector2.left;
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.NavigateRight))
            return Vector2.right;
        return null;
    }

    /// <summary>
    /// Gets held navigation direction. This includes controller sticks which need
    /// to be checked every frame (axes don't generate Unity key events).
    /// </summary>
    private static Vector2? GetHeldNavigationDirection()
    {
        if (KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateUp))
            return Vector2.up;
        if (KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateDown))
            return Vector2.down;
        if (KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateLeft))
            return Vector2.left;
        if (KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateRight))
            return Vector2.right;

        // Check stick (needed for controller D-pad and analog stick)
        return GetStickDirection();
    }

    // Dedicated stick axis check, falling back to the D-pad axes while the stick is in its deadzone
    internal static Vector2? GetStickDirection()
    {
        // Don't process stick input when console is open
        if (DebugConsole.Instance != null && DebugConsole.Instance.isOpen)
            return null;

        // Check primary stick axes
        float h = Input.GetAxis("ControllerHorizontal");
        // Primary stick takes precedence; the D-pad axes are read only when both stick axes sit
        // under 0.5.
        float v = Input.GetAxis("ControllerVertical");

        // If primary axes are in deadzone, check D-pad axes
        if (Mathf.Abs(h) < StickThreshold && Mathf.Abs(v) < StickThreshold)
        {
            float dpadH = Input.GetAxis("ControllerDPadHorizontal");
            float dpadV = Input.GetAxis("ControllerDPadVertical");

            // Use tighter threshold for D-pad to prevent accidental triggering
            // when d-pad rests in adjacent positions
            if (Mathf.Abs(dpadH) < DPadThreshold && Mathf.Abs(dpadV) < DPadThreshold)
                return null;

            // Past this point at least one axis exceeds its threshold, so the dominant-axis choice
            // never returns a direction from noise alone.
            h = dpadH;
            v = dpadV;
        }

        // Determine dominant axis
        if (Mathf.Abs(h) >= Mathf.Abs(v))
            return h > 0 ? Vector2.right : Vector2.left;
        else
            return v > 0 ? Vector2.up : Vector2.down;
    }

    /// <summary>
    /// Returns 0 while the debug console is open so controller input cannot act behind it.
    /// </summary>
    internal static float GetRightStickHorizontal()
    {
        // Don't process stick input when console is open
        if (DebugConsole.Instance != null && DebugConsole.Instance.isOpen)
            return 0f;

        return Input.GetAxis("ControllerRightStickHorizontal");
    }

    internal static float GetRightStickVertical()
    {
        // Don't process stick input when console is open
        if (DebugConsole.Instance != null && DebugConsole.Instance.isOpen)
            return 0f;

        return Input.GetAxis("ControllerRightStickVertical");
    }
}
