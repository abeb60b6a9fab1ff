using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One recruit offer: the candidate's card, core stats and learned sigils, with RECRUIT and LEAVE.
/// Stats here are only shown; nothing can be spent on a candidate. Builds itself on every wake,
/// under a canvas of its own when it has none; a copy of an offer (the scene clones one for the
/// second offer) drops what it copied and builds its own parts, wired to itself.
/// </summary>
[RequireComponent(typeof(RectTransform), typeof(SmoothScaler))]
public class RecruitSlayMenu : MonoBehaviour
{
    public static readonly Vector2 MenuSize = new Vector2(800f, 900f);
    private static readonly Color PanelColor = new Color(0.08f, 0.08f, 0.11f, 0.96f);
    private static readonly Color ButtonColor = new Color(0.13f, 0.13f, 0.17f, 0.96f);
    private static readonly Color ButtonHighlight = new Color(0.85f, 0.68f, 0.25f, 1f);

    public event Action RecruitClicked;
    public event Action ExitClicked;

    private FieldMenuBaseMemberEntry card;
    private CoreStatsPanel stats;
    private AdvancedTextDisplayer info;
    private CodeUIButton recruitButton;
    private CodeUIButton exitButton;
    private PartyMember shown;
    private bool sharedNavigator;
    private bool focusPushed;

    /// <summary>Where the cursor starts: on RECRUIT.</summary>
    public MonoBehaviour DefaultNavigationTarget => recruitButton;

    private void Awake()
    {
        RecruitClicked = null;
        ExitClicked = null;
        foreach (Transform copied in transform)
        {
            copied.gameObject.SetActive(false);
            Destroy(copied.gameObject);
        }
        if (GetComponentInParent<Canvas>() == null)
        {
            Canvas canvas = CodeUIBuilder.CreateCanvas(transform.parent, "RecruitCanvas", 500);
            transform.SetParent(canvas.transform, false);
        }
        var rect = (RectTransform)transform;
        CodeUIBuilder.Place(rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), rect.anchoredPosition, MenuSize);
        CodeUIBuilder.CreatePanel(transform, "Background", PanelColor, true, true);

        var cardObject = new GameObject("Card", typeof(RectTransform));
        cardObject.transform.SetParent(transform, false);
        card = cardObject.AddComponent<FieldMenuBaseMemberEntry>();
        CodeUIBuilder.Place((RectTransform)card.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -24f), FieldMenuBaseMemberEntry.CardSize);

        RectTransform statsArea = CodeUIBuilder.CreateRect(transform, "CoreStats");
        CodeUIBuilder.Place(statsArea, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -170f), new Vector2(700f, 300f));
        stats = statsArea.gameObject.AddComponent<CoreStatsPanel>();

        Image box = CodeUIBuilder.CreatePanel(transform, "Info", new Color(1f, 1f, 1f, 0.05f), false);
        CodeUIBuilder.Place(box.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 120f), new Vector2(700f, 280f));
        info = box.gameObject.AddComponent<AdvancedTextDisplayer>();

        recruitButton = Button("RecruitButton", "RECRUIT", -160f, () => RecruitClicked?.Invoke());
        exitButton = Button("ExitButton", "LEAVE", 160f, () => ExitClicked?.Invoke());
    }

    private CodeUIButton Button(string name, string label, float x, Action onClick)
    {
        CodeUIButton button = CodeUIBuilder.CreateButton(transform, name, label, new Vector2(260f, 64f), 30f,
            ButtonColor, ButtonHighlight, Color.white, onClick);
        CodeUIBuilder.Place((RectTransform)button.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(x, 32f), new Vector2(260f, 64f));
        return button;
    }

    /// <summary>From now on the scene hands the cursor the targets of every offer at once.</summary>
    public void UseSharedNavigator() => sharedNavigator = true;

    public List<MonoBehaviour> GetNavigationTargets()
    {
        var targets = new List<MonoBehaviour> { recruitButton, exitButton };
        targets.AddRange(stats.Entries);
        return targets;
    }

    public void ShowRecruit(PartyMember recruit)
    {
        shown = recruit;
        card.SetMember(recruit);
        stats.DisplayCoreStats(recruit, null, true);
        ShowMetaData();
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (sharedNavigator || navigator == null) return;
        if (!focusPushed) navigator.PushFocus(this);
        focusPushed = true;
        navigator.SetHoverTargets(GetNavigationTargets());
        navigator.ForceHover(recruitButton);
    }

    /// <summary>The offer stops taking input; the owner shrinks it away.</summary>
    public void Hide()
    {
        shown = null;
        if (focusPushed && FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
        focusPushed = false;
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null) return;
        foreach (MonoBehaviour target in GetNavigationTargets()) navigator.RemoveHoverTarget(target);
    }

    /// <summary>As <see cref="Hide"/>, and gone from view at once.</summary>
    public void HideImmediate()
    {
        Hide();
        transform.localScale = Vector3.zero;
    }

    public void ShowTooltip(string text) => info.DisplayText(text);

    /// <summary>Back to the candidate's summary: job and learned sigils.</summary>
    public void ShowMetaData()
    {
        if (shown == null)
        {
            info.Clear();
            return;
        }
        IEnumerable<string> sigils = shown.GetAllLearnedPassives().Select(p => p.GetHeader()?.Json.displayName ?? p.passiveId)
            .Concat(shown.GetAllLearnedActions().Select(a => GameDatabase.Instance.GetAction(a.actionId)?.Json.displayName ?? a.actionId));
        info.DisplayText($"<b>{shown.currentJob?.GetDisplayName()}</b>\nSigils: {string.Join(", ", sigils)}");
    }
}
