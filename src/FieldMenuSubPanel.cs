using UnityEngine;

/// <summary>
/// A page of the field menu, shown while its menu state is current (see <see cref="StatePanelBinding"/>).
/// Subclasses say where on the menu the page sits.
/// </summary>
public abstract class FieldMenuSubPanel : MonoBehaviour
{
    /// <summary>A full-screen page covers the party cards, which the menu then hides.</summary>
    public abstract bool CoversPartyList { get; }

    /// <summary>Fits the page's rect into its part of the menu.</summary>
    public abstract void Layout();

    public bool IsOpen => gameObject.activeInHierarchy;

    /// <summary>The page is up for this member, whose card alone shows, lifted beside it.</summary>
    public bool IsFocusLifted(FieldMenuPartyEntry entry) =>
        IsOpen && !CoversPartyList && entry != null && entry.gameObject.activeInHierarchy
        && FieldMenu.For(this)?.selectedEntry == entry;
}
