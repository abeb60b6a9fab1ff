using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// A list of levels, labeled Ascension 0 through 10. Selecting one begins a run
/// at that ascension. Opens fresh each time, so changing progress only changes what's
/// selectable. One instance at a time; the chosen callback reports the level.
/// </summary>
public class AscensionPicker : MonoBehaviour
{
    /// <summary>
    /// Static instance enforces at most one picker; it is cleared in Close and OnDestroy.
    /// </summary>
    public static bool IsOpen => instance != null;
    private static AscensionPicker instance;

    /// <summary>Test/dev override of the selectable level. Leave null outside of testing.</summary>
    public static int? ForceSelectableMax;

    /// <summary>Highest level the player may start. All of them when dev tools are on.</summary>
    public static int SelectableMax
    {
        get
        {
            // The forced value wins even over dev tools and is returned unclamped.
            if (ForceSelectableMax != null) return ForceSelectableMax.Value;
            return DevTools.Enabled ? 10 : ProfileService.AscensionUnlocked;
        }
    }

    /// <summary>
    /// <paramref name="onChosen"/> receives the selected ascension level.
    /// <paramref name="onClosed"/> runs only when the player backs out.
    /// </summary>
    public static void Open(int sortingOrder, System.Action<int> onChosen, System.Action onClosed)
    {
        // A second Open while one is showing is ignored, and its callbacks are dropped.
        if (instance != null) return;
        var go = new GameObject("AscensionPicker");
        // Survives scene loads so it can still close itself after the chosen callback starts a new
        // scene.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<AscensionPicker>();
        instance.Build(sortingOrder, onChosen, onClosed);
    }

    private readonly List<MonoBehaviour> navTargets = new List<MonoBehaviour>();
    private System.Action<int> onChosen;
    private System.Action onClosed;

    // Pushed as the top overlay focus layer so the picker's navigation targets own the
    // wiring until the player picks a level or backs out. Popped by exactly one of
    // Choose / Cancel / OnDestroy (latched via this bool to avoid double-popping).
    private bool focusPushed;

    // Latch so a second click/press racing the scene load can't run the callback twice.
    private bool closing;

    private RectTransform content;

    // Detail panel labels, filled in for whatever level the cursor rests on.
    private TextMeshProUGUI detailHeader;
    private TextMeshProUGUI detailNewLayer;
    private TextMeshProUGUI detailBody;

    private const float DesignWidth = 1920f;
    private const float DesignHeight = 1080f;

    // Rows 0 through 10, top to bottom.
    private const float RowStride = 66f;
    private static readonly Vector2 RowSize = new Vector2(400f, 58f);

    private static readonly Color Gold = new Color(1f, 0.82f, 0.2f, 1f);
    private static readonly Color BodyText = new Color(0.88f, 0.88f, 0.84f, 1f);
    private static readonly Color DimText = new Color(0.66f, 0.66f, 0.63f, 1f);
    private static readonly Color FaintText = new Color(0.40f, 0.40f, 0.38f, 1f);
    private static readonly Color RowColor = new Color(0.13f, 0.13f, 0.17f, 0.96f);
    private static readonly Color RowHighlight = new Color(0.85f, 0.68f, 0.25f, 1f);
    private static readonly Color PanelColor = new Color(0.08f, 0.08f, 0.11f, 0.96f);

