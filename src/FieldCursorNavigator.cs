using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Keyboard and gamepad cursor for every screen outside the battle's command menus: the title
/// screen, the field menu and its panels, the config rows and the overlays. Screens hand it their
/// hover targets; the directions move the hover to the nearest target on screen that way (or, when
/// nothing lies that way, round to the far edge) and Confirm clicks the hovered target. Overlays
/// push a focus layer so the screen beneath gets its targets and hover back when they close.
/// </summary>
public class FieldCursorNavigator : MonoBehaviour
{
    public static FieldCursorNavigator Instance { get; private set; }

    /// <summary>True when an instance exists, for teardown paths that must not depend on one.</summary>
    public static bool HasInstance => Instance != null;

    /// <summary>True while keys or a pad drive the hover; false once the pointer takes over.</summary>
    public static bool UsingKeyboard { get; private set; }

    /// <summary>Sideways distance counts this many times the distance along the pressed
    /// direction, so the cursor keeps to its row or column.</summary>
    const float PerpPenalty = 6f;

    List<MonoBehaviour> hoverObjects = new List<MonoBehaviour>();
    IHoverTarget currentHover;

    /// <summary>One pushed focus layer: the owner that pushed it and the targets and hover of the
    /// screen beneath, put back when the owner pops it.</summary>
    class FocusLayer
    {
        public MonoBehaviour owner;
        public List<MonoBehaviour> targets;
        public IHoverTarget hover;
    }

    readonly List<FocusLayer> focusStack = new List<FocusLayer>();

    bool confirmConsumed;
    bool navigationConsumed;
    Vector2? lastNavigationDir;
    float nextNavigationRepeatTime;

    public IHoverTarget CurrentHover => currentHover;

    /// <summary>Called on pointer activity; in keyboard mode the pointer is ignored, as in the
    /// battle navigator.</summary>
    public static void NotifyPointerUsed()
    {
        if (CursorModeService.IsKeyboardMode) return;
        CursorModeService.RequestMouseMode();
        if (Instance == null) UsingKeyboard = false;
    }

    void Awake()
    {
        // One navigator is shared by every scene (the recruit page borrows it over the map), so
        // only the first instance stays.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
    }

    void OnEnable() => CursorModeService.MouseModeActivated += HandlePointerUsed;

    void OnDisable() => CursorModeService.MouseModeActivated -= HandlePointerUsed;

    void OnDestroy()
    {
        CursorModeService.MouseModeActivated -= HandlePointerUsed;
        if (Instance != this) return;
        Instance = null;
        UsingKeyboard = false;
    }

    void HandlePointerUsed()
    {
        UsingKeyboard = false;
        Unhover();
    }

    // ---- targets ---------------------------------------------------------------------------

    /// <summary>Replaces the targets; null clears them. The sequence is copied.</summary>
    public void SetHoverTargets(IEnumerable<MonoBehaviour> objects)
    {
        hoverObjects = objects != null ? new List<MonoBehaviour>(objects) : new List<MonoBehaviour>();
        if (currentHover is MonoBehaviour mb && !hoverObjects.Contains(mb)) Unhover();
    }

    public void AddHoverTarget(MonoBehaviour obj)
    {
        if (obj == null || hoverObjects.Contains(obj)) return;
        hoverObjects.Add(obj);
    }

    public void RemoveHoverTarget(MonoBehaviour obj)
    {
        if (obj == null) return;
        hoverObjects.Remove(obj);
        if ((object)currentHover == obj) Unhover();
    }

    // ---- focus layers ----------------------------------------------------------------------

    /// <summary>Keeps the current targets and hover aside until <paramref name="owner"/> pops.</summary>
    public void PushFocus(MonoBehaviour owner)
    {
        focusStack.Add(new FocusLayer { owner = owner, targets = hoverObjects, hover = currentHover });
        hoverObjects = new List<MonoBehaviour>();
        Unhover();
    }

    /// <summary>Puts back what the owner's push set aside, when the owner's layer is on top.</summary>
    public void PopFocus(MonoBehaviour owner)
    {
        int top = focusStack.Count - 1;
        if (top < 0 || focusStack[top].owner != owner) return;
        Restore(top);
    }

