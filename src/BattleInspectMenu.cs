/*
 * Shows a battle unit's stats, passives, statuses and member entry in a scene-hosted panel, and
 * closes it on right click, the Cancel binding or a close button. Serialized references left empty
 * are filled lazily by searching children by component type or by name substring, and this search
 * runs again on each ShowForUnit. ShowForUnit fills the panels, shows the menu, resets scroll
 * positions, then pushes a focus frame on FieldCursorNavigator and registers hover targets.
 * ownsFocusFrame records that push so that each hide path releases it at most once. Cancel first
 * unlocks a locked UnitStatusDisplay and only closes the menu when nothing is locked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Battle-side unit inspector. Reuses the same scene-hosted Status visuals as
/// the field menu, but never drives field-menu state such as selectedMenuTab or
/// FieldMenu.Instance.CurrentMember.
/// </summary>
public class BattleInspectMenu : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still refers to this menu.
    /// </summary>
    public static BattleInspectMenu Instance { get; private set; }

    [SerializeField] private SmoothScaler scaler;
    [SerializeField] private CoreStatsPanel statsPanel;
    [SerializeField] private PassivesPanel passivesPanel;
    [SerializeField] private StatusesPanel statusPanel;
    [SerializeField] private RectTransform memberEntryRoot;
    [SerializeField] private GameObject baseMemberEntryPrefab;
    [SerializeField] private GameObject metaDataPanel;
    [SerializeField] private GameObject tooltipPanel;
    [SerializeField] private AdvancedTextDisplayer tooltipTextDisplayer;
    [SerializeField] private Button closeButton;

    /// <summary>
    /// Member entry found among the children or created from the prefab by EnsureMemberEntry, then
    /// reused for each inspected unit.
    /// </summary>
    private FieldMenuBaseMemberEntry activeMemberEntry;
    /// <summary>
    /// True while this menu has a focus frame pushed on FieldCursorNavigator; it stops a second
    /// push and keeps the menu from releasing a frame it never pushed.
    /// </summary>
    private bool ownsFocusFrame;

    private void Awake()
    {
        Instance = this;

        if (scaler == null)
        {
            scaler = GetComponent<SmoothScaler>();
        }

        AutoWirePanels();
        WireCloseButton();
        // The menu starts hidden and inactive, so it appears only through Show or ShowForUnit.
        HideInstant();
    }

    public static BattleInspectMenu GetOrFindInstance()
    {
        if (Instance != null)
        {
            return Instance;
        }

        // Passing true includes inactive objects, so a menu whose Awake has not run yet can still
        // be found; the result is null when the scene has none.
        var foundMenu = FindObjectOfType<BattleInspectMenu>(true);
        if (foundMenu != null)
        {
            Instance = foundMenu;
        }

        return Instance;
    }

    /// <summary>
    /// Show runs before the scroll reset so the forced layout pass sees active, freshly populated
    /// content, and hover targets are registered last, once the panels hold their new children.
    /// </summary>
    public void ShowForUnit(BattleUnit unit)
    {
        AutoWirePanels();
        WireCloseButton();
        PopulateForUnit(unit);
        Show();
        ResetInspectScrollbars();
        RegisterHoverTargets();
    }

    public void Show()
    {
        gameObject.SetActive(true);
        if (scaler != null)
        {
            scaler.Show();
        }
    }

    public void Hide()
    {
        // Focus is released before the scaler animates out, so navigation is not left pointing at
        // a closing menu.
        ReleaseNavigationFocus();
        if (scaler != null)
        {
            scaler.Hide();
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    private void HideAndRestoreBattleHoverIfNeeded()
    {
        Hide();

        // With mouse input nothing more is needed; in keyboard mode the battle cursor is put back
        // on the unit the status display shows.
        if (!CursorModeService.IsKeyboardMode && !BattleCursorNavigator.UsingKeyboard)
        {
            return;
        }

        UnitStatusDisplay statusDisplay = UnitStatusDisplay.Instance;
        IBattleUnitView currentView = BattleStage.ViewFor(
            statusDisplay != null && !statusDisplay.IsLocked ? statusDisplay.CurrentUnit : null);
        if (currentView == null)
        {
            return;
        }

        BattleCursorNavigator.Instance?.ForceHover(currentView, true);
    }

    public void HideInstant()
    {
        ReleaseNavigationFocus();
        if (scaler != null)
        {
            scaler.ResetScale();
        }

        // Zero scale together with the non-interactive CanvasGroup makes the menu invisible and
        // ignore clicks even before deactivation takes effect.
        transform.localScale = Vector3.zero;

        if (TryGetComponent(out CanvasGroup canvasGroup))
        {
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        gameObject.SetActive(false);
    }

    private void Update()
    {
        // Cancel is ignored while the menu is inactive or the pause menu is taking battle input.
        if (!gameObject.activeInHierarchy || BattlePauseMenu.BlocksBattleInput)
        {
            return;
        }

        bool cancelPressed = Input.GetMouseButtonDown(1)
            || (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel));
        if (!cancelPressed)
        {
            return;
        }

        UiSounds.Cancel();
        // A locked status display is only unlocked here, so a second Cancel is needed to close the
        // menu.
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked)
        {
            UnitStatusDisplay.Instance.Unlock();
        }
        else
        {
            HideAndRestoreBattleHoverIfNeeded();
        }
    }

    private void OnDestroy()
    {
        ReleaseNavigationFocus();
        if (closeButton != null)
        {
            closeButton.onClick.RemoveListener(HandleCloseRequested);
        }

        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void ReleaseNavigationFocus()
    {
        // Calling this when no frame is owned does nothing, which lets Hide, HideInstant and
        // OnDestroy all call it.
        if (!ownsFocusFrame)
        {
            return;
        }

        ownsFocusFrame = false;
        if (FieldCursorNavigator.HasInstance)
        {
            FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
        }
    }

    private void AutoWirePanels()
    {
        if (statsPanel == null)
        {
            statsPanel = GetComponentInChildren<CoreStatsPanel>(true);
        }

        if (passivesPanel == null)
        {
            passivesPanel = GetComponentInChildren<PassivesPanel>(true);
        }

        if (statusPanel == null)
        {
            statusPanel = GetComponentInChildren<StatusesPanel>(true);
            // When no StatusesPanel exists, one is added to a child named "Statuses", if such a
            // child exists.
            if (statusPanel == null)
            {
                Transform statusTransform = transform.Find("Statuses");
                if (statusTransform != null)
                {
                    statusPanel = statusTransform.gameObject.AddComponent<StatusesPanel>();
                }
            }
        }

        if (memberEntryRoot == null)
        {
            // Prefer an explicit "Entries" container if one exists.
            var entriesTransform = transform.Find("Entries");
            // Only a direct child named exactly "Entries" is used; the as cast leaves the root
            // null if that child is not a RectTransform.
            memberEntryRoot = entriesTransform as RectTransform;
        }

        if (activeMemberEntry == null)
        {
            activeMemberEntry = GetComponentInChildren<FieldMenuBaseMemberEntry>(true);
        }

        if (tooltipPanel == null)
        {
            // The match ignores case and takes the first hit in hierarchy order, so a child named
            // "TooltipPanel" qualifies.
            tooltipPanel = GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(rt => rt.name.ToLowerInvariant().Contains("tooltip"))
                ?.gameObject;
        }

        if (metaDataPanel == null)
        {
            metaDataPanel = GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(rt => rt.name.ToLowerInvariant().Contains("metadata"))
                ?.gameObject;
        }

        if (tooltipTextDisplayer == null)
        {
            // Searched only under the tooltip panel, so it stays null when no tooltip panel was
            // found.
            tooltipTextDisplayer = tooltipPanel?.GetComponentInChildren<AdvancedTextDisplayer>(true);
        }
    }

    private void WireCloseButton()
    {
        if (closeButton == null)
        {
            closeButton = GetComponentsInChildren<Button>(true)
                .FirstOrDefault(btn => btn.name.ToLowerInvariant().Contains("close"));
        }

        if (closeButton == null)
        {
            return;
        }

        // Removing before adding keeps a single listener even though WireCloseButton runs on each
        // ShowForUnit.
        closeButton.onClick.RemoveListener(HandleCloseRequested);
        closeButton.onClick.AddListener(HandleCloseRequested);
    }

    private void HandleCloseRequested()
    {
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked)
        {
            UnitStatusDisplay.Instance.Unlock();
        }
        else
        {
            HideAndRestoreBattleHoverIfNeeded();
        }
    }

    private FieldMenuBaseMemberEntry EnsureMemberEntry()
    {
        if (activeMemberEntry != null)
        {
            return activeMemberEntry;
        }

        // Without both a root and a prefab, no entry is created and callers skip the entry through
        // null checks.
        if (memberEntryRoot == null || baseMemberEntryPrefab == null)
        {
            return null;
        }

        GameObject created = Instantiate(baseMemberEntryPrefab, memberEntryRoot);
        activeMemberEntry = created.GetComponent<FieldMenuBaseMemberEntry>();
        return activeMemberEntry;
    }

    private void PopulateForUnit(BattleUnit unit)
    {
        // A null unit or member leaves the panels showing whatever they held before.
        if (unit?.member == null)
        {
            return;
        }

        BaseMember member = unit.member;

        statsPanel?.DisplayBattleStats(unit);

        if (member is PartyMember partyMember)
        {
            passivesPanel?.DisplayPassives(partyMember, false);
        }
        else
        {
            // Non-party members get an empty passives panel so the previous unit's passives do not
            // linger.
            passivesPanel?.ClearDisplay();
        }

        statusPanel?.DisplayStatuses(member);

        FieldMenuBaseMemberEntry entry = EnsureMemberEntry();
        entry?.ConfigureSpritePresentation(false, true);
        entry?.SetMember(member);

        // Each new unit opens on the metadata view with any tooltip hidden.
        ShowMetaData();
    }

    public void ShowTooltip(string description)
    {
        // The tooltip and metadata panels alternate: showing one hides the other.
        if (tooltipPanel != null)
        {
            tooltipPanel.SetActive(true);
        }

        if (metaDataPanel != null)
        {
            metaDataPanel.SetActive(false);
        }

        tooltipTextDisplayer?.DisplayText(description);
    }

    public void ShowMetaData()
    {
        if (tooltipPanel != null)
        {
            tooltipPanel.SetActive(false);
        }

        if (metaDataPanel != null)
        {
            metaDataPanel.SetActive(true);
        }

        tooltipTextDisplayer?.Clear();
    }

    private void ResetInspectScrollbars()
    {
        // Force a layout pass and pin every inspect ScrollRect back to the top.
        Canvas.ForceUpdateCanvases();
        foreach (ScrollRect scrollRect in GetComponentsInChildren<ScrollRect>(true))
        {
            // A normalized vertical position of 1 is the top of the scroll content.
            scrollRect.verticalNormalizedPosition = 1f;
        }
    }

    private void RegisterHoverTargets()
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
        {
            return;
        }

        // Reopening while already open reuses the existing frame instead of pushing another.
        if (!ownsFocusFrame)
        {
            navigator.PushFocus(this);
            ownsFocusFrame = true;
        }

        List<MonoBehaviour> leftTargets = new List<MonoBehaviour>();
        List<MonoBehaviour> rightTargets = new List<MonoBehaviour>();

        if (statsPanel != null)
        {
            leftTargets.AddRange(statsPanel.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(mb => mb is IHoverTarget));
        }

        if (passivesPanel != null)
        {
            leftTargets.AddRange(passivesPanel.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(mb => mb is IHoverTarget));
        }

        if (statusPanel != null)
        {
            List<MonoBehaviour> statusTargets = statusPanel.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(mb => mb is IHoverTarget)
                .ToList();
            rightTargets.AddRange(statusTargets);
            // Status targets go into both lists: the left list is the one handed to the navigator,
            // and the right list is used only to pick the first hover.
            leftTargets.AddRange(statusTargets);
        }

        navigator.SetHoverTargets(leftTargets);

        // The first status target gets initial hover; with no statuses, the first stats or
        // passives target is used instead.
        MonoBehaviour initialHover = rightTargets.FirstOrDefault()
            ?? leftTargets.FirstOrDefault();
        if (initialHover != null)
        {
            navigator.ForceHover(initialHover, true);
        }
    }
}
