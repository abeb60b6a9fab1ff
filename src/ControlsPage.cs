using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The keyboard and controller layout screen: one row per game action with three binding cells -
/// <b>Key</b> and <b>Alt Key</b> for the keyboard and <b>Controller</b> for a gamepad button. The four
/// directions move the menu with the stick or D-pad, so their controller column shows that instead of
/// a cell. Built by code into whatever parent it is given. The rows sit in a scrollport because there
/// are too many to fit at once.
///
/// Capturing. Confirm on a cell waits for the next switch, and which class of switch counts follows
/// the cell's own column - a Key or Alt Key cell hears the whole keyboard, a Controller cell any gamepad
/// button only. Esc or a mouse click backs a capture out; Backspace or Delete clears a keyboard cell.
/// A capture that sees nothing inside six seconds ends and keeps the previous value.
/// </summary>
public class ControlsPage : MonoBehaviour
{
    const float CaptureSeconds = 6f;

    // ---- footprint --------------------------------------------------------------------------

    public const float Width = 1250f;
    public const float Height = 660f;

    const float HeaderHeight = 44f;
    const float HintHeight = 44f;
    const float RowHeight = 58f;

    const float LabelWidth = 430f;
    const float CellWidth = 220f;
    const float CellHeight = 48f;
    const float CellGap = 20f;

    static readonly Color BackingColor = new Color(0f, 0f, 0f, 0.86f);
    static readonly Color DimText = new Color(0.66f, 0.66f, 0.63f, 1f);
    static readonly Color WarnText = new Color(1f, 0.72f, 0.4f, 1f);

    /// <summary>The rows in display order, Confirm first.</summary>
    static readonly (KeyBindingManager.GameAction Action, string Label)[] Rows =
    {
        (KeyBindingManager.GameAction.Confirm, "Confirm"),
        (KeyBindingManager.GameAction.Cancel, "Cancel"),
        (KeyBindingManager.GameAction.NavigateUp, "Up"),
        (KeyBindingManager.GameAction.NavigateDown, "Down"),
        (KeyBindingManager.GameAction.NavigateLeft, "Left"),
        (KeyBindingManager.GameAction.NavigateRight, "Right"),
        (KeyBindingManager.GameAction.FieldMenu, "Menu / Pause"),
        (KeyBindingManager.GameAction.OpenCombatLog, "Combat Log"),
        (KeyBindingManager.GameAction.ToggleBattleSpeed, "Battle Speed"),
        (KeyBindingManager.GameAction.ToggleMultiTarget, "Target All"),
        (KeyBindingManager.GameAction.ToggleTickDisplay, "Show Ticks"),
        (KeyBindingManager.GameAction.ToggleStatusLock, "Lock Statuses"),
        (KeyBindingManager.GameAction.ToggleKeyItemBarLock, "Browse Relics"),
        (KeyBindingManager.GameAction.ToggleFormation, "Reorder Party"),
    };

    /// <summary>The actions that must keep at least one keyboard key. The four directions among them
    /// show the stick / D-pad in place of a controller cell.</summary>
    static readonly KeyBindingManager.GameAction[] NeedsAKey =
    {
        KeyBindingManager.GameAction.NavigateUp, KeyBindingManager.GameAction.NavigateDown,
        KeyBindingManager.GameAction.NavigateLeft, KeyBindingManager.GameAction.NavigateRight,
        KeyBindingManager.GameAction.Confirm, KeyBindingManager.GameAction.Cancel,
    };

    /// <summary>Every keyboard key (every KeyCode below the mouse buttons), gathered once rather than
    /// per capture frame.</summary>
    static KeyCode[] keyboardKeys;
    static KeyCode[] KeyboardKeys
    {
        get
        {
            // The list is built on first use and then shared by every page. The sweep in ReadPress
            // returns the first match, so the order of this array decides which key wins when two
            // go down on the same frame.
            if (keyboardKeys != null) return keyboardKeys;
            List<KeyCode> keys = new List<KeyCode>();
            foreach (KeyCode key in System.Enum.GetValues(typeof(KeyCode)))
            {
                // Unity's KeyCode enum lists every value below Mouse0 as a keyboard key, and the
                // mouse and joystick codes come after it. None is excluded because it is the
                // unbound mark.
                if (key <= KeyCode.None || key >= KeyCode.Mouse0) continue;
                // GetValues can return the same value more than once when the enum has aliases, so
                // duplicates are dropped here to keep each key down to a single check per frame.
                if (!keys.Contains(key)) keys.Add(key);
            }
            return keyboardKeys = keys.ToArray();
        }
    }

