using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// IHoverTarget objects on the battle scene.  Assigned via the inspector and
/// registered at runtime.
/// BattleCursorNavigator drives button hover via keyboard or gamepad.
/// </summary>
public class BattleCursorNavigator : MonoBehaviour
{
    /// <summary>
    /// Serialized so the inspector can seed the targets. It is replaced wholesale by
    /// SetHoverTargets, so the inspector contents do not survive a locked-panel sync.
    /// </summary>
    [SerializeField] List<MonoBehaviour> hoverObjects = new List<MonoBehaviour>();
    public IReadOnlyList<MonoBehaviour> HoverTargets => hoverObjects;

    /// <summary>
    /// True when navigation is resting on IHoverTarget after gamepad/keyboard input.
    /// False when pointer stack is active (default).
    /// </summary>
    public static bool UsingKeyboard { get; private set; }
    public static BattleCursorNavigator Instance { get; private set; }

    /// <summary>
    /// Called on pointer activity. In keyboard mode the pointer is ignored so an accidental mouse
    /// nudge does not steal focus from the navigator.
    /// </summary>
    public static void NotifyPointerUsed()
    {
        if (CursorModeService.IsKeyboardMode)
        {
            return;
        }

        CursorModeService.RequestMouseMode();
        // With a live instance, UsingKeyboard is reset through the MouseModeActivated handler
        // instead. This only covers the case where no navigator exists to receive that event.
        if (Instance == null)
            UsingKeyboard = false;
    }

    public IHoverTarget CurrentHover => currentHover;
    /// <summary>Which phase the battle under this cursor is in.</summary>
    public BattleState BattleState => BattleState.Of(BattleController.Instance);
    IHoverTarget currentHover;
    BaseInputModule inputModule;

    Camera mainCamera;

    /// <summary>
    /// Rising-edge gates. A flag stays true from the frame its action fires until the mapped keys
    /// are released, so holding a key fires it only once.
    /// </summary>
    bool confirmConsumed, cancelConsumed;
    bool navigationConsumed;        // true while a direction key is held
    /// <summary>
    /// Null means no direction is held, so the next press counts as a fresh direction rather than a
    /// repeat.
    /// </summary>
    Vector2? lastNavigationDir;     // ① tracks last direction for change detection
    float nextNavigationRepeatTime;
    // ③ singles list reused every FindTarget frame instead of allocating
    readonly List<TargetInfo> navigable = new List<TargetInfo>();

    // cached list built from the hoverObjects
    readonly List<TargetInfo> targets = new List<TargetInfo>();

    /// <summary>
    /// Unity's overloaded == treats destroyed objects as null, which is why each entry is cast to
    /// MonoBehaviour before the null test. A plain interface null check would keep destroyed units.
    /// </summary>
    void CleanTargets()
    {
        hoverObjects.RemoveAll(mb => mb == null);
        targets.RemoveAll(t => t.target as MonoBehaviour == null);
        // A destroyed hovered unit is dropped without OnUnhovered, since there is no object left
        // to notify.
        if (currentHover as MonoBehaviour == null)
        {
            currentHover = null;
        }
    }

    void Awake()
    {
        // Last Awake wins. OnDestroy clears Instance only if it still points here, so a newer
        // navigator is not wiped by an older one being destroyed.
        Instance = this;
        mainCamera = Camera.main;
        CacheTargets();
        // Cached once. If there is no EventSystem at Awake, every inputModule toggle below is
        // skipped for this navigator's lifetime.
        if (EventSystem.current != null) inputModule = EventSystem.current.GetComponent<BaseInputModule>();
    }

    void OnEnable() =>
        CursorModeService.MouseModeActivated += HandlePointerUsed;
    void OnDisable() =>
        CursorModeService.MouseModeActivated -= HandlePointerUsed;