    /// <summary>Drops the owner's layer wherever it is in the stack; on top it restores as a pop.</summary>
    public void ReleaseFocusOwnedBy(MonoBehaviour owner)
    {
        for (int i = focusStack.Count - 1; i >= 0; i--)
        {
            if (focusStack[i].owner != owner) continue;
            if (i == focusStack.Count - 1) Restore(i);
            else
            {
                // A buried layer hands what it kept to the layer above, which restores it later.
                focusStack[i + 1].targets = focusStack[i].targets;
                focusStack[i + 1].hover = focusStack[i].hover;
                focusStack.RemoveAt(i);
            }
        }
    }

    void Restore(int index)
    {
        FocusLayer layer = focusStack[index];
        focusStack.RemoveAt(index);
        Unhover();
        hoverObjects = layer.targets;
        hoverObjects.RemoveAll(mb => mb == null);
        if (layer.hover is MonoBehaviour mb && mb != null) Hover(layer.hover);
        SyncInputState();
    }

    // ---- hover -----------------------------------------------------------------------------

    /// <summary>
    /// Hovers <paramref name="target"/>. Ignored in mouse mode unless
    /// <paramref name="allowFromMouseMode"/>; with <paramref name="animate"/> false an enclosing
    /// scroll view jumps straight to the target instead of gliding there.
    /// </summary>
    public void ForceHover(MonoBehaviour target, bool allowFromMouseMode = false, bool animate = true)
    {
        if (target == null || !(target is IHoverTarget t)) return;
        if (!CursorModeService.IsKeyboardMode && !UsingKeyboard && !allowFromMouseMode) return;

        SyncInputState();
        CursorModeService.RequestKeyboardMode(true);
        UsingKeyboard = true;
        Hover(t);
        if (!animate) ScrollIntoView(target);
    }

    void Hover(IHoverTarget t)
    {
        var mb = t as MonoBehaviour;
        if (mb == null || t == currentHover) return;

        Unhover();
        currentHover = t;
        UsingKeyboard = true;

        // A HoverSelectable hears the selection and hovers its target itself; anything else is
        // hovered directly.
        bool alreadySelected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == mb.gameObject;
        bool selectable = mb.GetComponent<Selectable>() != null;
        EventSystem.current?.SetSelectedGameObject(selectable ? mb.gameObject : null);
        if (!HoverSelectable.Manages(mb) || alreadySelected) t.OnHovered();
    }

    /// <summary>Ends the current hover; a HoverSelectable target hears it as losing the selection.</summary>
    void Unhover()
    {
        var mb = currentHover as MonoBehaviour;
        if (mb != null && HoverSelectable.Manages(mb) && EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject == mb.gameObject)
            EventSystem.current.SetSelectedGameObject(null);
        else if (mb != null)
            currentHover.OnUnhovered();
        currentHover = null;
    }

    /// <summary>Moves the content of the scroll view around <paramref name="target"/> so the target
    /// sits inside the viewport.</summary>
    static void ScrollIntoView(MonoBehaviour target)
    {
        var scroll = target.GetComponentInParent<ScrollRect>();
        var rect = target.transform as RectTransform;
        if (scroll == null || rect == null || scroll.viewport == null || scroll.content == null) return;
        var view = new Vector3[4];
        var item = new Vector3[4];
        scroll.viewport.GetWorldCorners(view);
        rect.GetWorldCorners(item);
        float shift = 0f;
        if (item[1].y > view[1].y) shift = view[1].y - item[1].y;
        else if (item[0].y < view[0].y) shift = view[0].y - item[0].y;
        scroll.content.position += new Vector3(0f, shift, 0f);
    }

    /// <summary>Re-arms the press gates, so a key already down when a screen opens must be let go
    /// before it acts there.</summary>
    public void SyncInputState()
    {
        var keys = KeyBindingManager.Instance;
        confirmConsumed = keys != null && keys.IsHeld(KeyBindingManager.GameAction.Confirm);
        NavigationInputHelper.SyncNavigationState(ref navigationConsumed, ref lastNavigationDir, ref nextNavigationRepeatTime);
    }

    // ---- input -----------------------------------------------------------------------------