    // ---- state ------------------------------------------------------------------------------

    readonly List<BindingCell> cells = new List<BindingCell>();
    readonly List<MonoBehaviour> hoverTargets = new List<MonoBehaviour>();

    ConfigOptionEntry resetEntry;
    ScrollRect scroll;
    TextMeshProUGUI hint;
    Color highlightColor;

    bool justReset;

    /// <summary>The cell waiting for a key, if any.</summary>
    BindingCell capturing;
    int captureStartedFrame;
    float captureDeadline;

    /// <summary>A key handed in by a test: it bypasses the real-key sweep in <see cref="Update"/>.</summary>
    KeyCode? injected;

    public bool IsOpen => gameObject.activeSelf;

    /// <summary>The name of the cell waiting for a key. Null when nothing is waiting.</summary>
    public string CapturingName => capturing != null ? capturing.name : null;

    public string HintText => hint != null ? hint.text : string.Empty;

    public IReadOnlyList<MonoBehaviour> HoverTargets => hoverTargets;

    /// <summary>Builds the page into <paramref name="parent"/> and starts it closed.</summary>
    public static ControlsPage Create(Transform parent)
    {
        var root = CodeUIBuilder.CreateRect(parent, "ControlsPage");
        var page = root.gameObject.AddComponent<ControlsPage>();
        page.Build(root);
        root.gameObject.SetActive(false);
        return page;
    }

    // ---- lifecycle --------------------------------------------------------------------------

    public void Open()
    {
        justReset = false;
        gameObject.SetActive(true);
        RefreshAll();
        SetHint(null);
        scroll.verticalNormalizedPosition = 1f;
    }

    public void Close()
    {
        CancelCapture(null);
        gameObject.SetActive(false);
    }

    void OnDisable()
    {
        CancelCapture(null);
    }

    // ---- capturing --------------------------------------------------------------------------

    void BeginCapture(BindingCell cell)
    {
        // Only one cell waits at a time. Starting a new capture ends the old one so that its begin
        // and end calls to KeyBindingManager stay paired.
        if (capturing != null) CancelCapture(null);

        capturing = cell;
        // The frame is recorded so that Update skips it. The click or confirm that opened the
        // capture is still "down" on this frame.
        captureStartedFrame = Time.frameCount;
        captureDeadline = Time.unscaledTime + CaptureSeconds;
        injected = null;

        KeyBindingManager.BeginCapture();
        cell.SetCapturing(true);
        SetHint(cell.IsController
            ? "Press a button  -  Esc to keep the old one"
            : "Press a key  -  Esc to keep the old one, Backspace to clear");
    }

    /// <summary>Feeds a key to an open capture without a real keyboard event, for tests. The next
    /// frame consumes it instead of sweeping the real keys.</summary>
    public void InjectKey(KeyCode key)
    {
        injected = key;
    }

