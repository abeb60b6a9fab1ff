/*
 * Runs a fullscreen items menu with three tabs: consumables, equipment and key items. Each tab
 * GameObject carries a panel manager, which is found or added on demand and reconfigured from this
 * panel's serialized references. When tab objects or buttons are unassigned, they are found by
 * child name. Each button then gets a click handler plus hover components, and those ItemTabButton
 * components become the header targets passed to the active tab's manager. Setup runs from Awake,
 * OnEnable and ShowItems alike, so ShowTab can rely on references and managers whichever of these
 * runs first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ItemsPanel : FieldMenuSubPanelFullscreen
{
    /// <summary>
    /// activeTab keeps its value across disable and enable, so OnEnable reopens the last tab, while
    /// ShowItems always resets to Consumables.
    /// </summary>
    private enum ItemsTab
    {
        Consumables,
        Equipment,
        KeyItems
    }

    [Header("Tabs")]
    [SerializeField] private GameObject consumablesTab;
    [SerializeField] private GameObject equipmentTab;
    [SerializeField] private GameObject keyItemsTab;
    [SerializeField] private Button consumablesTabButton;
    [SerializeField] private Button equipmentTabButton;
    [SerializeField] private Button keyItemsTabButton;

    [Header("Consumables")]
    [SerializeField] private ScrollRect consumableScrollRect;
    [SerializeField] private Transform consumableListRoot;
    [SerializeField] private GameObject consumableListEntryPrefab;
    [SerializeField] private Transform partyMemberRoot;
    [SerializeField] private GameObject consumablePartyEntryPrefab;
    [SerializeField] private int maxPartyEntries = 4;

    [Header("Equipment")]
    [SerializeField] private ScrollRect equipmentScrollRect;
    [SerializeField] private Transform equipmentListRoot;
    [SerializeField] private GameObject equipmentListEntryPrefab;
    [SerializeField] private GameObject equipmentModifierTooltipPanel;
    [SerializeField] private AdvancedTextDisplayer equipmentModifierTooltipDisplayer;

    [Header("Key Items")]
    [SerializeField] private ScrollRect keyItemScrollRect;
    [SerializeField] private Transform keyItemListRoot;
    [SerializeField] private GameObject keyItemListEntryPrefab;

    private ConsumablesPanelManager consumablesManager;
    private EquipmentPanelManager equipmentManager;
    private KeyItemsPanelManager keyItemsManager;
    private ItemsTab activeTab = ItemsTab.Consumables;
    /// <summary>
    /// Set after the first WireTabButtons call. A button not found then stays null with no hover
    /// target, and it is not searched for again.
    /// </summary>
    private bool tabButtonsWired;
    /// <summary>
    /// Filled through the out parameters of EnsureTabButton. GetTabHeaderTargets reads them in the
    /// order consumables, equipment, key items.
    /// </summary>
    private ItemTabButton consumablesHoverTarget;
    private ItemTabButton equipmentHoverTarget;
    private ItemTabButton keyItemsHoverTarget;

    public void ShowItems()
    {
        EnsureManager();
        EnsureTabReferences();
        WireTabButtons();
        activeTab = ItemsTab.Consumables;
        ShowTab(activeTab);
    }

    /// <summary>
    /// Returns false unless the consumables tab is active. Otherwise it returns true when the
    /// manager cancels a party selection now, and falls back to the manager's
    /// WasPartySelectionCanceledThisFrame flag.
    /// </summary>
    public bool TryCancelConsumableSelection()
    {
        EnsureManager();

        if (activeTab != ItemsTab.Consumables)
        {
            return false;
        }

        if (consumablesManager.TryCancelPartySelection())
        {
            return true;
        }

        return consumablesManager.WasPartySelectionCanceledThisFrame;
    }

    private void Awake()
    {
        EnsureManager();
        EnsureTabReferences();
        WireTabButtons();
    }

    private void OnEnable()
    {
        EnsureManager();
        EnsureTabReferences();
        WireTabButtons();
        ShowTab(activeTab);
    }

    /// <summary>
    /// Managers may never have been created if their tab was not found, hence the null-conditional
    /// calls.
    /// </summary>
    private void OnDisable()
    {
        consumablesManager?.Disable();
        equipmentManager?.Disable();
        keyItemsManager?.Disable();
    }

    /// <summary>
    /// Runs on every ShowTab, not just once, so Configure is re-sent each time. Each manager is
    /// re-read with GetComponent, so a removed component is added again. If a tab is null, its
    /// manager field keeps whatever value it held before.
    /// </summary>
    private void EnsureManager()
    {
        EnsureTabReferences();

        if (consumablesTab != null)
        {
            consumablesManager = consumablesTab.GetComponent<ConsumablesPanelManager>();
        }

        if (consumablesManager == null && consumablesTab != null)
        {
            consumablesManager = consumablesTab.AddComponent<ConsumablesPanelManager>();
        }

        if (consumablesManager != null)
        {
            consumablesManager.Configure(
                consumableScrollRect,
                consumableListRoot,
                consumableListEntryPrefab,
                partyMemberRoot,
                consumablePartyEntryPrefab,
                maxPartyEntries);
        }

        if (equipmentTab != null)
        {
            equipmentManager = equipmentTab.GetComponent<EquipmentPanelManager>();
        }

        if (equipmentManager == null && equipmentTab != null)
        {
            equipmentManager = equipmentTab.AddComponent<EquipmentPanelManager>();
        }

        if (equipmentManager != null)
        {
            equipmentManager.Configure(
                equipmentScrollRect,
                equipmentListRoot,
                equipmentListEntryPrefab,
                equipmentModifierTooltipPanel,
                equipmentModifierTooltipDisplayer);
        }

        if (keyItemsTab != null)
        {
            keyItemsManager = keyItemsTab.GetComponent<KeyItemsPanelManager>();
        }

        if (keyItemsManager == null && keyItemsTab != null)
        {
            keyItemsManager = keyItemsTab.AddComponent<KeyItemsPanelManager>();
        }

        if (keyItemsManager != null)
        {
            keyItemsManager.Configure(
                keyItemScrollRect,
                keyItemListRoot,
                keyItemListEntryPrefab);
        }
    }

    public void OnConsumablesTabClicked()
    {
        ShowTab(ItemsTab.Consumables);
    }

    public void OnEquipmentTabClicked()
    {
        ShowTab(ItemsTab.Equipment);
    }

    public void OnKeyItemsTabClicked()
    {
        ShowTab(ItemsTab.KeyItems);
    }

    private void ShowTab(ItemsTab tab)
    {
        EnsureTabReferences();
        activeTab = tab;

        // The current hover is kept as a preference only when it is one of the tab headers. Only
        // the equipment manager receives it, so switching tabs can leave the cursor on the header
        // the player used.
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        List<MonoBehaviour> headerTargets = GetTabHeaderTargets();
        MonoBehaviour preferredHoverTarget = navigator != null ? navigator.CurrentHover as MonoBehaviour : null;
        if (preferredHoverTarget != null && !headerTargets.Contains(preferredHoverTarget))
        {
            preferredHoverTarget = null;
        }

        // Exactly one found tab is active afterwards; tabs that were not found are skipped.
        if (consumablesTab != null)
        {
            consumablesTab.SetActive(tab == ItemsTab.Consumables);
        }

        if (equipmentTab != null)
        {
            equipmentTab.SetActive(tab == ItemsTab.Equipment);
        }

        if (keyItemsTab != null)
        {
            keyItemsTab.SetActive(tab == ItemsTab.KeyItems);
        }

        if (tab == ItemsTab.Consumables)
        {
            EnsureManager();
            consumablesManager?.SetHeaderTargets(headerTargets);
            consumablesManager?.ShowItems();
            equipmentManager?.Disable();
            return;
        }

        if (tab == ItemsTab.Equipment)
        {
            EnsureManager();
            equipmentManager?.SetHeaderTargets(headerTargets);
            equipmentManager?.ShowItems(preferredHoverTarget);
            consumablesManager?.Disable();
            return;
        }

        // Key items is the fallthrough for any tab value other than the two handled above.
        EnsureManager();
        keyItemsManager?.SetHeaderTargets(headerTargets);
        keyItemsManager?.ShowItems();
        consumablesManager?.Disable();
        equipmentManager?.Disable();
    }

    /// <summary>
    /// Returns as soon as any single tab is assigned. For example, if only equipmentTab is set in
    /// the inspector, the other two stay null, because the name search never runs. The search looks
    /// under the first child named "ItemTabs", including inactive objects, or under the whole panel
    /// if there is none.
    /// </summary>
    private void EnsureTabReferences()
    {
        if (consumablesTab != null || equipmentTab != null || keyItemsTab != null)
        {
            return;
        }

        Transform menuRoot = GetComponentsInChildren<Transform>(true)
                            .FirstOrDefault(child => child.name == "ItemTabs");
        Transform searchRoot = menuRoot != null ? menuRoot : transform;
        Transform[] children = searchRoot.GetComponentsInChildren<Transform>(true);

        foreach (Transform child in children)
        {
            // Matching walks the hierarchy in GetComponentsInChildren order, so the first
            // transform with each exact name wins. The else-if chain stops one transform from
            // filling two slots.
            if (consumablesTab == null && child.name == "Consumables")
            {
                consumablesTab = child.gameObject;
            }
            else if (equipmentTab == null && child.name == "Equipment")
            {
                equipmentTab = child.gameObject;
            }
            else if (keyItemsTab == null && child.name == "Key Items")
            {
                keyItemsTab = child.gameObject;
            }
        }
    }

    private void WireTabButtons()
    {
        if (tabButtonsWired)
        {
            return;
        }

        consumablesTabButton = EnsureTabButton(consumablesTabButton, "Consumables", OnConsumablesTabClicked, out consumablesHoverTarget);
        equipmentTabButton = EnsureTabButton(equipmentTabButton, "Equipment", OnEquipmentTabClicked, out equipmentHoverTarget);
        keyItemsTabButton = EnsureTabButton(keyItemsTabButton, "Key Items", OnKeyItemsTabClicked, out keyItemsHoverTarget);

        tabButtonsWired = true;
    }

    /// <summary>
    /// An assigned button is kept and only given its HoverSelectable and ItemTabButton components.
    /// Otherwise the button is searched for under the first "Buttons" child, then "ItemTabs", then
    /// the whole panel. A null return leaves hoverTarget null.
    /// </summary>
    private Button EnsureTabButton(Button existing, string name, UnityEngine.Events.UnityAction handler, out ItemTabButton hoverTarget)
    {
        hoverTarget = null;

        if (existing != null)
        {
            if (existing.GetComponent<HoverSelectable>() == null)
            {
                existing.gameObject.AddComponent<HoverSelectable>();
            }

            hoverTarget = existing.GetComponent<ItemTabButton>();
            if (hoverTarget == null)
            {
                hoverTarget = existing.gameObject.AddComponent<ItemTabButton>();
            }
            // Removing before adding keeps the handler registered once even if this runs again.
            // Method-group delegates with the same target and method compare equal, so the removal
            // matches.
            existing.onClick.RemoveListener(handler);
            existing.onClick.AddListener(handler);
            return existing;
        }

        Component root = GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(child => child.name == "Buttons");
        Transform itemTabsRoot = GetComponentsInChildren<Transform>(true)
                                 .FirstOrDefault(child => child.name == "ItemTabs");
        if (root == null)
        {
            root = (Component)itemTabsRoot ?? transform;
        }
        Transform[] children = root.GetComponentsInChildren<Transform>(true);

        Transform tabTransform = children.FirstOrDefault(child => child.name == name);
        if (tabTransform == null)
        {
            return null;
        }

        // The Button may sit on the named transform itself or on any descendant, inactive ones
        // included.
        Button button = tabTransform.GetComponent<Button>();
        if (button == null)
        {
            button = tabTransform.GetComponentInChildren<Button>(true);
        }

        if (button == null)
        {
            return null;
        }

        if (button.GetComponent<HoverSelectable>() == null)
        {
            button.gameObject.AddComponent<HoverSelectable>();
        }

        hoverTarget = button.GetComponent<ItemTabButton>();
        if (hoverTarget == null)
        {
            hoverTarget = button.gameObject.AddComponent<ItemTabButton>();
        }

        button.onClick.RemoveListener(handler);
        button.onClick.AddListener(handler);
        return button;
    }

    /// <summary>
    /// Builds the list in fixed order and drops missing entries. Because the lambda parameter is
    /// typed as MonoBehaviour, Unity's overloaded == also drops destroyed components. For example,
    /// a missing equipment button yields [consumables, key items].
    /// </summary>
    private List<MonoBehaviour> GetTabHeaderTargets()
    {
        List<MonoBehaviour> targets = new List<MonoBehaviour>
        {
            consumablesHoverTarget,
            equipmentHoverTarget,
            keyItemsHoverTarget
        };

        targets.RemoveAll(target => target == null);
        return targets;
    }

    /// <summary>
    /// Replaces all navigator targets with the headers, even an empty list. It then hovers the
    /// preferred target only if it is among them, or the first header otherwise, without animation.
    /// </summary>
    private void UpdateHeaderNavigation(MonoBehaviour preferredHoverTarget = null)
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
        {
            return;
        }

        List<MonoBehaviour> targets = GetTabHeaderTargets();
        navigator.SetHoverTargets(targets);

        if (targets.Count == 0)
        {
            return;
        }

        MonoBehaviour hoverTarget = preferredHoverTarget != null && targets.Contains(preferredHoverTarget)
            ? preferredHoverTarget
            : targets[0];
        navigator.ForceHover(hoverTarget, animate: false);
    }
}
