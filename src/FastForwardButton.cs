/*
 * Shows and changes the battle speed level held by BattleInputHandler. A left click asks it to
 * cycle the level, and its static SpeedLevelChanged event, subscribed only while enabled, redraws
 * the icon and backing colors. Hovering changes only the icon tint. A second image shows the
 * prompt for the speed toggle action, rebuilt only when the player switches between controller and
 * other input, which Update checks every frame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Battle HUD button that cycles battle speed: Normal -> Fast -> Super Fast.
/// It is a thin view over <see cref="BattleInputHandler"/>'s speed state.
///
/// Left-click cycles the level forward.
///
/// This component resolves its own child references whenever they are not wired in the Inspector.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class FastForwardButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    [Header("UI References")]
    [Tooltip("The speed glyph. Swaps sprite/tint per speed level.")]
    [SerializeField] private Image icon;
    [Tooltip("Optional backing plate. Tinted per speed level.")]
    [SerializeField] private Image background;

    [Tooltip("Shows the keyboard key / controller button that does the same thing.")]
    [SerializeField] private Image promptIcon;

    [Header("Glyphs")]
    [Tooltip("File name (no extension) under StreamingAssets/Sprites/Icons/Input/ui for the normal/fast glyph. "
        + "Replace that PNG to change the art.")]
    [SerializeField] private string fastGlyphName = "fastforward";
    [Tooltip("File name (no extension) under StreamingAssets/Sprites/Icons/Input/ui for the super-fast glyph.")]
    [SerializeField] private string superFastGlyphName = "fastforward2";

    [Header("Colors")]
    [SerializeField] private Color offColor = new Color(1f, 1f, 1f, 0.5f);
    [SerializeField] private Color onColor = Color.white;
    [SerializeField] private Color superColor = new Color(1f, 0.85f, 0.35f);
    [SerializeField] private Color hoverColor = new Color(0.8f, 1f, 0.8f);
    [SerializeField] private Color backgroundOffColor = new Color(0f, 0f, 0f, 0.35f);
    [SerializeField] private Color backgroundOnColor = new Color(0.25f, 0.5f, 0.25f, 0.7f);
    [SerializeField] private Color backgroundSuperColor = new Color(0.55f, 0.4f, 0.1f, 0.75f);
    private Sprite fastGlyph;
    private Sprite superFastGlyph;

    private bool isPointerInside;
    private bool lastPromptWasController;

    private void Awake()
    {
        // Missing references fall back to children named Icon and Prompt, and the background to an
        // Image on this object. Any that stay null are skipped by the refresh methods.
        if (icon == null)
        {
            Transform t = transform.Find("Icon");
            if (t != null) icon = t.GetComponent<Image>();
        }
        if (background == null)
        {
            background = GetComponent<Image>();
        }
        if (promptIcon == null)
        {
            Transform t = transform.Find("Prompt");
            if (t != null) promptIcon = t.GetComponent<Image>();
        }
    }

    private void OnEnable()
    {
        // Subscribing on enable and unsubscribing on disable keeps the static event from calling a
        // disabled button.
        BattleInputHandler.SpeedLevelChanged += HandleSpeedLevelChanged;
        // Glyphs are reloaded on every enable. The prompt is then forced, so it is drawn even if
        // the input mode has not changed.
        LoadGlyphs();
        RefreshState();
        RefreshPrompt(true);
    }

    private void LoadGlyphs()
    {
        fastGlyph = InputIconLibrary.GetIcon("ui", fastGlyphName);
        superFastGlyph = InputIconLibrary.GetIcon("ui", superFastGlyphName);
    }

    private void OnDisable()
    {
        BattleInputHandler.SpeedLevelChanged -= HandleSpeedLevelChanged;
        // Cleared so a re-enabled button does not start with a stale hover tint.
        isPointerInside = false;
    }

    private void Update()
    {
        RefreshPrompt(false);
    }

    private void HandleSpeedLevelChanged(int _)
    {
        RefreshState();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A null event counts as a left click.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        BattleInputHandler.CycleSpeedLevel();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isPointerInside = true;
        RefreshState();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isPointerInside = false;
        RefreshState();
    }

    private void RefreshState()
    {
        int level = BattleInputHandler.SpeedLevel;

        if (icon != null)
        {
            // Level 2 or higher uses the super-fast glyph if it loaded, otherwise the fast glyph.
            // A null pick keeps the old sprite, and the icon is hidden only when it has no sprite
            // at all.
            Sprite desired = level >= 2 && superFastGlyph != null
                ? superFastGlyph
                : fastGlyph;
            if (desired != null) icon.sprite = desired;
            icon.enabled = icon.sprite != null;

            // Level 1 uses the on colors, level 2 the super colors and any other level the off
            // colors. Hover replaces only the icon tint, never the background.
            Color target = level == 1 ? onColor : (level == 2 ? superColor : offColor);
            icon.color = isPointerInside ? hoverColor : target;
        }

        if (background != null)
        {
            background.color = level == 1 ? backgroundOnColor : (level == 2 ? backgroundSuperColor : backgroundOffColor);
        }
    }

    private void RefreshPrompt(bool force)
    {
        if (promptIcon == null)
        {
            return;
        }

        bool usingController = CursorModeService.UsingController;
        // Skips the rebuild unless it is forced or the controller flag has flipped since the last
        // draw.
        if (!force && usingController == lastPromptWasController)
        {
            return;
        }

        lastPromptWasController = usingController;
        InputIconLibrary.Apply(promptIcon, KeyBindingManager.GameAction.ToggleBattleSpeed);
    }
}
