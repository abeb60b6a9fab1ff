using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tutorial tip box: shows the tips <see cref="TutorialTips"/> queues, one at a time, page by
/// page with BACK and NEXT, and TURN OFF TIPS. While a tip is up it holds the cursor and the keys,
/// so nothing underneath reacts, including to the key that closes it.
/// </summary>
public static class TutorialTipPopup
{
    private static Popup popup;

    public static bool IsOpen => popup != null && popup.Tip != null;
    /// <summary>True while a tip is up, and on the frame it closed.</summary>
    public static bool BlocksInput => IsOpen || popup != null && popup.ClosedFrame == Time.frameCount;
    public static string CurrentTipId => IsOpen ? popup.TipId : null;
    public static int CurrentPage => IsOpen ? popup.Page : 0;
    public static int PageCount => IsOpen ? popup.Tip.pages.Count : 0;
    /// <summary>The page on screen, with key names filled in.</summary>
    public static string CurrentText => IsOpen ? popup.Text : null;

    /// <summary>Makes the box, which then keeps taking tips from the queue across scenes.</summary>
    public static void EnsureExists()
    {
        if (popup != null) return;
        var go = new GameObject("TutorialTipPopup");
        UnityEngine.Object.DontDestroyOnLoad(go);
        popup = go.AddComponent<Popup>();
    }

    public static bool IsFocusOwner(object owner) => IsOpen && ReferenceEquals(owner, popup);

    private sealed class Popup : MonoBehaviour
    {
        private const int SortingOrder = 3000;

        public TutorialTips.Tip Tip { get; private set; }
        public string TipId { get; private set; }
        public int Page { get; private set; }
        public int ClosedFrame { get; private set; } = -1;
        public string Text { get; private set; }

        private RectTransform box;
        private TMP_Text title;
        private TMP_Text body;
        private CodeUIButton back;
        private CodeUIButton next;
        private CodeUIButton turnOff;

        private void Awake()
        {
            Color normal = new Color(0.13f, 0.13f, 0.17f, 0.96f);
            Color highlight = new Color(0.85f, 0.68f, 0.25f, 1f);
            Canvas canvas = CodeUIBuilder.CreateCanvas(transform, "TipCanvas", SortingOrder);
            box = CodeUIBuilder.CreatePanel(canvas.transform, "Box", new Color(0.05f, 0.05f, 0.08f, 0.97f), false, true).rectTransform;
            title = CodeUIBuilder.CreateText(box, "Title", "", 36f, highlight, TextAlignmentOptions.TopLeft);
            CodeUIBuilder.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(30f, -24f), new Vector2(700f, 48f));
            body = CodeUIBuilder.CreateText(box, "Body", "", 26f, Color.white, TextAlignmentOptions.TopLeft);
            body.textWrappingMode = TextWrappingModes.Normal;
            CodeUIBuilder.Place(body.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(30f, -84f), new Vector2(840f, 220f));
            back = Button("BackButton", "BACK", normal, highlight, Back, new Vector2(1f, 0f), new Vector2(-240f, 20f));
            next = Button("NextButton", "NEXT", normal, highlight, Next, new Vector2(1f, 0f), new Vector2(-30f, 20f));
            turnOff = Button("TurnOffButton", "TURN OFF TIPS", normal, highlight, TurnOff, new Vector2(1f, 1f), new Vector2(-30f, -20f));
            canvas.gameObject.SetActive(false);
        }

        private CodeUIButton Button(string name, string label, Color normal, Color highlight, Action click, Vector2 anchor, Vector2 position)
        {
            var size = new Vector2(name == "TurnOffButton" ? 260f : 190f, 52f);
            CodeUIButton button = CodeUIBuilder.CreateButton(box, name, label, size, 24f, normal, highlight, Color.white, click);
            CodeUIBuilder.Place((RectTransform)button.transform, anchor, anchor, position, size);
            return button;
        }

        private void Update()
        {
            if (Tip == null)
            {
                TutorialTips.Pending pending = TutorialTips.TakeNext();
                if (pending != null) Show(pending);
                return;
            }
            KeyBindingManager keys = KeyBindingManager.Instance;
            if (keys != null && keys.IsPressed(KeyBindingManager.GameAction.Cancel)) Close();
        }

        private void Show(TutorialTips.Pending pending)
        {
            Tip = pending.tip;
            TipId = pending.id;
            Page = 0;
            TutorialTips.MarkShown(pending.id);
            box.parent.gameObject.SetActive(true);
            Place(pending.tip.position);
            title.text = pending.tip.title ?? "";
            FieldCursorNavigator.Instance?.PushFocus(this);
            Refresh();
        }

        /// <summary>The box sits where the tip asks: top, bottom, left, right or (by default) the centre.</summary>
        private void Place(string position)
        {
            Vector2 anchor;
            switch (position?.ToLowerInvariant())
            {
                case "top": anchor = new Vector2(0.5f, 1f); break;
                case "bottom": anchor = new Vector2(0.5f, 0f); break;
                case "left": anchor = new Vector2(0f, 0.5f); break;
                case "right": anchor = new Vector2(1f, 0.5f); break;
                default: anchor = new Vector2(0.5f, 0.5f); break;
            }
            CodeUIBuilder.Place(box, anchor, anchor, new Vector2((0.5f - anchor.x) * 80f, (0.5f - anchor.y) * 80f), new Vector2(900f, 400f));
        }

        private void Refresh()
        {
            Text = FillKeys(Tip.pages[Page]);
            body.text = Text;
            bool last = Page >= Tip.pages.Count - 1;
            next.Label.text = last ? "DONE" : "NEXT";
            back.gameObject.SetActive(Page > 0);

            FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
            if (navigator == null) return;
            navigator.SetHoverTargets(Page > 0 ? new MonoBehaviour[] { back, next, turnOff } : new MonoBehaviour[] { next, turnOff });
            // The cursor stays where it was unless it sat on BACK as BACK went away.
            if (!(navigator.CurrentHover is MonoBehaviour hovered) || !hovered.gameObject.activeInHierarchy) navigator.ForceHover(next, false, false);
        }

        /// <summary>"{FieldMenu}" and the like become the key bound to that action, e.g. "[Tab]".</summary>
        private static string FillKeys(string page)
        {
            KeyBindingManager keys = KeyBindingManager.Instance;
            if (keys == null) return page;
            foreach (KeyBindingManager.GameAction action in Enum.GetValues(typeof(KeyBindingManager.GameAction)))
                page = page.Replace("{" + action + "}", "[" + ControlsPage.KeyName(keys.GetKey(action, 0)) + "]");
            return page;
        }

        private void Next()
        {
            if (Page >= Tip.pages.Count - 1)
            {
                Close();
                return;
            }
            Page++;
            Refresh();
        }

        private void Back()
        {
            if (Page == 0) return;
            Page--;
            Refresh();
        }

        private void TurnOff()
        {
            TutorialTips.SetEnabled(false);
            Close();
        }

        private void Close()
        {
            Tip = null;
            TipId = null;
            ClosedFrame = Time.frameCount;
            KeyBindingManager.Instance?.ConsumePresses();
            if (FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
            box.parent.gameObject.SetActive(false);
        }
    }
}