    /// <summary>
    /// Re-enables the input module on teardown so a destroyed navigator never leaves the mouse
    /// pipeline switched off.
    /// </summary>
    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
            UsingKeyboard = false;
        }

        if (inputModule != null)
        {
            inputModule.enabled = true;
        }

        // Unsubscribing again is harmless if OnDisable already ran. It covers destruction paths
        // where OnDisable was not reached.
        CursorModeService.MouseModeActivated -= HandlePointerUsed;
    }

    // True while a locked UnitStatusDisplay shows an occupant that has at
    // least one active effect icon to navigate.
    bool IsNavigatingLockedEffectIcons()
    {
        var lockPanel = UnitStatusDisplay.Instance;
        if (lockPanel == null || !lockPanel.IsLocked) return false;
        // Returns false for an empty icon row, so the caller treats "locked but no effects" like
        // any other visible status display.
        var view = BattleStage.ViewFor(lockPanel.CurrentUnit);
        if (view == null) return false;
        var icons = view.GetActiveEffectIconHoverTargets();
        return icons != null && icons.Count > 0;
    }

    /// <summary>
    /// Replaces the whole target list with just the icons. While locked, units and command buttons
    /// are not navigable.
    /// </summary>
    void SyncLockedEffectIconTargets()
    {
        // A locked UnitStatusDisplay shows the occupant's live ActiveEffects
        // as a row of hoverable icons. Keep the navigator's target list in
        // sync with however many effects are currently active — the count
        // can change mid-battle (added/removed) and must never be a fixed
        // number.
        var lockPanel = UnitStatusDisplay.Instance;
        // Empty or all-null icon rows leave the previous targets untouched rather than clearing
        // them to nothing.
        if (lockPanel == null || !lockPanel.IsLocked) return;
        var view = BattleStage.ViewFor(lockPanel.CurrentUnit);
        if (view == null) return;
        var icons = view.GetActiveEffectIconHoverTargets();
        if (icons == null || icons.Count == 0) return;

        List<MonoBehaviour> desired = new List<MonoBehaviour>(icons.Count);
        foreach (var icon in icons)
        {
            if (icon != null) desired.Add(icon);
        }
        if (desired.Count == 0) return;

        // The comparison is by count plus membership, so a reordering of the same icons does not
        // trigger a rebuild. Rebuilding only on change keeps the cached targets from being
        // reallocated every frame.
        bool changed = hoverObjects.Count != desired.Count;
        if (!changed)
        {
            for (int i = 0; i < desired.Count; i++)
            {
                if (!hoverObjects.Contains(desired[i]))
                {
                    changed = true;
                    break;
                }
            }
        }
        if (changed) SetHoverTargets(desired);
    }
    
    

    void HandlePointerUsed()
    {
        // Locked UnitStatusDisplay owns its own focus navigation; let the
        // navigator keep running so it can drive the effect-icon targets.
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked)
        {
            // While the panel is locked, a pointer event does not return control to the mouse. The
            // module stays off and the keyboard indicator is re-requested so focus remains on the
            // icons.
            UsingKeyboard = true;
            if (inputModule != null) inputModule.enabled = false;
            CursorModeService.RequestKeyboardMode(true); // indicator only
            return;
        }

        UsingKeyboard = false;

        // mouse usage suspends IHoverTarget navigation
        if (inputModule != null)
            inputModule.enabled = true;
        // Unhover before clearing the reference so the target can drop its highlight.
        if (currentHover != null) currentHover.OnUnhovered();
        currentHover = null;
        EventSystem.current?.SetSelectedGameObject(null);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    void CacheTargets()
    {
        targets.Clear();
        foreach (var mb in hoverObjects)
            AddTargetInternal(mb as IHoverTarget, mb);
    }

    void AddTargetInternal(IHoverTarget t, MonoBehaviour mb)
    {
        if (t == null || mb == null) return;
        targets.Add(new TargetInfo { target = t });
    }

    void EnsureMainCamera()
    {
        if (mainCamera == null)
            mainCamera = Camera.main;
    }

    Vector2 GetScreenPosition(MonoBehaviour mb)
    {
        if (mb is IBattleUnitView view)
            return BattleStage.ScreenPointOf(view.Root);

        var rt = mb.GetComponent<RectTransform>();
        if (rt != null)
        {
            var canvas = mb.GetComponentInParent<Canvas>()?.rootCanvas;
            return RectTransformUtility.WorldToScreenPoint(
                canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null,
                rt.position);
        }

        EnsureMainCamera();
        return mainCamera != null
            ? (Vector2)mainCamera.WorldToScreenPoint(mb.transform.position)
            : Vector2.zero;
    }

    Vector2 GetScreenPosition(IHoverTarget t)
    {
        var mb = t as MonoBehaviour;
        if (mb == null) return Vector2.zero;
        return GetScreenPosition(mb);
    }

    /// <summary>Re-arms rising-edge gates without moving the cursor. Used when a modal opens while a key is held.</summary>
    public void SyncInputState()
    {
        // Without a binding manager nothing can be held, so every gate opens.
        if (KeyBindingManager.Instance == null)
        {
            confirmConsumed = false;
            cancelConsumed = false;
            navigationConsumed = false;
            lastNavigationDir = null;
            nextNavigationRepeatTime = 0f;
            return;
        }

        // Gates are set to the current key state. A key already down when a modal opens therefore
        // counts as consumed and does not fire until it is released and pressed again.
        confirmConsumed = KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm);
        cancelConsumed = KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        navigationConsumed = NavigationInputHelper.AnyNavigationHeld();
        // Resetting the direction and repeat timer makes the next held direction behave as a fresh
        // press.
        lastNavigationDir = null;
        nextNavigationRepeatTime = 0f;
    }

    void Update()
    {
        var ctrl = BattleController.Instance;
        var view = BattleView.Instance;
        if (ctrl == null || view == null) return;

        // Battle pause menu (embedded FieldMenu) blocks hover navigation.
        if (BattlePauseMenu.BlocksBattleInput)
        {
            // Gates are re-armed every paused frame so keys held while unpausing do not act
            // immediately.
            SyncInputState();
            return;
        }

        // a visible status display or field menu also suspends IHoverTarget navigation
        bool itemMenuVisible = UnitStatusDisplay.Instance != null
            && UnitStatusDisplay.Instance.IsVisible;
        var battleFieldMenu = FieldMenu.Instance;
        bool battleMenuVisible = battleFieldMenu != null && battleFieldMenu.gameObject.activeInHierarchy;
        itemMenuVisible = itemMenuVisible || battleMenuVisible;

        bool lockMenuVisible = UnitStatusDisplay.Instance != null
            && UnitStatusDisplay.Instance.IsLocked;
        // Runs before IsNavigatingLockedEffectIcons and before the priming step, so the icon
        // lookup below sees this frame's effect list.
        if (lockMenuVisible) SyncLockedEffectIconTargets();
        bool navigatingLockedEffectIcons = lockMenuVisible && IsNavigatingLockedEffectIcons();

        // A locked panel captures input for itself — let the player dismiss
        // it from the keyboard/gamepad instead of reaching for the mouse.
        if (lockMenuVisible && KeyBindingManager.Instance != null)
        {
            // Right mouse also dismisses. This check comes before target cleanup and navigation,
            // so the unlock frame does nothing else.
            if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel) ||
                Input.GetMouseButtonDown(1))
            {
                UnitStatusDisplay.Instance?.Unlock();
                cancelConsumed = true;
                return;
            }
        }

        // While the occupant's own status sits on the locked list, prime the
        // first effect icon so directional input has somewhere to start and
        // up/down walks from there. Keep that hover afterward.
        if (navigatingLockedEffectIcons && currentHover == null)
        {
            // Uses the first icon in list order, not the leftmost on screen. allowFromMouseMode
            // lets this priming work even while the cursor service is in mouse mode.
            var firstIcon = hoverObjects.Find(mb => mb is BattleEffectIconHoverTarget)
                as IHoverTarget;
            if (firstIcon != null) ForceHover(firstIcon, allowFromMouseMode: true);
        }

        // A status display or field menu takes input. Hover is dropped and the module is
        // re-enabled, unless the field navigator still owns keyboard input and needs it off.
        if (itemMenuVisible && !navigatingLockedEffectIcons)
        {
            if (currentHover != null) { currentHover.OnUnhovered(); currentHover = null; }
            UsingKeyboard = false;
            if (inputModule != null && !FieldCursorNavigator.UsingKeyboard)
                inputModule.enabled = true;
            return;
        }

        // remove dead targets — unit view destroyed on death before navigator
        // refreshes the list
        CleanTargets();

        // Outside the command menus and the locked panel there is nothing to navigate. Confirm and
        // cancel are also skipped here, and their gates are not re-armed until one of those states
        // returns.
        if (!view.IsCommandMenuShowing && !view.IsCommandListMenuShowing && !lockMenuVisible)
            return;

        // ── SELECTION PERSISTENCE ──────────────────────────────────────────
        // If currentHover is null but we are in keyboard mode, check if EventSystem
        // has a selected Selectable component we can sync with
        if (currentHover == null && UsingKeyboard && EventSystem.current != null)
        {
            var selected = EventSystem.current.currentSelectedGameObject;
            if (selected != null)
            {
                // Only adopts a selection that is itself a hover target. The target is not
                // re-hovered, so no OnHovered fires for it.
                var target = selected.GetComponent<IHoverTarget>();
                if (target != null)
                {
                    currentHover = target;
                }
            }
        }

        // ── navigation ────────────────────────────────────────────────────
        var dir = GetNavigationDirection();
        if (dir.HasValue)
        {
            // Disabling the module stops the EventSystem from also moving selection on the same
            // key press.
            if (inputModule != null) inputModule.enabled = false;
            UsingKeyboard = true;
            // gamepad indicator not mouse
            CursorModeService.RequestKeyboardMode(false);
            ClearMouseHover();
            var target = FindTarget(dir.Value);
            if (target != null)
            {
                // The cursor sound only plays on an actual move. Wrap-around or re-finding the
                // same target stays silent.
                bool moving = target != currentHover;
                Hover(target);
                if (moving)
                    UiSounds.Cursor();
            }
        }
        // when nowhere is there to go, do nothing, and the current target must remain the same.

        // ── action buttons ──────────────────────────────────────────────────
        // trigger OnPointerClick (or submit) on the hovered MonoBehaviour itself
        if (currentHover != null && currentHover is MonoBehaviour mb && mb != null
            && KeyBindingManager.Instance != null)
        {
            // Skipped entirely when no KeyBindingManager instance exists.
            if (!confirmConsumed && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm))
            {
                var data = new PointerEventData(EventSystem.current)
                {
                    button = PointerEventData.InputButton.Left
                };
                bool hasClickHandler = mb.GetComponent<IPointerClickHandler>() != null;
                // Submit is sent only when there is no click handler, so a target that has both
                // never receives two activations.
                bool hasSubmitHandler = !hasClickHandler && mb.GetComponent<ISubmitHandler>() != null;

                if (hasClickHandler)
                    ExecuteEvents.Execute(mb.gameObject, data, ExecuteEvents.pointerClickHandler);
                else if (hasSubmitHandler)
                    ExecuteEvents.Execute(mb.gameObject, data, ExecuteEvents.submitHandler);

                // The confirm sound plays only if something handled the press, but the gate closes
                // either way so a held key does not retry every frame.
                if (hasClickHandler || hasSubmitHandler)
                    UiSounds.Confirm();
                confirmConsumed = true;
            }
            else if (!cancelConsumed && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel))
            {
                var data = new PointerEventData(EventSystem.current)
                {
                    button = PointerEventData.InputButton.Right
                };
                // Cancel is delivered as a right-button click, so handlers tell the two apart by
                // data.button.
                ExecuteEvents.Execute(mb.gameObject, data, ExecuteEvents.pointerClickHandler);
                cancelConsumed = true;
            }
        }

        // Gates reopen only after release. Pressing again while still held does nothing.
        if (confirmConsumed &&
            NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Confirm))
            confirmConsumed = false;
        if (cancelConsumed &&
            NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Cancel))
            cancelConsumed = false;
    }

    // delegates to the shared helper, which keeps the held-key and repeat state
    Vector2? GetNavigationDirection()
    {
        return NavigationInputHelper.GetNavigationDirection(
            ref navigationConsumed,
            ref lastNavigationDir,
            ref nextNavigationRepeatTime);
    }

    // ── Target finding ───────────────────────────────────────────────────────

    IHoverTarget FindTarget(Vector2 dir)
    {
        // ③ reuse a persistent list instead of allocating each frame
        navigable.Clear();
        foreach (var t in targets)
        {
            var mb = t.target as MonoBehaviour;
            if (mb != null && mb.gameObject.activeInHierarchy)
                navigable.Add(t);
        }

        // With no current hover, navigation starts from the mouse position, so the first key press
        // picks the target nearest the pointer in that direction.
        Vector2 origin = currentHover != null
            ? GetScreenPosition(currentHover)
            : (Vector2)Input.mousePosition;
        Vector2 dirNorm = dir.normalized;
        Vector2 perp = new Vector2(-dirNorm.y, dirNorm.x);

        // Sideways distance costs 6x distance along the direction. For example, a target 100 px
        // ahead and 10 px off scores 160, and beats one 40 px ahead but 30 px off, which scores
        // 220.
        const float perpPenaltyFactor = 6f;
        float bestScore = float.PositiveInfinity;
        float bestAlong = float.PositiveInfinity;
        float bestX = float.PositiveInfinity;
        IHoverTarget best = null;
        bool currentIsActor = currentHover is IBattleUnitView;
        bool preferSameType = true;
        bool preferActorsFirst = false;

        NavigationDebugLogger.LogNavigationStart(dir, origin, currentHover);

        // Use battle label order for up/down while an ally has focus, so the
        // route along allies goes across columns even when the slightly off-grid
        // hitboxes can't win a purely pixel-angle comparison.
        if (dir == Vector2.up || dir == Vector2.down)
        {
            var currentActor = currentHover as IBattleUnitView;
            // Enemies and non-units fall through to the geometric search below.
            if (currentActor != null && currentActor.Unit != null && !currentActor.Unit.IsEnemy)
            {
                var ordered = FindOrderedActorTarget(dirNorm, origin, currentActor);
                if (ordered != null)
                {
                    NavigationDebugLogger.LogSelection(ordered);
                    return ordered;
                }
            }
        }

        // pressing left from the attack/ability/item command buttons looks at the
        // battle units first instead of staying within the command buttons
        var currentCmdBtn = (currentHover as MonoBehaviour)?.GetComponent<CommandButton>();
        if (currentCmdBtn != null && dir == Vector2.left)
        {
            // Command ids are matched as literal strings and must equal the ids assigned on the
            // buttons.
            if (currentCmdBtn.commandId == "attack" ||
                currentCmdBtn.commandId == "ability" ||
                currentCmdBtn.commandId == "item")
            {
                preferSameType = false;
                preferActorsFirst = true;
            }
        }

        // up/down: command buttons are a vertical column; prefer stepping within
        // that column (left-biased by a wider horizontal penalty) instead of jumping
        // to the nearest target which would be the actor status panel.
        bool preferLeftForCommandButtons = (dir == Vector2.up || dir == Vector2.down)
            && currentHover is CommandButton;

        void ConsiderCandidate(IHoverTarget target)
        {
            Vector2 pos = GetScreenPosition(target);
            Vector2 delta = pos - origin;
            float along = Vector2.Dot(dirNorm, delta);
            // Targets level with or behind the origin along the pressed direction are never
            // candidates. This is what lets the wrap-around step run when nothing lies ahead.
            if (along <= 0f)
            {
                NavigationDebugLogger.LogRejected(target, pos, $"not in direction (along={along:F2})");
                return;
            }

            float perpDist = Mathf.Abs(Vector2.Dot(perp, delta));
            float perpPenalty = perpPenaltyFactor;
            bool isCandidateCommandButton = (target as MonoBehaviour)?.GetComponent<CommandButton>() != null;
            if (preferLeftForCommandButtons && isCandidateCommandButton)
                perpPenalty = 2.5f;

            float score = perpDist * perpPenalty + along;

            // vertical move among command buttons: mild left bias so ties and near-ties
            // stay within the same x-column (Attack / Ability / Item / ...).
            if (preferLeftForCommandButtons && isCandidateCommandButton && pos.x < origin.x - 0.01f)
            {
                // The bonus is capped at 60 px and halved. A button 80 px left earns -30, and one
                // 20 px left earns -10.
                float windowLeft = Mathf.Min(60f, origin.x - pos.x);
                score -= windowLeft * 0.5f;
            }

            NavigationDebugLogger.LogCandidate(target, pos, along, perpDist, score);

            // Scores within 0.001 count as equal. Among those, one that is nearer along the
            // direction (by more than 0.05) or equally near replaces the best, so later equal
            // candidates win.
            bool better = along < bestAlong - 0.05f;
            bool tieAlong = Mathf.Abs(along - bestAlong) <= 0.05f;
            bool lowerScore = score < bestScore - 0.001f;
            bool tieScore = Mathf.Abs(score - bestScore) <= 0.001f;
            if (lowerScore || (tieScore && (better || tieAlong)))
            {
                bestScore = score;
                bestAlong = along;
                bestX = pos.x;
                best = target;
            }
            else if (preferLeftForCommandButtons && isCandidateCommandButton && tieScore && tieAlong)
            {
                // true geometric tie: prefer smaller x (further left).
                bool bestIsCommandButton = (best as MonoBehaviour)?.GetComponent<CommandButton>() != null;
                if (!bestIsCommandButton || pos.x < bestX - 0.01f)
                {
                    bestScore = score;
                    bestAlong = along;
                    bestX = pos.x;
                    best = target;
                }
            }
        }

        // When actors are preferred, consider the battle units first and fall
        // back to the other targets only if none of them qualifies.
        if (preferActorsFirst)
        {
            // Units are scored first. Other targets are tried only if no unit lies in the pressed
            // direction.
            foreach (var t in navigable)
            {
                if (t.target == currentHover) continue;
                if (t.target is not IBattleUnitView) continue;
                ConsiderCandidate(t.target);
            }
            if (best == null)
            {
                foreach (var t in navigable)
                {
                    if (t.target == currentHover) continue;
                    if (t.target is IBattleUnitView) continue;
                    ConsiderCandidate(t.target);
                }
            }
        }
        else
        {
            foreach (var t in navigable)
            {
                if (t.target == currentHover) continue;
                bool isActor = t.target is IBattleUnitView;
                // By default the search stays within the current kind: units to units, UI to UI.
                if (preferSameType && currentIsActor != isActor)
                {
                    NavigationDebugLogger.LogRejected(t.target, GetScreenPosition(t.target),
                        "different target type");
                    continue;
                }
                ConsiderCandidate(t.target);
            }

            // Opposite-kind targets are scored only when no same-kind target lies ahead.
            if (preferSameType && best == null)
            {
                foreach (var t in navigable)
                {
                    if (t.target == currentHover) continue;
                    bool isActor = t.target is IBattleUnitView;
                    if (currentIsActor == isActor) continue;
                    NavigationDebugLogger.LogRejected(t.target, GetScreenPosition(t.target),
                        "opposite target type fallback");
                    ConsiderCandidate(t.target);
                }
            }
        }

        // Last resort: score the opposite-type targets in the pressed direction
        // with the plain penalty, without the tie rules.
        if (preferSameType && best == null)
        {
            float opposite = float.PositiveInfinity;
            foreach (var t in navigable)
            {
                if (t.target == currentHover) continue;
                bool isActor = t.target is IBattleUnitView;
                if (currentIsActor == isActor) continue;

                var pos = GetScreenPosition(t.target);
                Vector2 delta = pos - origin;
                float along = Vector2.Dot(dirNorm, delta);
                if (along <= 0f) continue;
                float perpDist = Mathf.Abs(Vector2.Dot(perp, delta));
                float score = perpDist * perpPenaltyFactor + along;
                NavigationDebugLogger.LogCandidate(t.target, pos, along, perpDist, score);
                if (score < opposite)
                {
                    opposite = score;
                    best = t.target;
                }
            }
        }

        // Runs only when nothing lies ahead in the pressed direction.
        if (best == null)
        {
            best = GetWrapAroundTarget(dirNorm, preferSameType, preferActorsFirst);
        }

        if (best == null)
            NavigationDebugLogger.LogNoSelection(dirNorm);
        else
            NavigationDebugLogger.LogSelection(best);

        return best;
    }

    /// <summary>
    /// Finds the same-side ally closest in column index relative to the
    /// currently focused actor, breaking ties by distance along the direction.
    /// </summary>
    IHoverTarget FindOrderedActorTarget(Vector2 dirNorm, Vector2 origin, IBattleUnitView currentActor)
    {
        // Units without a position cannot be ordered, so the caller falls back to the geometric
        // search.
        if (currentActor == null || currentActor.Unit?.Position == null)
            return null;

        int currentColumn = currentActor.Unit.Position.Column;
        bool currentIsEnemy = currentActor.Unit.IsEnemy;
        IHoverTarget best = null;
        int bestColumnDistance = int.MaxValue;
        float bestAlong = float.PositiveInfinity;

        foreach (var t in navigable)
        {
            if (t.target == currentHover) continue;
            if (t.target is not IBattleUnitView candidate) continue;
            if (candidate.Unit?.Position == null) continue;
            if (candidate.Unit.IsEnemy != currentIsEnemy) continue;

            Vector2 pos = GetScreenPosition(candidate);
            float along = Vector2.Dot(dirNorm, pos - origin);
            if (along <= 0f) continue;

            // Column distance dominates and screen distance only breaks ties. From column 2, a
            // unit in column 3 far away beats a unit in column 5 close by.
            int columnDistance = Mathf.Abs(candidate.Unit.Position.Column - currentColumn);
            bool betterColumn = columnDistance < bestColumnDistance;
            bool tieColumn = columnDistance == bestColumnDistance;
            bool betterAlong = along < bestAlong - 0.05f;
            bool tieAlong = Mathf.Abs(along - bestAlong) <= 0.05f;

            if (betterColumn || (tieColumn && (betterAlong || tieAlong)))
            {
                best = candidate;
                bestColumnDistance = columnDistance;
                bestAlong = along;
            }
        }

        return best;
    }

    IHoverTarget GetWrapAroundTarget(Vector2 dir, bool preferSameType, bool preferActorsFirst)
    {
        // No navigable targets means no wrap. The caller then keeps the current hover.
        if (navigable.Count == 0) return null;

        IHoverTarget best = null;
        void Consider(bool actors)
        {
            // Wrapping jumps to the opposite edge. Pressing left picks the rightmost target, and
            // pressing up picks the lowest one, since screen y grows upward.
            if (dir == Vector2.left)
            {
                float extreme = float.NegativeInfinity;
                foreach (var t in navigable)
                {
                    if ((t.target is IBattleUnitView) != actors) continue;
                    if (t.target == currentHover) continue;
                    float x = GetScreenPosition(t.target).x;
                    if (x > extreme) { extreme = x; best = t.target; }
                }
            }
            else if (dir == Vector2.right)
            {
                float extreme = float.PositiveInfinity;
                foreach (var t in navigable)
                {
                    if ((t.target is IBattleUnitView) != actors) continue;
                    if (t.target == currentHover) continue;
                    float x = GetScreenPosition(t.target).x;
                    if (x < extreme) { extreme = x; best = t.target; }
                }
            }
            else if (dir == Vector2.up)
            {
                float extreme = float.PositiveInfinity;
                foreach (var t in navigable)
                {
                    if ((t.target is IBattleUnitView) != actors) continue;
                    if (t.target == currentHover) continue;
                    float y = GetScreenPosition(t.target).y;
                    if (y < extreme) { extreme = y; best = t.target; }
                }
            }
            else if (dir == Vector2.down)
            {
                float extreme = float.NegativeInfinity;
                foreach (var t in navigable)
                {
                    if ((t.target is IBattleUnitView) != actors) continue;
                    if (t.target == currentHover) continue;
                    float y = GetScreenPosition(t.target).y;
                    if (y > extreme) { extreme = y; best = t.target; }
                }
            }
        }

        bool currentIsActor = currentHover is IBattleUnitView;
        if (preferActorsFirst)
        {
            Consider(true);
            if (best == null) Consider(false);
        }
        else if (preferSameType)
        {
            Consider(currentIsActor);
            if (best == null) Consider(!currentIsActor);
        }
        else
        {
            // Both kinds are scanned. The non-unit pass runs last and, whenever it finds anything,
            // its pick replaces the unit pick.
            Consider(true);
            Consider(false);
        }

        if (best != null)
            NavigationDebugLogger.LogWrapAround(dir, best);
        return best;
    }

    void Hover(IHoverTarget t, bool notify = true)
    {
        var mb = t as MonoBehaviour;
        // Non-MonoBehaviour targets are ignored because positions and selection both need a
        // GameObject.
        if (t == null || mb == null) return;

        if (inputModule != null) inputModule.enabled = false;
        ClearMouseHover();

        // ── ALREADY HOVERING THIS TARGET — only refresh side effects ────────
        if (t == currentHover) return;

        currentHover?.OnUnhovered();

        // Selectables are driven through EventSystem selection; any other
        // target clears the current selection.
        var ui = mb.GetComponent<Selectable>();
        bool alreadySelectedUi = ui != null
            && EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject == mb.gameObject;
        // Selectables take their highlight from EventSystem selection. Other targets clear
        // selection so a stale selected button does not stay lit.
        if (ui != null)
            EventSystem.current?.SetSelectedGameObject(mb.gameObject);
        else
            EventSystem.current?.SetSelectedGameObject(null);

        currentHover = t;
        // gamepad indicator not mouse
        CursorModeService.RequestKeyboardMode(true);

        // UI targets change selection via SetSelectedGameObject above; a second
        // OnHovered() would double-play nav sfx and desync InfoTextPanel. Actors
        // are not selected nodes, so OnHovered stays the only animation driver.
        if (notify && (ui == null || alreadySelectedUi))
            currentHover.OnHovered();
        UsingKeyboard = true;
        if (inputModule != null) inputModule.enabled = false;
    }

    /// <summary>
    /// Fires PointerExit on whatever pointer-exit handlers the mouse cursor is
    /// currently touching, so the highlight transfers cleanly to the navigator.
    /// </summary>
    static void ClearMouseHover()
    {
        if (EventSystem.current == null) return;

        // A fresh raycast at the pointer position makes whatever the mouse covers receive
        // PointerExit, even though the input module is off.
        var data = new PointerEventData(EventSystem.current)
        {
            position = Input.mousePosition
        };
        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(data, results);

        foreach (var result in results)
        {
            ExecuteEvents.ExecuteHierarchy(
                result.gameObject, data, ExecuteEvents.pointerExitHandler);
        }
    }

    // ── public API ───────────────────────────────────────────────────────────

    /// <summary>
    /// Forces a specific IHoverTarget as the current hover target.
    /// Ignored in mouse mode unless <paramref name="allowFromMouseMode"/> (or
    /// <paramref name="allowMouseModeFocus"/>) is set. Without the arrow the cursor only follows
    /// a hover the caller already shows; without callbacks the target is not told it is hovered.
    /// </summary>
    public void ForceHover(IHoverTarget t, bool allowFromMouseMode = false, bool notifyCallbacks = true,
        bool showArrow = true, bool allowMouseModeFocus = false, bool playSound = false)
    {
        if (t == null) return;
        // Only the keyboard/gamepad pipeline should promote hover.
        bool navActive = CursorModeService.IsKeyboardMode || UsingKeyboard;
        if (!navActive && !allowFromMouseMode && !allowMouseModeFocus)
            return;
        if (!showArrow)
        {
            if (currentHover != t) currentHover?.OnUnhovered();
            currentHover = t;
            return;
        }
        if (playSound && t != currentHover)
            UiSounds.Cursor();

        // Re-arms the gates so a confirm key held while forcing a hover does not immediately
        // activate the new target.
        SyncInputState();

        // once a nav path is already active or the caller explicitly owns the
        // mouse-mode exception, keep both input layers disabled.
        if (inputModule != null) inputModule.enabled = false;
        CursorModeService.RequestKeyboardMode(true);
        ClearMouseHover();
        UsingKeyboard = true;
        Hover(t, notifyCallbacks);
    }

    /// <summary>Clears the IHoverTarget hover state so the mouse becomes usable again.</summary>
    public void ClearHover()
    {
        if (currentHover != null)
        {
            currentHover.OnUnhovered();
            currentHover = null;
        }

        EventSystem.current?.SetSelectedGameObject(null);
        UsingKeyboard = false;
        // release the EventSystem gate so mouse interaction can function
        // again immediately
        if (inputModule != null) inputModule.enabled = true;
        // Re-arming here means keys held at the moment of clearing must be released before they
        // act.
        SyncInputState();
    }

    public void AddHoverTarget(MonoBehaviour obj)
    {
        if (obj == null) return;
        // Duplicates are rejected so a target is not scored twice.
        if (hoverObjects.Contains(obj)) return;
        hoverObjects.Add(obj);
        // Objects that do not implement IHoverTarget stay in hoverObjects but are never navigable.
        AddTargetInternal(obj as IHoverTarget, obj);
    }

    public void RemoveHoverTarget(MonoBehaviour obj)
    {
        if (obj == null) return;
        hoverObjects.Remove(obj);
        // Matches by reference, so every cached entry for this object is removed.
        targets.RemoveAll(t => t.target == obj as IHoverTarget);
    }

    public void SetHoverTargets(IEnumerable<MonoBehaviour> objects)
    {
        // The sequence is copied into a new list. Later changes to the caller's collection do not
        // affect the targets.
        hoverObjects = new List<MonoBehaviour>(objects);
        CacheTargets();
    }

    struct TargetInfo
    {
        public IHoverTarget target;
    }
}
