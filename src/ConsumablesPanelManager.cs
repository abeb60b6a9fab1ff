using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The consumables tab of the items page: the usable items the run holds, and once one is picked,
/// the party to use it on. Using runs the item's effect on that member outside battle and takes
/// one from the inventory.
/// </summary>
public class ConsumablesPanelManager : MonoBehaviour
{
    private Transform listRoot;
    private GameObject entryPrefab;
    private Transform partyRoot;
    private GameObject partyEntryPrefab;
    private int maxPartyEntries;
    private readonly List<CodeUIButton> itemRows = new List<CodeUIButton>();
    private readonly List<CodeUIButton> memberRows = new List<CodeUIButton>();
    private List<MonoBehaviour> headerTargets = new List<MonoBehaviour>();
    private string pickedItem;
    private int cancelFrame = -1;

    /// <summary>True on the frame a member pick was cancelled, so that same Cancel does not also close the page.</summary>
    public bool WasPartySelectionCanceledThisFrame => cancelFrame == Time.frameCount;

    /// <summary>Takes the scene's list parts; the ones not given are built here.</summary>
    public void Configure(ScrollRect scrollRect, Transform itemListRoot, GameObject itemEntryPrefab, Transform memberRoot,
        GameObject memberEntryPrefab, int maxMembers)
    {
        listRoot = itemListRoot != null ? itemListRoot : listRoot != null ? listRoot : Area("List", new Vector2(0f, 0f), new Vector2(0.55f, 1f));
        partyRoot = memberRoot != null ? memberRoot : partyRoot != null ? partyRoot : Area("Party", new Vector2(0.6f, 0f), new Vector2(1f, 1f));
        entryPrefab = itemEntryPrefab;
        partyEntryPrefab = memberEntryPrefab;
        maxPartyEntries = maxMembers;
    }

    private RectTransform Area(string name, Vector2 min, Vector2 max)
    {
        RectTransform rect = CodeUIBuilder.CreateRect(transform, name);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        CodeUIBuilder.StackChildren(rect, 6f, 52f);
        return rect;
    }

    public void SetHeaderTargets(List<MonoBehaviour> targets) => headerTargets = targets ?? new List<MonoBehaviour>();

    /// <summary>Lists the items that have an effect to use, each with its count.</summary>
    public void ShowItems()
    {
        ClearRows(memberRows);
        ClearRows(itemRows);
        pickedItem = null;
        foreach (InventorySlot slot in ExpeditionState.Instance.Inventory.GetAll().ToList())
        {
            ConsumableHeader header = GameDatabase.Instance.GetConsumable(slot.itemId);
            if (header == null || slot.count <= 0 || !header.HasBattleEffect) continue;
            string itemId = slot.itemId;
            CodeUIButton row = CodeUIBuilder.CreateListButton(listRoot, entryPrefab, itemId,
                $"{header.Json.displayName} x{slot.count}", () => PickItem(itemId));
            string description = header.Json.description;
            row.Hovered = () => FieldMenu.For(this)?.ShowTooltip(description);
            row.Unhovered = () => FieldMenu.For(this)?.ShowMetaData();
            itemRows.Add(row);
        }
        Focus(itemRows, null);
    }

    /// <summary>Steps back from picking a member to the item list; false when no member pick was open.</summary>
    public bool TryCancelPartySelection()
    {
        if (pickedItem == null) return false;
        string item = pickedItem;
        ClearRows(memberRows);
        pickedItem = null;
        cancelFrame = Time.frameCount;
        Focus(itemRows, itemRows.FirstOrDefault(r => r.name == item));
        return true;
    }

    /// <summary>The tab is going away: drops any member pick and the list.</summary>
    public void Disable()
    {
        ClearRows(memberRows);
        ClearRows(itemRows);
        pickedItem = null;
    }

    private void PickItem(string itemId)
    {
        pickedItem = itemId;
        ClearRows(memberRows);
        foreach (PartyMember member in ExpeditionState.Instance.party.PartyMembers.Take(maxPartyEntries))
        {
            PartyMember target = member;
            memberRows.Add(CodeUIBuilder.CreateListButton(partyRoot, partyEntryPrefab, member.Name,
                $"{member.Name}  HP {member.CurrHP:0}/{member.GetFinalStat("maxhp"):0}  MP {member.CurrMP:0}/{member.GetFinalStat("maxmp"):0}",
                () => Use(target)));
        }
        Focus(memberRows, null);
    }

    /// <summary>
    /// Takes the item from the inventory and runs its effect with the member as its sole target,
    /// then redraws the lists and the member's card.
    /// </summary>
    private void Use(PartyMember member)
    {
        ConsumableHeader header = GameDatabase.Instance.GetConsumable(pickedItem);
        ExpeditionState.Instance.Inventory.Remove(pickedItem, 1);
        UiSounds.Confirm();
        var context = new FieldItemContextLua(header, member);
        StartCoroutine(LuaExecutor.Instance.RunLua(header.OnExecute, header.Script, _ => Used(),
            null, MoonSharp.Interpreter.DynValue.FromObject(header.Script, context)));
    }

    private void Used()
    {
        FieldMenu.For(this)?.partyList?.RefreshVitals();
        ShowItems();
    }

    private void Focus(List<CodeUIButton> rows, CodeUIButton hover)
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null) return;
        navigator.SetHoverTargets(headerTargets.Concat(rows));
        MonoBehaviour first = hover != null ? hover : rows.Count > 0 ? rows[0] : headerTargets.FirstOrDefault();
        if (first != null) navigator.ForceHover(first, false, false);
    }

    private static void ClearRows(List<CodeUIButton> rows)
    {
        foreach (CodeUIButton row in rows)
        {
            if (row == null) continue;
            // Off at once: a row waiting to be destroyed must not be clicked or stacked.
            row.gameObject.SetActive(false);
            Destroy(row.gameObject);
        }
        rows.Clear();
    }
}
