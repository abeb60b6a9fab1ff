using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a prompt beside the hovered ally while the target cursor is active
/// and the current action can branch across the whole party, so the prompt
/// never suggests an input the game would ignore.
/// </summary>
public class MultiTargetPrompt : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private GameObject root;
    [SerializeField] private Image promptIcon;

    [Header("Placement")]
    [Tooltip("Offset from the hovered actor's finger anchor, in canvas units.")]
    [SerializeField] private Vector2 fingerOffset = new Vector2(72f, 0f);

    [Header("Colors")]
    [SerializeField] private Color normalColor = Color.white;
    [Tooltip("Tint while multi-target is currently switched on.")]
    [SerializeField] private Color activeColor = new Color(1f, 0.85f, 0.35f);

    private bool lastPromptWasController;
    private RectTransform rootRect;

    private void Awake()
    {
        if (root == null)
            root = gameObject;
        // Stays null when root is not under a RectTransform; placement is then skipped.
        rootRect = root.transform as RectTransform;
    }

    private void OnEnable()
    {
        // Forces the icon refresh since the input mode may have changed while disabled.
        RefreshPrompt(force: true);
        Refresh();
    }

    private void Update()
    {
        // Hover, the open menu and the toggle flag all change outside this
        // component's events.
        Refresh();
    }

    private void Refresh()
    {
        RefreshPrompt();

        ActionInstance action = CurrentToggleableAction();
        // The hovered unit is only looked up when the action is eligible, so a null action always
        // hides the prompt.
        BattleUnit hoveredUnit = action != null ? HoveredUnit() : null;
        bool show = hoveredUnit != null;

        // Deactivating this component's own object would stop Update, so the icon is hidden instead.
        if (root != null && root != gameObject && root.activeSelf != show)
            root.SetActive(show);
        else if (root == gameObject && promptIcon != null)
            promptIcon.enabled = show;
        if (!show)
            return;

        // action cannot be null here because show requires a hovered unit, which needs an action.
        if (promptIcon != null)
            promptIcon.color = action.IsMultiTargetToggled ? activeColor : normalColor;

        PlaceBesideFinger(hoveredUnit);
    }

    /// <summary>The action of the open, eligible menu, or null when a
    /// double-click on the hovered ally would not branch anything.</summary>
    private static ActionInstance CurrentToggleableAction()
    {
        BattleController controller = BattleController.Instance;
        if (controller == null || !controller.IsTargetSelecting)
            return null;

        ActionInstance action = controller.currentAction;
        if (action == null)
            return null;

        // The toggle only changes behaviour on the ally-targeting rules.
        if (action.Targeting == TargetingRule.OptionalAlly ||
            (action.Targeting >= TargetingRule.SingleAlly &&
             action.Targeting <= TargetingRule.AllAlliesExceptSelf))
            return action;
        return null;
    }

    /// <summary>The ally under the hover cursor that would receive the click,
    /// or null when nothing eligible is hovered.</summary>
    private static BattleUnit HoveredUnit()
    {
        ActorTargetSelector selector = BattleController.Instance?.targetSelectorUI;
        BattleUnit hovered = selector != null ? selector.CurrentHoveredUnit : null;
        // A unit without a stage view has no finger anchor to place beside.
        if (hovered == null || BattleStage.ViewFor(hovered) == null)
            return null;
        return hovered;
    }

    /// <summary>Anchors the prompt next to the hovered actor's finger, using
    /// the main camera for the world position.</summary>
    private void PlaceBesideFinger(BattleUnit unit)
    {
        if (rootRect == null)
            return;

        RectTransform parentRect = rootRect.parent as RectTransform;
        Camera worldCamera = Camera.main;
        if (parentRect == null || worldCamera == null)
            return;

        // Overlay canvases take a null camera; WorldToScreenPoint already
        // yields back-buffer pixels.
        Canvas canvas = parentRect.GetComponentInParent<Canvas>();
        Camera uiCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;

        Transform finger = BattleStage.HudAnchor(unit, BattleAnchor.Finger);
        if (finger == null)
            return;

        // Screen point from the world camera, then mapped into the parent's local space through
        // the canvas camera; when the mapping fails the prompt keeps its last position.
        Vector2 screen = worldCamera.WorldToScreenPoint(finger.position);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentRect, screen, uiCamera, out Vector2 local))
            rootRect.anchoredPosition = local + fingerOffset;
    }

    private void RefreshPrompt(bool force = false)
    {
        if (promptIcon == null)
            return;

        bool usingController = CursorModeService.UsingController;
        // The icon is only reapplied when the input mode flips, not every frame.
        if (!force && usingController == lastPromptWasController)
            return;

        lastPromptWasController = usingController;
        InputIconLibrary.Apply(promptIcon, KeyBindingManager.GameAction.ToggleMultiTarget);
    }
}
