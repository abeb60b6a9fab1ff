/*
 * Keeps the on-screen rows of the expedition party in step with the party list in ExpeditionState.
 * Refresh destroys every existing row, creates one prefab row per party member and registers each
 * with the cursor navigator, while Start adopts rows already placed under contentArea. During a
 * drag, UpdateVisualOrder moves the dragged row within the entries list by its height on screen
 * and lerps the other rows into their slots. NotifyDropFinished then writes each row's index back
 * as its member's Column and rebuilds the party's member list in that order, so the entries list
 * is the single order that sibling indices, slot positions and party data all follow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static FieldMenu;    

public class FieldMenuPartyList : MonoBehaviour
{
    public RectTransform contentArea;
    public Canvas rootCanvas;
    [SerializeField] private GameObject partyEntryPrefab;
    public float entrySpacing = 12f;
    public bool SuppressBattleReadoutStyling { get; set; }
    
    /// <summary>
    /// Display order: index i sits at GetTargetPosition(i) and, after a drop, also becomes the
    /// member's Column.
    /// </summary>
    private readonly List<FieldMenuPartyEntry> entries = new();
    public List<FieldMenuPartyEntry> GetEntries() => entries;

    private void Start() 
    {
        foreach (Transform child in contentArea) 
        {
            var entry = child.GetComponent<FieldMenuPartyEntry>();
            if (entry != null && !entries.Contains(entry))
                Register(entry);
        }
    }
    
    /// <summary>
    /// Columns are only ever raised, and members are changed in place; for columns 2, 2, 3 the
    /// first keeps 2, the second moves to 3, and the third finds 3 taken and moves to 4.
    /// </summary>
    void AssignUniqueColumns(List<PartyMember> members)
    {
        var usedColumns = new HashSet<int>();
        foreach (var member in members)
        {
            int column = member.Position.Column;

            // If this column is already used, find the next free one
            while (usedColumns.Contains(column))
                column++;

            member.Position.Column = column;
            usedColumns.Add(column);
        }
    }

    public void Register(FieldMenuPartyEntry entry)
    {
        // Null or already-registered entries are ignored, so a row reached by both Start and
        // Refresh does not add a second hover target.
        if (entry == null || entries.Contains(entry)) 
            return;

        entries.Add(entry);
        entry.Initialize(this);

        var nav = FieldCursorNavigator.Instance;
        var hoverTarget = HoverTargetUtils.GetHoverTarget(entry.gameObject);
        if (nav != null && hoverTarget != null) 
        {
            nav.AddHoverTarget(hoverTarget);
        }

        // Turns off Unity's automatic navigation on every row, so arrow keys cannot move selection
        // between rows by themselves.
        UpdateNavigation();
    }
    
    // DEBUG ONLY
    public void DebugPrintEntryHealth()
    {
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
        }
    }

    public void NotifyDragStart(FieldMenuPartyEntry draggingEntry) {
        UpdateVisualOrder(draggingEntry);
    }

    public void UpdateVisualOrder(FieldMenuPartyEntry draggingEntry) 
    {
        // The drop index is computed against the slot layout before the dragged row is taken out
        // of the list.
        int newIndex = GetDropIndex(draggingEntry);

        entries.Remove(draggingEntry);
        // GetDropIndex can return the old count; after the removal that is one past the end, so
        // clamping keeps the insert in range. With 4 rows dropped below all of them, it returns 4,
        // Count is now 3, and the row is inserted last.
        newIndex = Mathf.Clamp(newIndex, 0, entries.Count);
        entries.Insert(newIndex, draggingEntry);

        for (int i = 0; i < entries.Count; i++) 
        {
            // The dragged row follows the pointer, so it is not lerped into a slot.
            if (entries[i] == draggingEntry) continue;
            entries[i].LerpToPosition(GetTargetPosition(i));
        }
    }
    
    public void ShowAllEntries()
    {
        // Walks backwards so RemoveAt does not shift rows that have not been visited yet.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            var entry = entries[i];

            // Destroyed rows compare equal to null in Unity and are pruned here.
            if (entry == null || entry.gameObject == null)
            {
                entries.RemoveAt(i);
                continue;
            }
            
            entry.gameObject.SetActive(true);

            var layoutElement = entry.GetComponent<LayoutElement>();
            if (layoutElement != null)
                layoutElement.ignoreLayout = false;
        }

        // Rebuilds layout now so positions read in the same frame reflect the re-shown rows.
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentArea);
    }

    public void RebuildEntryOrderFromData()
    {
        // List.Sort is not stable, so rows with equal Column values can come out in any order.
        entries.Sort((a, b) =>
            a.partyMember.Position.Column.CompareTo(b.partyMember.Position.Column));

        for (int i = 0; i < entries.Count; i++)
        {
            entries[i].transform.SetSiblingIndex(i);
            entries[i].GetComponent<RectTransform>().anchoredPosition = GetTargetPosition(i);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(contentArea);
    }
    
    public void SwapEntries(FieldMenuPartyEntry a, FieldMenuPartyEntry b)
    {
        int indexA = entries.IndexOf(a);
        int indexB = entries.IndexOf(b);

        // Unknown rows, or swapping a row with itself, change nothing.
        if (indexA < 0 || indexB < 0 || indexA == indexB) return;

        (entries[indexA], entries[indexB]) = (entries[indexB], entries[indexA]);

        // Normalize data + reposition
        NotifyDropFinished(null);
    }

    public void NotifyDropFinished(FieldMenuPartyEntry droppedEntry) 
    {
        Party party;
        for (int i = 0; i < entries.Count; i++) 
        {
            entries[i].transform.SetSiblingIndex(i);
            entries[i].LerpToPosition(GetTargetPosition(i));

            // Update col in partyMember
            entries[i].partyMember.Position.Column = i;
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(contentArea);

        // Rebuild party list
        party = ExpeditionState.Instance.party;
        // The member list is rebuilt only from the rows, so afterward it holds exactly the members
        // that have a row, in row order.
        party.PartyMembers.Clear();
        foreach (var entry in entries) {
            party.PartyMembers.Add(entry.partyMember);
        }
    }

    private int GetDropIndex(FieldMenuPartyEntry draggingEntry) 
    {
        // Adds half a row height to the dragged row's y. Slots run downward with negative y, and
        // the first slot whose top lies below this point is chosen. With height 100 and spacing
        // 12, the slots are at 0, -112 and -224; a row at -150 gives -100, which is not above 0
        // but is above -112, so the index is 1.
        float dragY = draggingEntry.GetComponent<RectTransform>().anchoredPosition.y + GetEntryHeight() / 2;

        for (int i = 0; i < entries.Count; i++) 
        {
            float entryY = GetTargetPosition(i).y;
            if (dragY > entryY) return i;
        }

        return entries.Count;
    }

    private Vector2 GetTargetPosition(int index) 
    {
        float height = GetEntryHeight();
        float totalSpacing = entrySpacing;
        // Index 2 with height 100 and spacing 12 gives (0, -224).
        return new Vector2(0, -index * (height + totalSpacing));
    }

    private float GetEntryHeight() 
    {
        // Every row is assumed to be as tall as the first; with no rows the height is 0.
        if (entries.Count == 0) return 0;
        return entries[0].GetComponent<RectTransform>().rect.height;
    }
    
    public void HideUnselectedEntries(FieldMenuPartyEntry selected)
    {
        foreach (var entry in entries)
        {
            if (entry == null || entry.gameObject == null)
                continue;

            entry.gameObject.SetActive(entry == selected);
        }
    }
    
    public Vector2 GetTargetPositionForEntry(FieldMenuPartyEntry entry) 
    {
        int index = entries.IndexOf(entry);
        if (index < 0) return Vector2.zero;
        return GetTargetPosition(index);
    }
    
    private void ClearEntries() 
    {
        foreach (var entry in entries) 
        {
            DestroyEntry(entry);
        }

        entries.Clear();

        if (contentArea == null)
            return;

        // The second pass also finds rows under contentArea that were never registered, including
        // inactive ones.
        foreach (var entry in contentArea.GetComponentsInChildren<FieldMenuPartyEntry>(true)) 
        {
            DestroyEntry(entry);
        }
    }

    private void DestroyEntry(FieldMenuPartyEntry entry) 
    {
        if (entry == null) return;

        var nav = FieldCursorNavigator.Instance;
        var hoverTarget = HoverTargetUtils.GetHoverTarget(entry.gameObject);
        // The hover target is removed before the row is destroyed, so the navigator keeps no entry
        // for it.
        if (nav != null && hoverTarget != null)
            nav.RemoveHoverTarget(hoverTarget);

        Destroy(entry.gameObject);
    }

    public void Refresh() 
    {
        ClearEntries();

        var partyMembers = ExpeditionState.Instance?.party?.PartyMembers;
        if (partyMembers == null) {
            Debug.LogWarning("[FieldMenuPartyList] No party found.");
            return;
        }

        foreach (var member in partyMembers) 
        {
            GameObject go = Instantiate(partyEntryPrefab, contentArea);

            Scene currentScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            var entry = go.GetComponent<FieldMenuPartyEntry>();
            // In the scene named "Battle", unless suppressed, each row becomes a read-only
            // readout: both Buttons are disabled and the background is made transparent.
            if (currentScene.name == "Battle"
                && !SuppressBattleReadoutStyling){
                go.GetComponent<Button>().enabled = false;
                go.transform.Find("Button").GetComponent<Button>().enabled = false;
                go.transform.Find("Background").GetComponent<Image>().color = Color.clear;
            }
            
            // A prefab without the entry component is still instantiated but never registered.
            if (entry == null) {
                Debug.LogError("[FieldMenuPartyList] Missing FieldMenuPartyEntry on prefab.");
                continue;
            }

            entry.SetPartyMember(member);

            // Register the entry + any hover targets within it
            Register(entry);
        }

        // Register already calls UpdateNavigation for each row; this call also covers an empty
        // party.
        UpdateNavigation();
    }
    
    public void RefreshVitals() 
    {
        foreach (FieldMenuPartyEntry entry in entries) 
        {
            if (entry == null || entry.gameObject == null)
                continue;

            entry.RefreshVitals();
        }
    }
    
    void UpdateNavigation() 
    {
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i] == null) continue;

            var sels = entries[i].GetComponents<Selectable>();
            foreach (var sel in sels)
            {
                var nav = sel.navigation;
                nav.mode = Navigation.Mode.None;
                sel.navigation = nav;
            }
        }
    }
}
