/*
 * Builds the overlay in code on a new GameObject, keeps at most one through Instance, and hands
 * its three buttons to the cursor navigator as hover targets in row order. A switch click reads
 * the option's current value, writes its inverse and relabels both buttons. Close, reached from
 * the button or from the Cancel binding polled each frame, clears Instance, gives up the cursor
 * and destroys the object. OnDestroy repeats the Instance and focus cleanup when the object is
 * destroyed some other way.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The small settings overlay of the 3D stage: a Photon switch, a 3D stage switch and Close. Each
/// switch flips its option through <see cref="OptionsManager"/>, which keeps it for later runs.
/// It takes the cursor while open and gives it back on Close or Cancel.
/// </summary>
public class PhotonConfigMenu : MonoBehaviour
{
    static readonly Color Back = new Color(0.1f, 0.1f, 0.13f, 0.95f);
    static readonly Color Lit = new Color(0.85f, 0.68f, 0.25f, 1f);

    /// <summary>
    /// Set by Open and cleared by Close or OnDestroy; non-null means an overlay is showing.
    /// </summary>
    public static PhotonConfigMenu Instance { get; private set; }

    /// <summary>
    /// Buttons in the order they were added, top to bottom; the first one gets the initial hover.
    /// </summary>
    readonly List<MonoBehaviour> targets = new List<MonoBehaviour>();
    CodeUIButton photonToggle;
    CodeUIButton stageToggle;

    /// <summary>Opens the overlay; an open one is kept.</summary>
    public static void Open()
    {
        // Calling Open while an overlay is showing does nothing.
        if (Instance != null) return;
        var go = new GameObject("PhotonConfigMenu");
        Instance = go.AddComponent<PhotonConfigMenu>();
        Instance.Build();
    }

    void Build()
    {
        var canvas = CodeUIBuilder.CreateCanvas(transform, "PhotonConfigCanvas", 500);
        CodeUIBuilder.AddHoverBlocker(CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", new Color(0f, 0f, 0f, 0.6f)));
        photonToggle = AddButton(canvas.transform, "PhotonToggle", 0, () => Flip("photon"));
        stageToggle = AddButton(canvas.transform, "StagePlaceholderToggle", 1, () => Flip("stage_placeholder"));
        // The Close label is fixed here, while Refresh writes the two switch labels.
        AddButton(canvas.transform, "CloseButton", 2, Close).Label.text = "CLOSE";
        // Refresh runs only after both switches exist, because it writes both their labels.
        Refresh();

        var nav = FieldCursorNavigator.Instance;
        // Without a navigator the overlay is still built, but it takes no focus and sets no hover
        // targets.
        if (nav == null) return;
        nav.PushFocus(this);
        nav.SetHoverTargets(targets);
        nav.ForceHover(targets[0], true);
    }

    CodeUIButton AddButton(Transform parent, string name, int row, System.Action onClick)
    {
        CodeUIButton button = CodeUIBuilder.CreateButton(parent, name, string.Empty, new Vector2(520f, 64f), 28f,
            Back, Lit, Color.white, onClick);
        // Rows step down 90 units from 90 above centre: row 0 sits at y 90, row 1 at 0 and row 2
        // at -90.
        CodeUIBuilder.Place((RectTransform)button.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0f, 90f - row * 90f), new Vector2(520f, 64f));
        targets.Add(button);
        return button;
    }

    void Flip(string option)
    {
        var options = OptionsManager.Instance;
        // With no OptionsManager a click does nothing, not even the sound.
        if (options == null) return;
        // Only "photon" reads the photon flag; any other option name reads stagePlaceholder.
        bool on = option == "photon" ? options.photon : options.stagePlaceholder;
        // The new value is passed as the string "True" or "False".
        options.SetOption(option, (!on).ToString());
        UiSounds.Confirm();
        Refresh();
    }

    void Refresh()
    {
        var options = OptionsManager.Instance;
        // With no OptionsManager both switches read OFF.
        photonToggle.Label.text = "PHOTON  " + (options != null && options.photon ? "ON" : "OFF");
        stageToggle.Label.text = "3D STAGE  " + (options != null && options.stagePlaceholder ? "ON" : "OFF");
    }

    void Update()
    {
        if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel))
            Close();
    }

    void Close()
    {
        // Once Instance is cleared, a second Close in the same frame, from the button and from
        // Cancel, returns here.
        if (Instance != this) return;
        Instance = null;
        UiSounds.Close();
        if (FieldCursorNavigator.HasInstance)
        {
            // The hover targets are cleared before focus is popped.
            FieldCursorNavigator.Instance.SetHoverTargets(null);
            FieldCursorNavigator.Instance.PopFocus(this);
        }
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        // This covers destruction that did not go through Close; after Close, Instance is already
        // null.
        if (Instance == this) Instance = null;
        if (FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
    }
}
