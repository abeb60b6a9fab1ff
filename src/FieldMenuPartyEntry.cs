using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A party member's card in the field menu's party list: hovering lights it, clicking picks the
/// member for the menu. In the battle scene's readout the list disables its buttons, and then the
/// card does nothing when clicked.
/// </summary>
public class FieldMenuPartyEntry : FieldMenuBaseMemberEntry, IHoverTarget, IPointerClickHandler
{
    private static readonly Color HoverColor = new Color(0.3f, 0.3f, 0.4f, 0.95f);

    private FieldMenuPartyList list;
    private Coroutine slide;

    public PartyMember partyMember => member as PartyMember;
    /// <summary>The member the card shows.</summary>
    public PartyMember Member => partyMember;

    protected override void Awake()
    {
        base.Awake();
        if (GetComponent<Button>() == null) gameObject.AddComponent<Button>();
        // The inner button covers the card, as the clickable part the battle readout switches off.
        Image hit = CodeUIBuilder.CreatePanel(transform, "Button", Color.clear, true, true);
        hit.gameObject.AddComponent<Button>().onClick.AddListener(Click);
        CodeUIBuilder.MakeSelectable(gameObject);
        // Hover spots over the card's parts, each with its tooltip: the portrait, the name, and the
        // info line's level, job and job level.
        Spot<PartyMemberBackstoryTooltip>("Backstory", new Vector2(12f, -12f), new Vector2(96f, 96f));
        Spot<PartyMemberPersonalityTooltip>("Personality", new Vector2(120f, -8f), new Vector2(300f, 34f));
        Spot<PartyMemberLevelTooltip>("Level", new Vector2(120f, -42f), new Vector2(70f, 26f));
        Spot<PartyMemberJobTooltip>("Job", new Vector2(190f, -42f), new Vector2(160f, 26f));
        Spot<PartyMemberJobLevelTooltip>("JobLevel", new Vector2(350f, -42f), new Vector2(70f, 26f));
    }

    private void Spot<T>(string name, Vector2 position, Vector2 size) where T : PartyMemberTooltipBase
    {
        RectTransform spot = CodeUIBuilder.CreateRect(transform, name + "Spot");
        CodeUIBuilder.Place(spot, new Vector2(0f, 1f), new Vector2(0f, 1f), position, size);
        spot.gameObject.AddComponent<T>();
    }

    public void Initialize(FieldMenuPartyList owner)
    {
        list = owner;
        var rect = (RectTransform)transform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = list.GetTargetPositionForEntry(this);
    }

    /// <summary>The card takes the member's name, so it can be found by it.</summary>
    public void SetPartyMember(PartyMember value)
    {
        name = value.Name;
        SetMember(value);
    }

    /// <summary>Slides the card to a slot of the list.</summary>
    public void LerpToPosition(Vector2 target)
    {
        if (slide != null) StopCoroutine(slide);
        var rect = (RectTransform)transform;
        if (!isActiveAndEnabled)
        {
            rect.anchoredPosition = target;
            return;
        }
        slide = StartCoroutine(Slide(rect, target));
    }

    private IEnumerator Slide(RectTransform rect, Vector2 target)
    {
        Vector2 start = rect.anchoredPosition;
        for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.15f)
        {
            rect.anchoredPosition = Vector2.Lerp(start, target, t);
            yield return null;
        }
        rect.anchoredPosition = target;
        slide = null;
    }

    public void OnHovered()
    {
        background.color = HoverColor;
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
    }

    public void OnUnhovered()
    {
        background.color = CardColor;
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
        Click();
    }

    private void Click()
    {
        Button button = GetComponent<Button>();
        if (button != null && !button.enabled) return;
        FieldMenu.For(this)?.OnPartyEntryClicked(this);
    }
}
