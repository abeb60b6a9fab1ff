using UnityEngine;

/// <summary>
/// A shared info box for a recruit screen: while one is on screen, the tooltips of the offers'
/// rows show here, and their stats count as read-only.
/// </summary>
public class RecruitMenu : MonoBehaviour
{
    public static RecruitMenu Instance { get; private set; }

    private AdvancedTextDisplayer box;

    private void Awake()
    {
        Instance = this;
        box = GetComponentInChildren<AdvancedTextDisplayer>(true);
        if (box == null) box = gameObject.AddComponent<AdvancedTextDisplayer>();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void ShowTooltip(string text) => box.DisplayText(text);

    /// <summary>Leaving a row clears its tooltip from the box.</summary>
    public void ShowMetaData() => box.Clear();
}
