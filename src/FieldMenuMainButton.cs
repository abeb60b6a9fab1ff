/*
 * Makes a main field-menu button react to hover, to the Confirm key binding and to its menu's
 * pending state. Awake caches the Button and, if FieldMenu maps this object's name to a menu
 * state, stores that state. Each LateUpdate compares the stored state with the owning FieldMenu's
 * pendingState, and only when the result changes does it tint or restore the normal color of every
 * Selectable on the object. Hovering shows the shared pointer and any tooltip text; unhovering
 * clears the pointer and brings back the menu's metadata display.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform), typeof(Button))]
public class FieldMenuMainButton : MonoBehaviour, IHoverTarget
{
    [SerializeField] internal FieldMenuTooltipTarget tooltipTarget;

    private Button unityButton;
    /// <summary>
    /// Stays null when the name has no mapping; LateUpdate then returns at once, so such a button
    /// never gets the pending tint.
    /// </summary>
    private FieldMenu.FieldMenuState? mappedState;
    /// <summary>
    /// Last tint state applied, so the tint changes only on a transition and the original colors
    /// are captured once instead of being overwritten by the tint color.
    /// </summary>
    private bool isPending;
    private Selectable[] pendingSelectables;
    private Color[] pendingOriginalColors;

    void Awake()
    {
        if (tooltipTarget == null)
            tooltipTarget = GetComponent<FieldMenuTooltipTarget>();

        unityButton = GetComponent<Button>();

        if (FieldMenu.TryGetMainButtonState(gameObject.name, out var state))
            mappedState = state;
    }

    public void OnHovered()
    {
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);

        if (tooltipTarget != null && !string.IsNullOrEmpty(tooltipTarget.tooltipDescription))
            FieldMenu.For(this)?.ShowTooltip(tooltipTarget.tooltipDescription);
    }

    public void OnUnhovered()
    {
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        FieldMenu.For(this)?.ShowMetaData();
    }

    void TriggerClick()
    {
        // Hidden or non-interactable buttons ignore Confirm, just as Unity's own click handling
        // does.
        if (unityButton != null && unityButton.IsActive() && unityButton.IsInteractable())
            unityButton.onClick.Invoke();
    }

    void Update()
    {
        bool isSelected = EventSystem.current != null &&
                          EventSystem.current.currentSelectedGameObject == gameObject;
        if (!isSelected) return;

        // When Unity's Submit input fires this frame the method returns, so the Confirm check
        // below cannot add a second click in the same frame.
        bool unitySubmitConsumed = Input.GetButtonDown("Submit");
        if (unitySubmitConsumed) return;

        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm))
        {
            TriggerClick();
            return;
        }
    }
    
    void LateUpdate()
    {
        if (!mappedState.HasValue)
            return;

        // With no owning FieldMenu the left side is null, which never equals the non-null
        // mappedState, so the button counts as not pending.
        bool shouldBePending = FieldMenu.For(this)?.pendingState == mappedState;

        if (shouldBePending == isPending)
            return;

        isPending = shouldBePending;

        ApplyPendingTint(isPending);
    }

    void ApplyPendingTint(bool pending)
    {
        if (pending)
        {
            var all = GetComponents<Selectable>();
            var originals = new Color[all.Length];
            Color tintColor = MasterSettings.Instance.colorSettings.pendingSelectionColor;

            for (int i = 0; i < all.Length; i++)
            {
                var sel = all[i];
                var cb = sel.colors;
                // The originals array is index-aligned with the Selectables array; the restore
                // branch relies on that pairing.
                originals[i] = cb.normalColor;
                cb.normalColor = tintColor;
                sel.colors = cb;
            }

            pendingSelectables = all;
            pendingOriginalColors = originals;
        }
        else
        {
            if (pendingSelectables == null)
                return;

            for (int i = 0; i < pendingSelectables.Length; i++)
            {
                var sel = pendingSelectables[i];
                // Skips Selectables destroyed since tinting; the index still lines up with the
                // saved colors.
                if (sel == null) continue;
                var cb = sel.colors;
                cb.normalColor = pendingOriginalColors[i];
                sel.colors = cb;
            }

            pendingSelectables = null;
            pendingOriginalColors = null;
        }
    }
}
