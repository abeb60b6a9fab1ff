using System;
using System.Collections;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The screen a map event plays on: its title and text, and whatever its Lua asks of the player -
/// a choice, a result to acknowledge, the party menu for jobs or stat points. The event's table
/// function <c>run(event)</c> drives it; when that returns, the screen closes and the caller's
/// callback runs. An event without one shows its description to acknowledge.
/// </summary>
public class EventScreenController : MonoBehaviour
{
    /// <summary>One entry of a detailed choice: a label with an icon and a description.</summary>
    public class ChoiceEntryData
    {
        public string Label;
        public string IconId;
        public string Description;
    }

    private const int SortingOrder = 550;
    private static readonly Color PanelColor = new Color(0.08f, 0.08f, 0.11f, 0.96f);
    private static readonly Color RowColor = new Color(0.13f, 0.13f, 0.17f, 0.96f);
    private static readonly Color RowHighlight = new Color(0.85f, 0.68f, 0.25f, 1f);

    public static EventScreenController Instance { get; private set; }

    private TMP_Text title;
    private TMP_Text body;
    private RectTransform choices;
    private readonly List<CodeUIButton> rows = new List<CodeUIButton>();
    private Action onClosed;
    private int? picked;
    private bool waiting;

    /// <summary>A prompt is up and waiting for the player (not while the party menu is open over it).</summary>
    public bool IsTakingInput => waiting && gameObject.activeInHierarchy
        && !(FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy);

    /// <summary>Plays the event; <paramref name="onClosed"/> runs once it is over.</summary>
    public static void Show(string eventId, Action onClosed)
    {
        if (Instance == null) new GameObject("EventScreen").AddComponent<EventScreenController>();
        Instance.Begin(eventId, onClosed);
    }

    private void Awake()
    {
        Instance = this;
        Canvas canvas = CodeUIBuilder.CreateCanvas(transform, "EventCanvas", SortingOrder);
        CodeUIBuilder.AddHoverBlocker(CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", new Color(0f, 0f, 0f, 0.7f)));
        Image panel = CodeUIBuilder.CreatePanel(canvas.transform, "Panel", PanelColor, false);
        CodeUIBuilder.Place(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200f, 860f));
        title = CodeUIBuilder.CreateText(panel.transform, "Title", "", 44f, RowHighlight, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(1100f, 60f));
        body = CodeUIBuilder.CreateText(panel.transform, "Body", "", 28f, Color.white, TextAlignmentOptions.TopLeft);
        body.textWrappingMode = TextWrappingModes.Normal;
        CodeUIBuilder.Place(body.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -110f), new Vector2(1100f, 260f));
        choices = CodeUIBuilder.CreateRect(panel.transform, "Choices");
        CodeUIBuilder.Place(choices, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -390f), new Vector2(1000f, 440f));
        CodeUIBuilder.StackChildren(choices, 10f, 64f);
        gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Begin(string eventId, Action closed)
    {
        gameObject.SetActive(true);
        onClosed = closed;
        ClearChoices();
        FieldCursorNavigator.Instance?.PushFocus(this);

        EventHeader header = GameDatabase.Instance.GetEvent(eventId);
        title.text = header?.Json.displayName ?? eventId;
        body.text = header?.Json.description ?? "";
        TutorialTips.OnEventShown(eventId);

        DynValue run = header?.Table?.Get("run") ?? DynValue.Nil;
        if (run.Type != DataType.Function)
        {
            StartCoroutine(ShowResultTextRoutine(body.text, _ => Finish()));
            return;
        }
        var eventLua = new EventLua(header) { Controller = this };
        StartCoroutine(LuaExecutor.Instance.RunLua(run, header.Script, _ => Finish(), null,
            DynValue.FromObject(header.Script, eventLua)));
    }

    private void Finish()
    {
        ClearChoices();
        waiting = false;
        if (FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
        gameObject.SetActive(false);
        Action closed = onClosed;
        onClosed = null;
        closed?.Invoke();
    }

    /// <summary>Shows the prompt with a button per label; hands back the 0-based index picked.</summary>
    public IEnumerator PresentChoiceRoutine(string prompt, List<string> labels, Action<int> done)
    {
        body.text = prompt;
        for (int i = 0; i < labels.Count; i++) AddChoice("Choice" + i, labels[i], i);
        yield return AwaitPick();
        done(picked.Value);
    }

    /// <summary>Like <see cref="PresentChoiceRoutine"/>, each choice with its icon and description.</summary>
    public IEnumerator PresentDetailedChoiceRoutine(string prompt, List<ChoiceEntryData> entries, Action<int> done)
    {
        body.text = prompt;
        for (int i = 0; i < entries.Count; i++)
        {
            ChoiceEntryData entry = entries[i];
            string label = string.IsNullOrEmpty(entry.Description) ? entry.Label : $"{entry.Label}\n<size=70%>{entry.Description}</size>";
            CodeUIButton button = AddChoice("Choice" + i, label, i);
            ((RectTransform)button.transform).sizeDelta = new Vector2(0f, 96f);
            button.Label.rectTransform.offsetMin = new Vector2(96f, 0f);
            Image icon = CodeUIBuilder.CreatePanel(button.transform, "Icon", Color.white, false);
            CodeUIBuilder.Place(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(16f, 0f), new Vector2(64f, 64f));
            ItemIconLibrary.Apply(icon, entry.IconId);
        }
        yield return AwaitPick();
        done(picked.Value);
    }

    /// <summary>Shows what came of the event until the player continues.</summary>
    public IEnumerator ShowResultTextRoutine(string text, Action<bool> done)
    {
        body.text = text;
        AddChoice("ContinueButton", "Continue", 0);
        yield return AwaitPick();
        done(true);
    }

    /// <summary>Opens the party menu to change jobs; done once it closes.</summary>
    public IEnumerator OpenJobSwitchRoutine(Action<bool> done)
    {
        FieldMenu menu = FieldMenu.Instance;
        if (menu != null)
        {
            menu.OpenJobSwitchSession();
            yield return new WaitUntil(() => menu == null || !menu.gameObject.activeInHierarchy);
        }
        done(true);
    }

    /// <summary>Opens the party menu on the member's stats to spend their points; done once it closes.</summary>
    public IEnumerator OpenStatAllocationRoutine(PartyMember member, Action<bool> done)
    {
        FieldMenu menu = FieldMenu.Instance;
        if (menu != null)
        {
            menu.OpenStatAllocationSession(member);
            yield return new WaitUntil(() => menu == null || !menu.gameObject.activeInHierarchy);
        }
        done(true);
    }

    private CodeUIButton AddChoice(string name, string label, int index)
    {
        CodeUIButton button = CodeUIBuilder.CreateButton(choices, name, label, new Vector2(0f, 64f), 28f,
            RowColor, RowHighlight, Color.white, () => Pick(index));
        rows.Add(button);
        return button;
    }

    private void Pick(int index)
    {
        if (!IsTakingInput) return;
        UiSounds.Confirm();
        picked = index;
    }

    /// <summary>Waits for a row to be picked, with the cursor on the first row.</summary>
    private IEnumerator AwaitPick()
    {
        picked = null;
        waiting = true;
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator != null)
        {
            navigator.SetHoverTargets(rows);
            navigator.ForceHover(rows[0], false, false);
        }
        while (picked == null) yield return null;
        waiting = false;
        ClearChoices();
    }

    private void ClearChoices()
    {
        foreach (CodeUIButton row in rows)
        {
            // Off at once, so the rows of the next prompt stack from the top this frame.
            row.gameObject.SetActive(false);
            Destroy(row.gameObject);
        }
        rows.Clear();
    }
}
