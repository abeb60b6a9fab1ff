using UnityEngine;

/// <summary>
/// A read-only copy of the field menu over the battle pause menu, to look at the party mid-battle:
/// nothing can be spent, swapped or used in it. Cancel on its main screen, or the menu key, closes it.
/// </summary>
public class FieldMenuInspectOverlay : MonoBehaviour
{
    public static FieldMenuInspectOverlay Instance { get; private set; }

    private FieldMenu menu;
    private int openedFrame = -1;

    public bool IsOpen => menu != null && menu.gameObject.activeInHierarchy;
    /// <summary>True on the frame it opens, before the copy has taken its first input.</summary>
    public bool IsBusy => openedFrame == Time.frameCount;

    /// <summary>Opens the overlay, making it on first use.</summary>
    public static FieldMenuInspectOverlay Show()
    {
        if (Instance == null) new GameObject("FieldMenuInspectOverlay").AddComponent<FieldMenuInspectOverlay>();
        Instance.Open();
        return Instance;
    }

    private void Awake()
    {
        Instance = this;
        // Built switched off, so the copy knows it is one when it wakes.
        var copy = new GameObject("InspectFieldMenu", typeof(RectTransform));
        copy.SetActive(false);
        copy.transform.SetParent(transform, false);
        menu = copy.AddComponent<FieldMenu>();
        menu.IsInspectCopy = true;
        copy.SetActive(true);
        // Cards stay clickable even in battle, where the party list is otherwise only a readout.
        menu.partyList.SuppressBattleReadoutStyling = true;
        copy.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void Open()
    {
        openedFrame = Time.frameCount;
        menu.Open();
    }

    public void Close() => menu.Close();

    private void Update()
    {
        KeyBindingManager keys = KeyBindingManager.Instance;
        if (IsOpen && !IsBusy && keys != null && keys.IsPressed(KeyBindingManager.GameAction.FieldMenu)) Close();
    }
}
