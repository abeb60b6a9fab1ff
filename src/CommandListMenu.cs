/*
 * Lists either the player's usable abilities or the battle items in the inventory as button
 * entries, and shows the panel through SmoothScaler. While the menu is open, it replaces the
 * cursor navigator's hover targets with its own entries and restores the saved set on Hide. Show
 * picks an entry to hover: the preselectId match, or else the first entry. It selects that entry
 * in the EventSystem, then forces the navigator's hover on it once layout and scaling finish, and
 * scrolls it into view. Picking an entry hides the menu and hands control to BattleController, and
 * Cancel hides it and returns focus to the matching command button.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;

public class CommandListMenu : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Transform entriesContainer;
    [SerializeField] private GameObject abilityEntryPrefab;
    [SerializeField] private GameObject itemEntryPrefab;
    [SerializeField] private ScrollRect scrollRect;           
    [SerializeField] private GameObject abilityHeaderText;    
    [SerializeField] private GameObject itemHeaderText;
    

    /// <summary>
    /// Each populate call runs Clear first, so after it only the list for the current mode holds
    /// entries.
    /// </summary>
    private List<BattleAbilityListMenuEntry> spawnedAbilityEntries = new();
    private List<BattleItemListMenuEntry> spawnedItemEntries = new();

    /// <summary>
    /// At most one forced hover is pending: Show stops the earlier one and Hide cancels it.
    /// </summary>
    private Coroutine hoverRoutine;

    /// <summary>
    /// A snapshot of the navigator's targets, held from Show until Hide. Hide nulls it after
    /// restoring, so a second Hide does not restore again.
    /// </summary>
    private List<MonoBehaviour> savedNavTargets;

    /// <summary>
    /// Kept after Hide, so Update can still focus the "item" or "ability" command after the menu
    /// closes.
    /// </summary>
    private bool isShowingItems;

    /// <summary>
    /// preselectId: ability ID (e.g. "Attack") or item ID to auto-hover on open.
    /// </summary>
    public void Show(BattlePlayer player, bool showItems = false, string preselectId = null)
    {
        SetHeaderMode(showItems);
        isShowingItems = showItems;

        if (showItems)
            PopulateItems(player);
        else
            PopulateAbilities(player);
        // SmoothScaler is taken without a null check, so this object must carry one.
        SmoothScaler scaler = GetComponent<SmoothScaler>();
        InfoBoxController.Instance.SetLockedMessage(showItems ? "Select an item." : "Select an ability.");
        scaler.Show();

        if (!showItems)
            TutorialTips.OnAbilityListOpened();

        // Temporarily replace the navigator's hover targets with this list's entries
        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;
        if (nav != null)
        {
            // Copied before SetHoverTargets replaces the navigator's list, so the restore in Hide
            // gets the earlier set.
            savedNavTargets = new List<MonoBehaviour>(nav.HoverTargets);
            List<MonoBehaviour> entries = new List<MonoBehaviour>();
            // Both lists are added, but only the current mode's list has entries.
            entries.AddRange(spawnedAbilityEntries.Cast<MonoBehaviour>());
            entries.AddRange(spawnedItemEntries.Cast<MonoBehaviour>());
            nav.ClearHover();
            nav.SetHoverTargets(entries);
        }

        // Forced auto-selection/hover
        GameObject objToHover = null;

        if (!string.IsNullOrEmpty(preselectId))
        {
            if (showItems)
            {
                var match = spawnedItemEntries.FirstOrDefault(e => e.ItemId == preselectId);
                objToHover = match != null ? match.gameObject : null;
            }
            else
            {
                // Entries whose actionInstance is null never match.
                var match = spawnedAbilityEntries.FirstOrDefault(e => e.actionInstance?.Id == preselectId);
                objToHover = match != null ? match.gameObject : null;
            }
        }

        // fallback if nothing matched
        if (objToHover == null)
        {
            // If the preselect id is missing or not found, the first entry of the shown list is
            // used. An empty list leaves nothing hovered.
            if (showItems && spawnedItemEntries.Count > 0)
                objToHover = spawnedItemEntries[0].gameObject;
            else if (!showItems && spawnedAbilityEntries.Count > 0)
                objToHover = spawnedAbilityEntries[0].gameObject;
        }

        // Perform hover
        if (objToHover != null)
        {
            EventSystem.current.SetSelectedGameObject(objToHover);

            if (hoverRoutine != null)
                StopCoroutine(hoverRoutine);

            // The hover is deferred because new entries are not laid out yet and the panel may
            // still be scaling in.
            hoverRoutine = StartCoroutine(ForceHoverWhenReady(objToHover));
        }
    }

    public void Hide()
    {
        SmoothScaler scaler = GetComponent<SmoothScaler>();

        InfoBoxController.Instance.ClearLockedMessage();
        scaler.Hide();

        if (hoverRoutine != null)
        {
            StopCoroutine(hoverRoutine);
            hoverRoutine = null;
        }

        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;
        if (nav != null)
        {
            if (UnitStatusDisplay.Instance == null || !UnitStatusDisplay.Instance.IsLocked)
                nav.ClearHover();

            if (savedNavTargets != null)
            {
                nav.SetHoverTargets(savedNavTargets);
                savedNavTargets = null;
            }
        }
    }

    public void RefreshAbilityDisplays()
    {
        if (isShowingItems) return;

        foreach (var entry in spawnedAbilityEntries)
            entry?.RefreshDisplay();
    }

    void Update()
    {       
        // While the pause menu blocks input, Cancel is ignored here.
        if (BattlePauseMenu.BlocksBattleInput)
            return;

        if (KeyBindingManager.Instance != null &&
            KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel))
        {
            CanvasGroup panel = GetComponent<CanvasGroup>();
            // The cancel sound plays only when there is no CanvasGroup or it is interactable, but
            // Hide and the refocus run either way.
            if (panel == null || panel.interactable)
                UiSounds.Cancel();
            Hide();

            CommandMenu commandMenu = BattleView.Instance?.CommandMenuRoot?.GetComponent<CommandMenu>();
            if (commandMenu != null)
            {
                commandMenu.EnableNavigation();
                commandMenu.FocusCommandButton(isShowingItems ? "item" : "ability");
            }
        }
    }

    private void SetHeaderMode(bool showingItems)
    {
        if (abilityHeaderText != null)
            abilityHeaderText.SetActive(!showingItems);

        if (itemHeaderText != null)
            itemHeaderText.SetActive(showingItems);
    }


    private void PopulateAbilities(BattlePlayer player)
    {
        Clear();
        if (player == null)
        {
            Debug.LogWarning("[CommandListMenu] Player unit was null.");
            return;
        }

        // ActiveActions is read as key/value pairs, and only each pair's Value is used.
        if (player.ActiveActions == null || player.ActiveActions.Count == 0)
        {
            Debug.LogWarning("[CommandListMenu] No known abilities found on BattlePlayer.");
            return;
        }

        foreach (var pair in player.ActiveActions)
        {
            var ability = pair.Value;

            // Skip abilities not learned, inactive or hidden from the action screen
            if (!ability.member.isActive
                || !ability.member.learned
                || ability.member.Source.Json.hideFromActionScreen)
            {
                continue;
            }

            var entryObj = Instantiate(abilityEntryPrefab, entriesContainer);
            var entry = entryObj.GetComponent<BattleAbilityListMenuEntry>();
            entry.SetData(player, ability);
            spawnedAbilityEntries.Add(entry);

            // Set button callback for ability
            if (entryObj.TryGetComponent<Button>(out var button))
            {
                // Old listeners are removed so that each click runs only this one, which captures
                // this loop's entry.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => OnAbilitySelected(entry));
            }
        }

        // Scroll to the top by default
        scrollRect.verticalNormalizedPosition = 1f;
    }

    public void PopulateItems(BattlePlayer player)
    {
        Clear();
        if (player == null)
        {
            Debug.LogWarning("[CommandListMenu] Player unit was null.");
            return;
        }

        // Every battle item in the expedition inventory gets an entry, and the scroll position is
        // not reset here.
        foreach (InventorySlot itemStack in ExpeditionState.Instance.Inventory.GetBattleItems())
        {
            var entryObj = Instantiate(itemEntryPrefab, entriesContainer);
            var entry = entryObj.GetComponent<BattleItemListMenuEntry>();
            entry.SetData(player, itemStack);
            spawnedItemEntries.Add(entry);

            // Set button callback for item
            var button = entryObj.GetComponent<Button>();
            if (button != null)
            {
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => OnItemSelected(itemStack));
            }
        }
    }

    /// <summary>
    /// An ability that cannot be cast plays the error sound and leaves the menu open. A castable
    /// one hides the menu before targeting begins.
    /// </summary>
    private void OnAbilitySelected(BattleAbilityListMenuEntry entry)
    {
        if (entry == null || entry.actionInstance == null)
            return;

        if (!entry.CanCast)
        {
            UiSounds.Error();
            return;
        }

        Hide();
        BattleController.Instance.BeginActionSelection(entry.actionInstance);
    }

    private void OnItemSelected(InventorySlot item)
    {
        Hide();
        BattleController.Instance.BeginItemTargeting(item);
    }

    /// <summary>
    /// Destroy removes the objects only at the end of the frame, but both lists are emptied at
    /// once.
    /// </summary>
    public void Clear()
    {
        foreach (var entry in spawnedAbilityEntries)
        {
            if (entry != null)
                Destroy(entry.gameObject);
        }

        foreach (var entry in spawnedItemEntries)
        {
            if (entry != null)
                Destroy(entry.gameObject);
        }

        spawnedAbilityEntries.Clear();
        spawnedItemEntries.Clear();
    }

    /// <summary>
    /// obj is checked again after each wait, because Clear or Hide may destroy the entry before the
    /// hover lands.
    /// </summary>
    private IEnumerator ForceHoverWhenReady(GameObject obj)
    {
        // Wait for current frame to finish layout
        yield return null;

        if (obj == null)
            yield break;

        // Wait until any SmoothScaler animation on this (or its parent) is done.
        var scaler = obj.GetComponentInParent<SmoothScaler>();
        while (scaler != null && scaler.IsAnimating)
        {
            if (obj == null) yield break;
            yield return null;
        }

        if (obj == null)
            yield break;

        IHoverTarget hoverTarget = obj.GetComponent<IHoverTarget>();
        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;

        if (hoverTarget != null && nav != null)
        {
            nav.ForceHover(hoverTarget);
            if (obj.TryGetComponent<RectTransform>(out var rect))
                ScrollToMakeVisible(rect);
        }

        // Cleared when the routine finishes, so a later Show or Hide does not stop a finished
        // coroutine.
        hoverRoutine = null;
    }

    /// <summary>
    /// Compares the world corners of the item and the viewport, where index 0 is bottom-left and
    /// index 1 is top-left, and nudges the normalized scroll position by an overshoot divided by
    /// the scrollable height.
    /// </summary>
    private void ScrollToMakeVisible(RectTransform item)
    {
        if (scrollRect == null || scrollRect.content == null || item == null) return;

        RectTransform viewport = scrollRect.viewport != null
            ? scrollRect.viewport
            : scrollRect.transform as RectTransform;

        if (viewport == null) return;

        Vector3[] itemCorners = new Vector3[4];
        Vector3[] viewCorners = new Vector3[4];

        item.GetWorldCorners(itemCorners);
        viewport.GetWorldCorners(viewCorners);

        // Vertical offset checks
        float itemTop = itemCorners[1].y;
        float itemBottom = itemCorners[0].y;
        float viewTop = viewCorners[1].y;
        float viewBottom = viewCorners[0].y;

        // Estimate normalized scroll amount
        float viewHeight = (float)scrollRect.content.rect.height - viewport.rect.height;
        if (viewHeight <= 0) return;

        float itemHeight = item.rect.height;

        if (itemTop > viewTop)
        {
            // For an item 30 above the top, 40 tall, with a range of 700, the position rises by 70
            // / 700 = 0.1.
            float overshoot = itemTop - viewTop + itemHeight;
            float normalizedOffset = overshoot / viewHeight;
            scrollRect.verticalNormalizedPosition = scrollRect.verticalNormalizedPosition + normalizedOffset;
        }
        else if (itemBottom < viewBottom)
        {
            float overshoot = viewBottom - itemBottom + itemHeight;
            float normalizedOffset = overshoot / viewHeight;
            scrollRect.verticalNormalizedPosition = scrollRect.verticalNormalizedPosition - normalizedOffset;
        }

        // The clamp keeps the position within 0 to 1 after either nudge.
        scrollRect.verticalNormalizedPosition = Mathf.Clamp01(scrollRect.verticalNormalizedPosition);
    }
}