    private void Build(int sortingOrder, System.Action<int> onChosen, System.Action onClosed)
    {
        this.onChosen = onChosen;
        this.onClosed = onClosed;

        CodeUIBuilder.EnsureEventSystem();
        var canvas = CodeUIBuilder.CreateCanvas(transform, "AscensionCanvas", sortingOrder);

        // Full-screen black backdrop that also soaks up hover so UI behind the picker doesn't
        // react.
        CodeUIBuilder.AddHoverBlocker(CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", Color.black, true, true));

        // Whole picker scales as one; every coordinate stays in the 1920x1080 reference box.
        content = CodeUIBuilder.CreateRect(canvas.transform, "Content");
        CodeUIBuilder.Place(content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(DesignWidth, DesignHeight));
        var reference = CanvasReferenceSize();
        // Capped at 1 so the layout only ever shrinks; a 1280x720 reference gives fit = min(1,
        // 0.667, 0.667) = 0.667.
        float fit = Mathf.Min(1f, reference.x / DesignWidth, reference.y / DesignHeight);
        content.localScale = new Vector3(fit, fit, 1f);

        var navigator = FieldCursorNavigator.Instance;
        if (navigator != null)
        {
            navigator.PushFocus(this);
            focusPushed = true;
            // Cleared until the rows exist; the real targets are set once building is done.
            navigator.SetHoverTargets(null);
        }

        var title = CodeUIBuilder.CreateText(content, "Title", "ASCENSION", 64,
            Gold, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -40f), new Vector2(1400f, 80f));

        var subtitle = CodeUIBuilder.CreateText(content, "Subtitle",
            "Each level adds its rule on top of every level below it. Win a run to unlock the next.",
            24, DimText, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(subtitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -122f), new Vector2(1500f, 34f));

        int selectableMax = SelectableMax;
        CodeUIButton firstOpen = null;
        // Row y = -190 - level*66, so level 10 sits at -850 and its 58px row ends at -908 inside
        // the 1080 box.
        float y0 = -190f;

        for (int level = 0; level <= 10; level++)
        {
            float y = y0 - level * RowStride;

            if (level <= selectableMax)
            {
                // Copied per iteration so each button's lambda captures its own level.
                int chosen = level;
                var door = CodeUIBuilder.CreateButton(content, $"Level{level}", RowLabel(level),
                    RowSize, 28, RowColor, RowHighlight, Color.white, () => Choose(chosen));
                CodeUIBuilder.Place((RectTransform)door.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(-520f, y), RowSize);

                // Hovering a door shows its details without committing to it.
                door.Hovered = () => ShowLevel(chosen);
                navTargets.Add(door);

                // Ends up as the highest open row, which is where the cursor starts.
                if (level == selectableMax) firstOpen = door;
            }
            else
            {
                var locked = CodeUIBuilder.CreateText(content, $"Level{level}",
                    RowLabel(level) + "  (locked)", 26, FaintText, TextAlignmentOptions.Center);
                CodeUIBuilder.Place(locked.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(-520f, y), RowSize);
            }
        }

        BuildDetailPanel();

        var back = CodeUIBuilder.CreateButton(content, "BackButton", "BACK",
            new Vector2(220f, 56f), 24, RowColor, RowHighlight, Color.white, Cancel);
        CodeUIBuilder.Place((RectTransform)back.transform, new Vector2(1f, 0f), new Vector2(1f, 0f),
            new Vector2(-60f, 40f), new Vector2(220f, 56f));
        navTargets.Add(back);

        var hint = CodeUIBuilder.CreateText(content, "Hint", "Choose a level to begin the run.",
            22, DimText, TextAlignmentOptions.Left);
        CodeUIBuilder.Place(hint.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
            new Vector2(60f, 52f), new Vector2(900f, 32f));

        // Start where you left off: your highest unlocked level.
        ShowLevel(selectableMax);

        if (navigator != null)
        {
            navigator.SetHoverTargets(navTargets);
            if (firstOpen != null) navigator.ForceHover(firstOpen, true);
        }
    }

    private static string RowLabel(int level) =>
        level == 0 ? "Ascension 0" : $"Ascension {level}";