    void Update()
    {
        if (capturing == null) return;

        // Begins on the frame after the confirm press, so that press is not taken as the new
        // binding.
        if (Time.frameCount == captureStartedFrame) return;

        // An injected key wins over the real input for one frame only. It is cleared right away,
        // so a stale key can never leak into a later frame or a later capture.
        KeyCode? pressed = injected ?? ReadPress(capturing.IsController);
        injected = null;

        if (pressed == KeyCode.Escape)
        {
            UiSounds.Cancel();
            CancelCapture(null);
            return;
        }

        // A mouse click elsewhere backs the capture out.
        if (pressed == null && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
        {
            CancelCapture(null);
            return;
        }

        // Unscaled time keeps the six-second limit running while the game's timeScale is zero, for
        // example while paused.
        if (pressed == null && Time.unscaledTime > captureDeadline)
        {
            CancelCapture("Nothing was pressed; the binding is unchanged.");
            return;
        }

        if (pressed == null) return;

        BindingCell cell = capturing;

        // Backspace/Delete clear the keyboard cells; they mean nothing on a pad.
        KeyCode bound = pressed.Value;
        // On a controller cell Backspace is never reported, because ReadPress only listens to Esc
        // and the joystick buttons there. This mapping therefore applies to the two key cells
        // only.
        if (!cell.IsController && (bound == KeyCode.Backspace || bound == KeyCode.Delete)) bound = KeyCode.None;
        Bind(cell, bound);
    }

    /// <summary>
    /// One key or button, or null if nothing was pressed this frame. A controller cell hears Esc and
    /// the twenty joystick buttons only. Keyboard keys go through <see cref="Input.anyKeyDown"/> first,
    /// so the key sweep only runs on frames where a key really is down.
    /// </summary>
    static KeyCode? ReadPress(bool controller)
    {
        if (controller)
        {
            // Esc is heard on controller cells as well, so a pad capture can still be backed out
            // from the keyboard.
            if (Input.GetKeyDown(KeyCode.Escape)) return KeyCode.Escape;
            // The range JoystickButton0..19 is "any pad" in Unity. The per-joystick codes,
            // Joystick1Button0 and up, are not read here.
            for (KeyCode key = KeyCode.JoystickButton0; key <= KeyCode.JoystickButton19; key++)
                if (Input.GetKeyDown(key)) return key;
            return null;
        }

        // anyKeyDown is also true on frames with a mouse press. On those frames the sweep finds
        // nothing and returns null, which lets Update's click check run.
        if (!Input.anyKeyDown) return null;

        foreach (KeyCode key in KeyboardKeys)
            if (Input.GetKeyDown(key)) return key;
        return null;
    }

    void Bind(BindingCell cell, KeyCode key)
    {
        KeyBindingManager manager = KeyBindingManager.Instance;
        // The previous value is read before SetKey runs, so that rebinding to the same key gives
        // the neutral hint instead of an "X: key" message.
        KeyCode previous = manager.GetKey(cell.Action, cell.Slot);

        // An action that needs a key keeps at least one of its two key slots bound.
        if (key == KeyCode.None && NeedsAKey.Contains(cell.Action)
            && manager.GetKey(cell.Action, OtherKeySlot(cell.Slot)) == KeyCode.None)
        {
            UiSounds.Error();
            CancelCapture(RowLabel(cell.Action) + " needs at least one key.");
            return;
        }

        // The capture has to end before SetKey and RefreshAll. Otherwise the cell would still show
        // "..." after the refresh.
        EndCapture();
        manager.SetKey(cell.Action, cell.Slot, key);
        justReset = false;
        RefreshAll();
        UiSounds.Confirm();

        // A cleared slot never clashes, because every unbound slot shares KeyCode.None.
        string clash = key == KeyCode.None ? null : ConflictWith(cell, key);
        if (clash != null) SetHint(KeyName(key) + " is also " + clash + "'s key.", warn: true);
        else SetHint(previous == key ? null : RowLabel(cell.Action) + ": " + KeyName(key));
    }

    /// <summary>The other key cell of the same type - Key's alt is Alt Key, and vice versa.</summary>
    static int OtherKeySlot(int slot) => slot == 0 ? 1 : 0;

    /// <summary>The label of another action already holding <paramref name="key"/> in a cell of the
    /// same type (keyboard or controller), if any.</summary>
    static string ConflictWith(BindingCell cell, KeyCode key)
    {
        KeyBindingManager manager = KeyBindingManager.Instance;
        foreach ((var action, string name) in Rows)
            for (int slot = 0; slot <= 2; slot++)
            {
                if (action == cell.Action && slot == cell.Slot) continue;
                // Slot 2 is the controller column, so this keeps the comparison
                // keyboard-to-keyboard or pad-to-pad. A key in Alt Key of the same action is
                // skipped by the check on the next line, so only other actions count as a clash.
                if ((slot == 2) != cell.IsController) continue;

                // The first match in Rows order is reported. If several actions hold the key, the
                // one nearer the top is named.
                if (manager.GetKey(action, slot) == key && action != cell.Action)
                    return name;
            }
        return null;
    }

    void CancelCapture(string message)
    {
        if (capturing == null) return;
        EndCapture();
        // With a null message the hint falls back to the default instructions.
        if (message != null) SetHint(message, warn: true);
        else SetHint(null);
    }

    void EndCapture()
    {
        // EndCapture is also reached from OnDisable through CancelCapture. That only happens while
        // a capture is open, because CancelCapture returns early when nothing is capturing.
        capturing?.SetCapturing(false);
        capturing = null;
        injected = null;
        // This is always paired with the KeyBindingManager.BeginCapture call in BeginCapture,
        // since every path out of a capture goes through this method.
        KeyBindingManager.EndCapture();
    }

    // ---- construction -----------------------------------------------------------------------

    void Build(RectTransform root)
    {
        ColorSettings colors = MasterSettings.Instance?.colorSettings;
        // An alpha near zero is treated as unset and falls back to the built-in amber. The alpha
        // is forced to 1 so the lit cell is opaque.
        highlightColor = colors != null && colors.pendingSelectionColor.a > 0.001f
            ? new Color(colors.pendingSelectionColor.r, colors.pendingSelectionColor.g, colors.pendingSelectionColor.b, 1f)
            : new Color(1f, 0.82f, 0.2f, 1f);

        // One panel behind the whole card.
        Image backing = CodeUIBuilder.CreatePanel(root, "Backing", BackingColor, true, false);
        backing.rectTransform.offsetMin = new Vector2(-40, -20);
        // The backing reaches 40 units past each side and 20 below. Its top edge is raised by
        // CellGap (20) so the column heads sit on it.
        backing.rectTransform.offsetMax = new Vector2(40, CellGap);

        // Column heads, over each cell (the cell left edges are in CellX).
        string[] columns = { "KEY", "ALT KEY", "CONTROLLER" };
        for (int slot = 0; slot < columns.Length; slot++)
        {
            TextMeshProUGUI column = CodeUIBuilder.CreateText(root, "Column_" + columns[slot], columns[slot],
                26f, DimText, TextAlignmentOptions.Center);
            CodeUIBuilder.Place(column.rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(CellX(slot), 0), new Vector2(CellWidth, HeaderHeight));
        }

        BuildList(root);

        // Pinned to the bottom of the page.
        hint = CodeUIBuilder.CreateText(root, "Hint", string.Empty, 26f, DimText, TextAlignmentOptions.Center);
        hint.textWrappingMode = TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(hint.rectTransform,
            new Vector2(0.5f, 0), new Vector2(0.5f, 0), Vector2.zero, new Vector2(Width, HintHeight));
    }

    /// <summary>The scrolling list of rows between the column heads and the hint line, ending in the
    /// reset entry.</summary>
    void BuildList(RectTransform root)
    {
        RectTransform area = CodeUIBuilder.CreateRect(root, "ScrollArea");
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        // 52 keeps the list above the hint line, which is 44 high, leaving 8 units of gap. The top
        // offset leaves room for the column heads.
        area.offsetMin = new Vector2(0, 52f);
        area.offsetMax = new Vector2(0, -HeaderHeight);

        scroll = area.gameObject.AddComponent<ScrollRect>();

        var viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D));
        viewportGo.transform.SetParent(area, false);
        RectTransform viewport = (RectTransform)viewportGo.transform;
        CodeUIBuilder.Stretch(viewport);
        Image viewportImage = viewportGo.GetComponent<Image>();
        viewportImage.color = Color.clear;
        // The clear image still takes raycasts, so the wheel scrolls the list even when the
        // pointer sits in the gaps between cells.
        viewportImage.raycastTarget = true;