    void Update()
    {
        var keys = KeyBindingManager.Instance;
        if (keys == null) return;

        hoverObjects.RemoveAll(mb => mb == null);
        if (currentHover as MonoBehaviour == null) currentHover = null;

        Vector2? dir = NavigationInputHelper.GetNavigationDirection(ref navigationConsumed, ref lastNavigationDir, ref nextNavigationRepeatTime);
        if (dir.HasValue)
        {
            CursorModeService.RequestKeyboardMode(false);
            UsingKeyboard = true;
            // A bar or an option row takes left and right for itself instead of moving.
            int sideways = dir.Value.x > 0f ? 1 : dir.Value.x < 0f ? -1 : 0;
            if (sideways != 0 && currentHover is VolumeBarEntry bar) bar.Step(sideways);
            else if (sideways == 0 || !(currentHover is ConfigOptionEntry option && option.TakesDirection(sideways)))
                Move(dir.Value);
        }

        if (currentHover is MonoBehaviour hovered && hovered.isActiveAndEnabled && !confirmConsumed
            && keys.IsPressed(KeyBindingManager.GameAction.Confirm))
        {
            confirmConsumed = true;
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            if (hovered is FieldMenuMainButton && !Input.GetButtonDown("Submit"))
            {
                // A field menu main button clicks itself on Confirm; Unity's Submit, which the
                // stand-in's input module does not send, it leaves to its Button.
            }
            else
            {
                if (hovered.GetComponent<IPointerClickHandler>() != null)
                    ExecuteEvents.Execute(hovered.gameObject, data, ExecuteEvents.pointerClickHandler);
                else if (hovered.GetComponent<ISubmitHandler>() != null)
                    ExecuteEvents.Execute(hovered.gameObject, data, ExecuteEvents.submitHandler);
                // The press is used up: a screen the click opened does not take it too.
                keys.ConsumePresses();
            }
        }

        if (confirmConsumed && NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Confirm))
            confirmConsumed = false;
    }

    void Move(Vector2 dir)
    {
        IHoverTarget target = FindTarget(dir);
        if (target == null || target == currentHover) return;
        Hover(target);
        UiSounds.Cursor();
    }

    /// <summary>
    /// The nearest active target in the direction, scored like the battle navigator. Targets laid
    /// on the very same spot (nothing laid out yet) fall back to their list order. With nothing that
    /// way the cursor goes round to the farthest target on the other side.
    /// </summary>
    IHoverTarget FindTarget(Vector2 dir)
    {
        var navigable = new List<MonoBehaviour>();
        foreach (var mb in hoverObjects)
            if (mb is IHoverTarget && mb.isActiveAndEnabled && mb.gameObject.activeInHierarchy) navigable.Add(mb);
        if (navigable.Count == 0) return null;

        var current = currentHover as MonoBehaviour;
        if (current == null) return navigable[0] as IHoverTarget;

        Vector2 origin = ScreenPosition(current);
        int currentIndex = navigable.IndexOf(current);
        bool forward = dir == Vector2.down || dir == Vector2.right;
        Vector2 perp = new Vector2(-dir.y, dir.x);

        MonoBehaviour best = null;
        float bestScore = float.PositiveInfinity;
        MonoBehaviour wrap = null;
        float wrapAlong = 0f;
        for (int i = 0; i < navigable.Count; i++)
        {
            MonoBehaviour candidate = navigable[i];
            if (candidate == current) continue;
            Vector2 delta = ScreenPosition(candidate) - origin;
            float along = Vector2.Dot(dir, delta);
            float sideways = Mathf.Abs(Vector2.Dot(perp, delta));
            if (delta.sqrMagnitude < 0.0001f && currentIndex >= 0)
            {
                // Same spot: the list order decides, one list step counting as a tiny distance.
                along = (forward ? i - currentIndex : currentIndex - i) * 0.001f;
            }

            if (along > 0f)
            {
                float score = sideways * PerpPenalty + along;
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            else if (along < wrapAlong)
            {
                wrapAlong = along;
                wrap = candidate;
            }
        }

        return (best ?? wrap) as IHoverTarget;
    }

    static Vector2 ScreenPosition(MonoBehaviour mb)
    {
        if (mb.transform is RectTransform rect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }
        return mb.transform.position;
    }
}