    private void BuildDetailPanel()
    {
        var panel = CodeUIBuilder.CreatePanel(content, "DetailPanel", PanelColor, false, false);
        var panelRect = panel.rectTransform;
        CodeUIBuilder.Place(panelRect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(230f, -190f), new Vector2(1060f, 720f));

        detailHeader = CodeUIBuilder.CreateText(panelRect, "Header", "", 44,
            Gold, TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Place(detailHeader.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(40f, -30f), new Vector2(980f, 56f));

        detailNewLayer = CodeUIBuilder.CreateText(panelRect, "NewLayer", "", 28,
            BodyText, TextAlignmentOptions.TopLeft);
        detailNewLayer.textWrappingMode = TextWrappingModes.Normal;
        CodeUIBuilder.Place(detailNewLayer.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(40f, -100f), new Vector2(980f, 110f));

        detailBody = CodeUIBuilder.CreateText(panelRect, "Body", "", 22,
            DimText, TextAlignmentOptions.TopLeft);
        detailBody.textWrappingMode = TextWrappingModes.Normal;
        CodeUIBuilder.Place(detailBody.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(40f, -226f), new Vector2(980f, 470f));
    }

    /// <summary>
    /// Fills the detail panel with the ascension the cursor is resting on: what it adds
    /// first, then the standing rules from the levels below, highest first.
    /// </summary>
    private void ShowLevel(int level)
    {
        // Hover may fire before BuildDetailPanel has made the labels; nothing is shown then.
        if (detailHeader == null) return;

        string goldHex = ColorUtility.ToHtmlStringRGB(Gold);

        // Zero or below shows the level-0 baseline and no standing rules.
        if (level <= 0)
        {
            detailHeader.text = "ASCENSION 0";
            string baseline = Ascension.AscensionZero.description;
            detailNewLayer.text = $"<color=#{goldHex}>New to the climb</color>\n" +
                (string.IsNullOrEmpty(baseline) ? "No ascension rules." : baseline);
            detailBody.text = string.Empty;
            return;
        }

        detailHeader.text = $"ASCENSION {level}";

        var newLayer = Ascension.LayerAt(level);
        detailNewLayer.text = newLayer != null
            ? $"<color=#{goldHex}>{newLayer.name}</color>\n{newLayer.description}"
            : string.Empty;

        // Everything standing below the new layer, which still applies.
        var standing = Ascension.LayersUpTo(level - 1).ToList();
        var body = new System.Text.StringBuilder();
        body.Append("Enemies at full strength, and rests restore 25%.\n");
        if (standing.Count == 0)
        {
            detailBody.text = body.ToString();
            return;
        }

        body.Append("\nAlso in play:\n");
        string dimHex = ColorUtility.ToHtmlStringRGB(BodyText);
        for (int i = standing.Count - 1; i >= 0; i--)
        {
            var layer = standing[i];
            body.Append($"\n<color=#{dimHex}>{layer.level}. {layer.name}</color>  {layer.description}");
        }
        detailBody.text = body.ToString();
    }

    private void Update()
    {
        // After Close starts, further cancel input is ignored until the GameObject is destroyed at
        // frame end.
        if (closing) return;
        bool cancel = KeyBindingManager.Instance != null
                   && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        // Right mouse button cancels too, even with no key binding manager.
        if (!cancel && Input.GetMouseButtonDown(1)) cancel = true;
        if (cancel) Cancel();
    }

    private void Choose(int level)
    {
        if (closing) return;
        UiSounds.Confirm();
        // Close runs before the callback so focus is popped and the instance slot is free even if
        // the callback opens another picker or loads a scene.
        Close();
        onChosen?.Invoke(level);
    }

    private void Cancel()
    {
        if (closing) return;
        UiSounds.Close();
        Close();
        onClosed?.Invoke();
    }

    private void Close()
    {
        // Set first so clicks or cancels in the same frame, before Destroy takes effect, do
        // nothing.
        closing = true;

        if (focusPushed && FieldCursorNavigator.HasInstance)
        {
            var navigator = FieldCursorNavigator.Instance;
            if (navigator != null)
            {
                // Clear before pop so the shared directional slots aren't left pointing at
                // destroyed targets when the popper's list goes away with this GameObject.
                navigator.SetHoverTargets(null);
                navigator.PopFocus(this);
            }
            // Cleared so OnDestroy doesn't release the focus a second time.
            focusPushed = false;
        }

        if (instance == this) instance = null;
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;

        // Close already popped the focus on the normal Choose/Cancel path (closing == true).
        // This is the safety net for any other teardown of the GameObject, so a leaked
        // focus layer can't strand the rest of the game's navigation wiring.
        if (focusPushed && !closing && FieldCursorNavigator.HasInstance)
        {
            var navigator = FieldCursorNavigator.Instance;
            if (navigator != null)
                navigator.ReleaseFocusOwnedBy(this);
            focusPushed = false;
        }
    }

    /// <summary>The resolution the Canvas Scaler fits this UI to.</summary>
    private static Vector2 CanvasReferenceSize()
    {
        var reference = CodeUIBuilder.ReferenceResolution;
        // A zero screen size falls back to the reference resolution.
        float width = Screen.width > 0 ? Screen.width : reference.x;
        float height = Screen.height > 0 ? Screen.height : reference.y;
        // Scale that fits the reference inside the screen; dividing the screen by it gives the
        // canvas size in reference units, e.g. 2560x1080 against 1920x1080 gives fit 1 and
        // 2560x1080.
        float fit = Mathf.Min(width / reference.x, height / reference.y);
        if (fit <= 0.0001f) return reference;
        return new Vector2(width / fit, height / fit);
    }
}