        RectTransform content = CodeUIBuilder.CreateRect(viewport, "Content");
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = new Vector2(1, 1);
        content.pivot = new Vector2(0.5f, 1);
        content.anchoredPosition = Vector2.zero;

        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;

        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;

        scroll.scrollSensitivity = 40f;

        float y = 0;
        foreach ((var action, string label) in Rows)
        {
            TextMeshProUGUI name = CodeUIBuilder.CreateText(content, "Label_" + action, label,
                36f, Color.white, TextAlignmentOptions.Left);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            CodeUIBuilder.Place(name.rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, y), new Vector2(LabelWidth, RowHeight));

            for (int slot = 0; slot <= 2; slot++)
            {
                // Confirm and Cancel are in NeedsAKey but still get a controller cell. Only the
                // four directions show the stick text.
                bool stick = slot == 2 && NeedsAKey.Contains(action)
                    && action != KeyBindingManager.GameAction.Confirm && action != KeyBindingManager.GameAction.Cancel;
                // This centres the cell vertically in its row: (58 - 48) / 2 = 5 units down from
                // the row top.
                Vector2 at = new Vector2(CellX(slot), y - (RowHeight - CellHeight) / 2f);

                if (stick)
                {
                    TextMeshProUGUI stickText = CodeUIBuilder.CreateText(content, "Stick_" + action, "Stick / D-pad",
                        26f, DimText, TextAlignmentOptions.Center);
                    CodeUIBuilder.Place(stickText.rectTransform,
                        new Vector2(0, 1), new Vector2(0, 1), at, new Vector2(CellWidth, CellHeight));
                    continue;
                }

                BindingCell cell = BindingCell.Create(content, this, action, slot, highlightColor);
                CodeUIBuilder.Place((RectTransform)cell.transform,
                    new Vector2(0, 1), new Vector2(0, 1), at, new Vector2(CellWidth, CellHeight));

                cells.Add(cell);
                hoverTargets.Add(cell);
            }

            y -= RowHeight;
        }

        // This adds a 16-unit gap between the last row and the reset entry.
        y -= 16f;

        resetEntry = ConfigOptionEntry.Create(content, "ResetControls", "Reset to Defaults",
            () => justReset ? "DONE" : string.Empty,
            _ => ResetToDefaults(), false);
        CodeUIBuilder.Place((RectTransform)resetEntry.transform,
            new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, y), new Vector2(VolumeBarEntry.RowWidth, CellHeight + 32));
        hoverTargets.Add(resetEntry);

        y -= CellHeight + 32;
        // y is negative here. For 14 rows the height is 14 * 58 + 16 + 80 = 908, which is more
        // than the scroll area holds, so the list scrolls.
        content.sizeDelta = new Vector2(0, -y);

        // Keeps the focused cell scrolled into view.
        ScrollRectSnapToSelection.GetOrAdd(scroll);
    }

    /// <summary>
    /// The left edge of a cell. For example, slot 2 starts at 430 + 2 * (220 + 20) = 910.
    /// </summary>
    static float CellX(int slot) => LabelWidth + slot * (CellWidth + CellGap);

    // ---- actions ----------------------------------------------------------------------------

    void ResetToDefaults()
    {
        CancelCapture(null);
        KeyBindingManager.Instance?.ResetToDefaults();
        justReset = true;
        RefreshAll();
        SetHint("Every control is back to its default.");
    }

    void RefreshAll()
    {
        foreach (BindingCell cell in cells) cell.Refresh();
        resetEntry?.Refresh();
    }

    void SetHint(string message, bool warn = false)
    {
        if (hint == null) return;
        hint.text = message ?? "Confirm to rebind  -  Cancel to go back";
        hint.color = warn ? WarnText : DimText;
    }

    static string RowLabel(KeyBindingManager.GameAction action)
    {
        foreach ((var a, string name) in Rows)
            if (a == action) return name;
        return action.ToString();
    }

    /// <summary>Names a binding for the cells and the hint line.</summary>
    public static string KeyName(KeyCode key)
    {
        // KeyCode.None is the unbound mark.
        if (key == KeyCode.None) return "-";

        if (key >= KeyCode.JoystickButton0 && key <= KeyCode.JoystickButton19)
            return "Button " + (int)(key - KeyCode.JoystickButton0);

        // The Alpha0..9 and Keypad0..9 codes are contiguous in KeyCode, so subtracting the first
        // code gives the digit.
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)key - (int)KeyCode.Alpha0).ToString();
        if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return "Num " + ((int)key - (int)KeyCode.Keypad0);

        switch (key)
        {
            case KeyCode.Return: return "Enter";
            case KeyCode.Escape: return "Esc";
            case KeyCode.UpArrow: return "Up";
            case KeyCode.DownArrow: return "Down";
            case KeyCode.LeftArrow: return "Left";
            case KeyCode.RightArrow: return "Right";
            case KeyCode.LeftShift: return "L Shift";
            case KeyCode.RightShift: return "R Shift";
            case KeyCode.LeftControl: return "L Ctrl";
            case KeyCode.RightControl: return "R Ctrl";
            case KeyCode.LeftAlt: return "L Alt";
            case KeyCode.RightAlt: return "R Alt";
            case KeyCode.BackQuote: return "`";
            case KeyCode.Backslash: return "\\";
            case KeyCode.KeypadEnter: return "Num Enter";

            default: return key.ToString();
        }
    }

    // ---- the binding cell -------------------------------------------------------------------

    /// <summary>
    /// One key or button: the input's icon when the icon library has one, its name otherwise, and the
    /// empty mark when unbound.
    /// </summary>
    sealed class BindingCell : MonoBehaviour, IHoverTarget, IPointerClickHandler
    {
        ControlsPage page;
        Image background;
        Image icon;
        TextMeshProUGUI text;
        Color highlight;
        bool hovered;
        bool waiting;

        public KeyBindingManager.GameAction Action { get; private set; }
        public int Slot { get; private set; }

        /// <summary>The Controller column is the third slot; Key and Alt Key are the two key slots.</summary>
        public bool IsController => Slot == 2;

        public static BindingCell Create(Transform parent, ControlsPage page, KeyBindingManager.GameAction action, int slot, Color highlight)
        {
            string[] columns = { "Key", "AltKey", "Controller" };
            var go = new GameObject(action + "_" + columns[slot], typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));

            // Built inactive and switched on once fully set up.
            go.SetActive(false);
            go.transform.SetParent(parent, false);

            BindingCell cell = go.AddComponent<BindingCell>();
            cell.page = page;
            cell.Action = action;
            cell.Slot = slot;
            cell.highlight = highlight;
            cell.background = go.GetComponent<Image>();
            cell.background.raycastTarget = true;

            // The input's icon, when the library has one.
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            cell.icon = iconGo.GetComponent<Image>();
            cell.icon.raycastTarget = false;
            cell.icon.preserveAspect = true;
            CodeUIBuilder.Place(cell.icon.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(46, 46));

            cell.text = CodeUIBuilder.CreateText(go.transform, "Text", string.Empty, 30f, Color.white, TextAlignmentOptions.Center);
            cell.text.textWrappingMode = TextWrappingModes.NoWrap;
            CodeUIBuilder.Stretch(cell.text.rectTransform);

            // No transition and no automatic navigation; the cell colours itself in Refresh.
            HoverSelectable selectable = go.AddComponent<HoverSelectable>();
            selectable.transition = Selectable.Transition.None;
            Navigation navigation = selectable.navigation;
            // Navigation is set to None, so the UI's automatic arrow-key navigation never moves
            // between cells on its own.
            navigation.mode = Navigation.Mode.None;
            selectable.navigation = navigation;

            go.SetActive(true);
            cell.Refresh();
            return cell;
        }

        public void Refresh()
        {
            bool lit = hovered || waiting;
            background.color = lit ? highlight : NormalBack;
            text.color = lit ? DarkText : Color.white;

            if (waiting)
            {
                icon.enabled = false;
                text.text = "...";
                return;
            }

            KeyCode key = KeyBindingManager.Instance != null ? KeyBindingManager.Instance.GetKey(Action, Slot) : KeyCode.None;
            // The icon lookup is skipped for None, so an unbound cell always shows the "-" mark.
            Sprite sprite = key == KeyCode.None ? null : InputIconLibrary.GetIcon(IsController ? InputIconLibrary.ControllerStyle : "keyboard", key);

            icon.sprite = sprite;
            icon.enabled = sprite != null;
            text.text = sprite != null ? string.Empty : KeyName(key);
        }

        public void SetCapturing(bool on)
        {
            waiting = on;
            Refresh();
        }

        public void OnHovered()
        {
            hovered = true;
            Refresh();
        }

        public void OnUnhovered()
        {
            hovered = false;
            Refresh();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A null eventData is accepted and treated as a left click. Any other button is
            // ignored.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            page.BeginCapture(this);
        }

        static readonly Color NormalBack = new Color(1f, 1f, 1f, 0.08f);
        static readonly Color DarkText = new Color(0.08f, 0.08f, 0.1f, 1f);
    }
}
