/*
 * Drives the on-screen figure of one battle unit. It handles sprite position offsets and a
 * sine-wave flight bob, depth sorting from world height, and tint changes with a save stack and a
 * hover override. It also runs coroutine moves and timed animations, and every frame refreshes a
 * grid of status effect icons and a barrier counter. Initialize binds the unit and loads its
 * sprite sheet. SetUnderAnchorStuff captures the prefab's under-bar sorting orders, which
 * ApplySortingOrder later stacks on top of the body's order. Hover raise lifts a cached renderer
 * list by HIGHLIGHT_OFFSET and saves the prior orders, and SetOrderThroughHighlight keeps those
 * saved orders current while raised.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Shared behaviour for enemy and party figures; Awake, Initialize, SetHighlight and Update are
/// virtual so subclasses can extend them.
/// </summary>
public abstract class BattleActor : BattleUnitViewBase
{
    [Header("Visual References")]
    [SerializeField] protected Transform spriteTransform;
    [SerializeField] public SpriteRenderer spriteRenderer;
    /// <summary>
    /// Rest position of the sprite child, captured in Awake; the manual and hover offsets are added
    /// to it rather than stored in it.
    /// </summary>
    private Vector3 _baseSpriteLocalPosition;
    /// <summary>
    /// Sum of manual and hover offsets as last applied, returned by GetSpriteLocalOffset.
    /// </summary>
    private Vector2 _currentSpriteOffset = Vector2.zero;
    private Vector2 _manualSpriteOffset = Vector2.zero;
    /// <summary>
    /// Vertical bob recomputed each frame by UpdateFlightHover while _flightHoverActive is set, and
    /// zeroed when the unit has under 1 HP.
    /// </summary>
    private Vector2 _flightHoverOffset = Vector2.zero;
    private bool _flightHoverActive;
    private float _flightHoverAmplitude;
    private float _flightHoverBaseOffset;
    /// <summary>
    /// Default bob rate, used only until EnableFlightHover supplies its own.
    /// </summary>
    private float _flightHoverSpeed = 2.5f;

    [Header("Anchors")]
    [SerializeField] public Transform fingerAnchor;
    [SerializeField] public Transform pointerAnchor;
    [SerializeField] public Transform barrierAnchor;
    [SerializeField] public Transform statusAnchor;
    [SerializeField] public Transform underAnchor;
    [SerializeField] public Transform slightUnderAnchor;

    [Header("Animator")]
    [SerializeField] public SpriteAnimator animator;
    
    [SerializeField] private GameObject barrierObj;
    [SerializeField] private TMP_Text barrierVal;


    /// <summary>
    /// Added to sorting orders while hovered so the raised renderers sort above those at ordinary
    /// orders; lowering restores saved values instead of subtracting.
    /// </summary>
    private const int HIGHLIGHT_OFFSET = 10000;
    /// <summary>
    /// Renderers lifted by hover raise, built by RefreshUnderRenderers; index-aligned with
    /// _originalOrders.
    /// </summary>
    private List<Renderer> _underRenderers;
    
    /// <summary>
    /// Pre-raise sorting orders, indexed like _underRenderers and written back by
    /// LowerUnderRenderers.
    /// </summary>
    private int[] _originalOrders;
    private bool _isRaised = false;

    private const int EffectIconsPerRow = 4;
    /// <summary>
    /// Prefab-authored sorting order of each renderer under underAnchor, kept so ApplySortingOrder
    /// can place each bar part relative to the body every time without compounding earlier offsets.
    /// </summary>
    private readonly Dictionary<Renderer, int> _underBarAuthoredOrders = new Dictionary<Renderer, int>();
    private Transform _effectIconParent;
    [SerializeField] private GameObject effectIconEntryPrefab;
    /// <summary>
    /// Per-entry icon lists filled by RebuildEffectIcons. The sprite-target and stacks lists get
    /// one slot for each entry that has any SpriteRenderer, while background and hover lists gain a
    /// slot only where that component exists, so index i lines up across them only when every entry
    /// is complete.
    /// </summary>
    private readonly List<SpriteRenderer> _effectIconRenderers = new List<SpriteRenderer>();
    private readonly List<SpriteRenderer> _effectIconBackgroundRenderers = new List<SpriteRenderer>();
    private readonly List<SpriteRenderer> _effectIconSpriteTargets = new List<SpriteRenderer>();
    private readonly List<GameObject> _effectIconEntries = new List<GameObject>();
    private readonly List<GameObject> _effectIconStacksObjects = new List<GameObject>();
    private readonly List<TMP_Text> _effectIconStacksTexts = new List<TMP_Text>();
    private readonly List<Renderer> _effectIconStacksRenderers = new List<Renderer>();
    private readonly List<BattleEffectIconHoverTarget> _effectIconHoverTargets = new List<BattleEffectIconHoverTarget>();
    /// <summary>
    /// Starts at -1 so the first sync rebuilds even when the unit has zero visible statuses (0
    /// differs from -1).
    /// </summary>
    private int _lastEffectIconCount = -1;
    /// <summary>
    /// Cleared and refilled each frame instead of allocated anew.
    /// </summary>
    private readonly List<StatusInstance> _activeStatusBuffer = new List<StatusInstance>();
    /// <summary>
    /// While true, tint calls only update _currentTint and the hover colour stays on screen until
    /// DisableHoverTint reapplies the stored tint.
    /// </summary>
    private bool _hoverTintActive = false;

    /// <summary>
    /// Initialize sets this false for enemies, which makes PlayAnimation and the timed animation
    /// methods return without playing.
    /// </summary>
    public bool animatorEnabled = true;
    /// <summary>
    /// Tints saved by PushTint for PopTint to restore; ClearTint empties it.
    /// </summary>
    private readonly Stack<Color> _tintStack = new Stack<Color>();
    private Color _currentTint = Color.white;

    public enum AnimationType
    {
        ATTACK,
        PUNCH,
        CASTCHARGE,
        CASTFINISH,
        JUMP,
        CRITICAL,
        DEATH
    }


    protected virtual void Awake()
    {
        // Must be captured before any offset is applied, since every later offset is measured from
        // this value.
        if (spriteTransform != null)
        {
            _baseSpriteLocalPosition = spriteTransform.localPosition;
        }
        else
        {
            _baseSpriteLocalPosition = Vector3.zero;
        }
        _currentSpriteOffset = Vector2.zero;
        _manualSpriteOffset = Vector2.zero;
        _flightHoverOffset = Vector2.zero;
        _flightHoverActive = false;
        // On handheld layouts the bar and status anchors are enlarged by a quarter in place.
        if (HandheldUi.Active)
        {
            HandheldUi.ScaleInPlace(underAnchor, 1.25f);
            HandheldUi.ScaleInPlace(statusAnchor, 1.25f);
        }
    }

    public Sprite GetCurrentSprite()
    {
        return spriteRenderer ? spriteRenderer.sprite : null;
    }

    public Sprite GetIdleSprite()
    {
        return animator?.GetFirstFrameOf("idle");
    }

    /// <summary>
    /// Replaces the manual offset rather than adding to it; any active hover bob is kept because
    /// ApplySpriteOffsets sums both.
    /// </summary>
    public void SetSpriteLocalOffset(Vector2 offset)
    {
        _manualSpriteOffset = offset;
        ApplySpriteOffsets();
    }

    /// <summary>
    /// Moves the rest position itself, so ResetSpriteLocalOffset does not undo it and repeated
    /// calls accumulate.
    /// </summary>
    protected void ApplyPersistentSpriteOffset(Vector2 offset)
    {
        _baseSpriteLocalPosition += (Vector3)offset;
        ApplySpriteOffsets();
    }

    /// <summary>
    /// Example: base (0, 0.5), manual (0.2, 0) and hover (0, 0.1) put the sprite child at local
    /// (0.2, 0.6); sorting is then recomputed from the root's world height.
    /// </summary>
    private void ApplySpriteOffsets()
    {
        if (spriteTransform == null)
        {
            return;
        }

        _currentSpriteOffset = _manualSpriteOffset + _flightHoverOffset;
        spriteTransform.localPosition = _baseSpriteLocalPosition + (Vector3)_currentSpriteOffset;

        if (spriteRenderer != null)
        {
            RefreshSortingOrder();
        }
    }

    public Vector2 GetSpriteLocalOffset()
    {
        return _currentSpriteOffset;
    }

    public void ResetSpriteLocalOffset()
    {
        _manualSpriteOffset = Vector2.zero;
        ApplySpriteOffsets();
    }

    /// <summary>
    /// Negative speed or amplitude is clamped to 0, while the base offset may be negative; the
    /// first bob position is applied at once instead of waiting for Update.
    /// </summary>
    public override void EnableFlightHover(float speed, float amplitude, float baseOffset)
    {
        _flightHoverActive = true;
        _flightHoverSpeed = Mathf.Max(0f, speed);
        _flightHoverAmplitude = Mathf.Max(0f, amplitude);
        _flightHoverBaseOffset = baseOffset;
        UpdateFlightHover();
    }

    public override void DisableFlightHover()
    {
        _flightHoverActive = false;
        // Re-applies only when a bob offset is actually present.
        if (_flightHoverOffset != Vector2.zero)
        {
            _flightHoverOffset = Vector2.zero;
            ApplySpriteOffsets();
        }
    }

    /// <summary>
    /// Bind runs first so that unit is set for everything after it. The casts require IsEnemy to
    /// match the runtime type, or they throw InvalidCastException.
    /// </summary>
    public virtual void Initialize(BattleUnit battleUnit)
    {
        Bind(battleUnit);
        ResetSpriteLocalOffset();

        // Assign animations from sprite sheet library
        List<SpriteAnimationClip> clips = SpriteSheetLibrary.GetSharedBattleClips();

        if (battleUnit.IsEnemy)
        {
            BattleEnemy enemyUnit = (BattleEnemy) battleUnit;
            // Enemies still get their frames loaded, so their sprite shows, but animation playback
            // through this class is switched off.
            animatorEnabled = false;

            // Assign sprites from sprite sheet library
            Sprite[] sprites =
                SpriteSheetLibrary.GetBattleSpritesForEnemy(enemyUnit.enemyMember.EnemyID);
            animator.Initialize(sprites, clips);
            // Fits the child collider to the sprite the animator just assigned.
            GetComponentInChildren<AutoSizeCollider>().Resize();
        }
        else
        {
            BattlePlayer playerUnit = ((BattlePlayer) battleUnit);
            // Assign sprites from sprite sheet library
            Sprite[] sprites =
                SpriteSheetLibrary.GetBattleSpritesForJob(playerUnit.partyMember.currentJob.jobId);
            animator.Initialize(sprites, clips);
            
        }
    }

    /// <summary>Only party figures carry a turn marker (see BattlePlayerActor); others have none to show.</summary>
    public override void SetTurnMarker(bool on)
    {
    }

    /// <summary>Reloads the enemy's sprite sheet; party figures reload their job's (BattlePlayerActor).</summary>
    public override void RefreshAppearance()
    {
        // Does nothing for party units or when no animator is assigned.
        if (unit is BattleEnemy enemy && animator != null)
            animator.Initialize(SpriteSheetLibrary.GetBattleSpritesForEnemy(enemy.enemyMember.EnemyID),
                SpriteSheetLibrary.GetSharedBattleClips());
    }

    /// <summary>
    /// A missing animator or a null or empty job id leaves the current frames in place.
    /// </summary>
    public void RefreshSpriteForJob(string jobId)
    {
        if (animator == null || string.IsNullOrEmpty(jobId))
        {
            return;
        }

        List<SpriteAnimationClip> clips = SpriteSheetLibrary.GetSharedBattleClips();
        Sprite[] sprites = SpriteSheetLibrary.GetBattleSpritesForJob(jobId);
        animator.Initialize(sprites, clips);
    }

    public override void AddOutlinePulse(string id, Color color)
    {
        GetComponent<OutlinePulseController>()?.AddPulse(id, color);
    }

    public override void RemoveOutlinePulse(string id)
    {
        GetComponent<OutlinePulseController>()?.RemovePulse(id);
    }

    /// <summary>
    /// Order matters: authored orders must be captured before ApplySortingOrder first rewrites the
    /// under-bar renderers, or the already offset values would be recorded as authored.
    /// </summary>
    public void SetUnderAnchorStuff()
    {
        CaptureUnderBarAuthoredOrders();
        RefreshUnderRenderers();
    }

    private void CaptureUnderBarAuthoredOrders()
    {
        _underBarAuthoredOrders.Clear();
        if (underAnchor == null)
        {
            return;
        }

        // Passing true includes inactive children, so bars hidden at capture time are still sorted
        // later.
        foreach (Renderer renderer in underAnchor.GetComponentsInChildren<Renderer>(true))
        {
            _underBarAuthoredOrders[renderer] = renderer.sortingOrder;
        }
    }

    public void RefreshSortingOrder()
    {
        // Lower on screen means a higher order, drawn in front. Example: y = 2 gives 100 - 40 =
        // 60, and y = -1 gives 120.
        int baseOrder = Mathf.RoundToInt(100f + transform.position.y * -20f);
        ApplySortingOrder(baseOrder);
    }

    /// <summary>
    /// Each under-bar renderer goes to base + 1 + its authored order; for example, base 60 and
    /// authored 2 give 63. With no captured orders, only the body is sorted.
    /// </summary>
    public void ApplySortingOrder(int baseOrder)
    {
        if (spriteRenderer != null)
        {
            SetOrderThroughHighlight(spriteRenderer, baseOrder);
        }

        foreach (KeyValuePair<Renderer, int> entry in _underBarAuthoredOrders)
        {
            if (entry.Key == null)
            {
                continue;
            }

            SetOrderThroughHighlight(entry.Key, baseOrder + 1 + entry.Value);
        }
    }

    /// <summary>
    /// While raised, a renderer in the raised list gets its saved order updated and is shown at
    /// order + HIGHLIGHT_OFFSET. For example, 60 is saved and 10060 is displayed, so lowering
    /// restores the latest order instead of a stale one.
    /// </summary>
    private void SetOrderThroughHighlight(Renderer renderer, int order)
    {
        if (_isRaised && _underRenderers != null)
        {
            int index = _underRenderers.IndexOf(renderer);
            if (index >= 0 && index < _originalOrders.Length)
            {
                _originalOrders[index] = order;
                renderer.sortingOrder = order + HIGHLIGHT_OFFSET;
                return;
            }
        }

        renderer.sortingOrder = order;
    }

    /// <summary>
    /// Lowers first so the old renderers get their saved orders back before the list is replaced.
    /// It then re-raises with the new list, so a rebuild during hover keeps the figure lifted.
    /// </summary>
    private void RefreshUnderRenderers()
    {
        bool wasRaised = _isRaised;
        if (wasRaised)
        {
            LowerUnderRenderers();
        }

        _underRenderers = new List<Renderer>();
        if (underAnchor != null)
        {
            _underRenderers.AddRange(underAnchor.GetComponentsInChildren<Renderer>(true));
        }

        // The icon parent is added separately unless it is the under anchor, whose renderers are
        // already in the list.
        if (_effectIconParent != null && _effectIconParent != underAnchor)
        {
            _underRenderers.AddRange(_effectIconParent.GetComponentsInChildren<Renderer>(true));
        }

        // The body sprite joins the list so hover lifts the figure together with its bars and
        // icons.
        if (spriteRenderer != null && !_underRenderers.Contains(spriteRenderer))
        {
            _underRenderers.Add(spriteRenderer);
        }

        // Sized to match the new list; values are filled in when raising.
        _originalOrders = new int[_underRenderers.Count];

        if (wasRaised)
        {
            RaiseUnderRenderers();
        }
    }

    private void RaiseUnderRenderers()
    {
        // Raising twice is a no-op, so the saved orders are never overwritten with already raised
        // values.
        if (_isRaised || _underRenderers == null)
        {
            return;
        }
        for (int i = 0; i < _underRenderers.Count; i++)
        {
            Renderer r = _underRenderers[i];
            // Null entries keep their slot, which preserves index alignment with _originalOrders.
            if (r == null)
            {
                continue;
            }
            _originalOrders[i] = r.sortingOrder;
            r.sortingOrder = _originalOrders[i] + HIGHLIGHT_OFFSET;
        }
        _isRaised = true;
    }

    private void LowerUnderRenderers()
    {
        if (!_isRaised || _underRenderers == null)
        {
            return;
        }
        for (int i = 0; i < _underRenderers.Count; i++)
        {
            Renderer r = _underRenderers[i];
            if (r == null)
            {
                continue;
            }
            // Restores the saved value rather than subtracting, so order changes made while raised
            // through SetOrderThroughHighlight are kept.
            r.sortingOrder = _originalOrders[i];
        }
        _isRaised = false;
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        // Pointer hover is ignored in keyboard mode; if the pointer is over an effect icon, the
        // icon is handled instead and the unit is not hovered.
        if (CursorModeService.IsKeyboardModeActive)
        {
            return;
        }
        if (BattleEffectIconHoverTarget.TryForceHoverAtPointer(eventData))
        {
            return;
        }
        if (BattleEffectIconHoverTarget.TryForceHoverAtPointer(eventData))
        {
            return;
        }
        if (BattleEffectIconHoverTarget.IsPointerOverAnyIcon(eventData))
        {
            return;
        }
        if (IsEffectIconTopHoverTarget(eventData))
        {
            return;
        }
        OnHovered();
    }

    public override void OnPointerMove(PointerEventData eventData)
    {
        // Moving onto an icon while this unit is hovered unhovers it, and moving back onto the
        // body hovers it again.
        if (FieldCursorNavigator.UsingKeyboard || BattleCursorNavigator.UsingKeyboard)
        {
            return;
        }
        if (BattleEffectIconHoverTarget.TryForceHoverAtPointer(eventData))
        {
            if (BattleUnitHover.Current == unit)
            {
                OnUnhovered();
            }
            return;
        }
        if (BattleUnitHover.Current != unit)
        {
            OnHovered();
        }
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        // An exit that lands on an effect icon leaves the hover state as it is.
        if (BattleEffectIconHoverTarget.IsPointerOverAnyIcon(eventData))
        {
            return;
        }
        OnUnhovered();
    }

    /// <summary>
    /// Raycasts everything under the pointer and returns true if any hit, at any depth, sits on or
    /// under an effect icon hover target.
    /// </summary>
    private bool IsEffectIconTopHoverTarget(PointerEventData eventData)
    {
        if (eventData == null || EventSystem.current == null)
        {
            return false;
        }

        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, results);
        for (int i = 0; i < results.Count; i++)
        {
            GameObject go = results[i].gameObject;
            if (go == null)
            {
                continue;
            }

            if (go.GetComponentInParent<BattleEffectIconHoverTarget>() != null)
            {
                return true;
            }
        }
        return false;
    }

    public override Transform GetAnchor(BattleAnchor anchor)
    {
        // The barrier, status and under anchors are not exposed here; any other anchor value
        // yields null.
        return anchor switch
        {
            BattleAnchor.Root => transform,
            BattleAnchor.Finger => fingerAnchor,
            BattleAnchor.TurnPointer => pointerAnchor,
            BattleAnchor.CombatText => slightUnderAnchor,
            _ => null
        };
    }

    public override string CurrentAnimation => animator != null ? animator.CurrentClipName : null;

    public override void PlayIdlePose()
    {
        // Intentionally empty: actors keep their current sprite until another animation is requested.
    }

    public override Sprite GetPortrait(bool idlePose)
    {
        return idlePose ? GetIdleSprite() : GetCurrentSprite();
    }

    public override void SetHoverTint(bool on)
    {
        if (on)
        {
            EnableHoverTint();
        }
        else
        {
            DisableHoverTint();
        }
    }

    public override void SetHoverRaise(bool on)
    {
        if (on)
        {
            RaiseUnderRenderers();
        }
        else
        {
            LowerUnderRenderers();
        }
    }

    public override void SetTargetHighlight(bool on)
    {
        SetHighlight(on);
    }

    public override System.Collections.IEnumerator MoveByOffset(Vector2 offset, float duration)
    {
        return MoveLocalOffsetBlocking(offset, duration);
    }

    public override System.Collections.IEnumerator MoveToPosition(Vector3 position, float duration)
    {
        // The target's z is dropped, and the mover keeps the current z.
        return MoveToWorldPositionBlocking((Vector2)position, duration);
    }

    public override System.Collections.IEnumerator MoveArcToPosition(Vector3 position, float height, float duration)
    {
        return MoveWorldParabolaBlocking((Vector2)position, height, duration);
    }

    public override System.Collections.IEnumerator MoveHome(float duration)
    {
        // The slot position is applied as a local position, and sorting is refreshed once more
        // after arrival.
        yield return MoveToLocalPositionBlocking(BattleLayout.GetSlotPosition(unit), duration);
        RefreshSortingOrder();
    }

    public override void SetBodyOffset(Vector2 offset)
    {
        SetSpriteLocalOffset(offset);
    }

    public override void ResetBodyOffset()
    {
        ResetSpriteLocalOffset();
    }

    /// <summary>
    /// Looked up by child path from the root each time, not through the underAnchor field.
    /// </summary>
    public override BattleBarWidget WorldBars => BattleBarWidget.Find(transform.Find("UnderAnchor/UnderBar"));

    /// <summary>
    /// Awaitable form of a local offset move; the task completes only when MoveRoutine reaches its
    /// end and sets the result.
    /// </summary>
    public async Task MoveLocalOffset(Vector2 offset, float duration)
    {
        var tcs = new TaskCompletionSource<bool>();
        StartCoroutine(MoveRoutine(offset, duration, tcs));
        await tcs.Task;
    }

    /// <summary>Local offset move, then sorting refresh (matches ordering through the movement).</summary>
    public System.Collections.IEnumerator MoveLocalOffsetBlocking(Vector2 offset, float duration)
    {
        // Position is set before time advances, so the first frame sits at the start. A zero or
        // negative duration skips the loop and jumps to the end.
        Vector3 start = transform.localPosition;
        Vector3 end = start + (Vector3)offset;
        float elapsed = 0f;
        SpriteRenderer sr = spriteRenderer;

        while (elapsed < duration)
        {
            transform.localPosition = Vector3.Lerp(start, end, elapsed / duration);
            elapsed += Time.deltaTime;
            RefreshSortingOrder();
            yield return null;
        }

        // Snaps exactly to the target, since the last interpolated frame can stop short of t = 1.
        transform.localPosition = end;
        if (sr != null)
        {
            RefreshSortingOrder();
        }
    }

    public System.Collections.IEnumerator MoveToWorldPositionBlocking(Vector2 worldTarget, float duration)
    {
        Vector3 start = transform.position;
        // Keeps the current z so only x and y travel.
        Vector3 end = new Vector3(worldTarget.x, worldTarget.y, transform.position.z);
        float time = 0f;
        SpriteRenderer sr = spriteRenderer;

        while (time < duration)
        {
            transform.position = Vector3.Lerp(start, end, time / duration);
            time += Time.deltaTime;
            if (sr != null)
            {
                RefreshSortingOrder();
            }
            yield return null;
        }

        transform.position = end;
        if (sr != null)
        {
            RefreshSortingOrder();
        }
    }

    public System.Collections.IEnumerator MoveToLocalPositionBlocking(Vector2 localTarget, float duration)
    {
        Vector3 start = transform.localPosition;
        Vector3 end = new Vector3(localTarget.x, localTarget.y, start.z);
        float time = 0f;
        SpriteRenderer sr = spriteRenderer;

        while (time < duration)
        {
            transform.localPosition = Vector3.Lerp(start, end, time / duration);
            time += Time.deltaTime;
            if (sr != null)
            {
                RefreshSortingOrder();
            }
            yield return null;
        }

        transform.localPosition = end;
        if (sr != null)
        {
            RefreshSortingOrder();
        }
    }

    public System.Collections.IEnumerator MoveWorldParabolaBlocking(Vector2 worldTarget, float height, float duration)
    {
        Vector3 start = transform.position;
        Vector3 end = new Vector3(worldTarget.x, worldTarget.y, transform.position.z);
        float elapsed = 0f;
        SpriteRenderer sr = spriteRenderer;

        while (elapsed < duration)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            // Peak equals height at the midpoint. For example, height 2 gives 2 at t = 0.5 and 1.5
            // at t = 0.25, and the offset is zero at both ends.
            float heightOffset = 4 * height * t * (1 - t); // Parabolic peak
            Vector3 current = Vector3.Lerp(start, end, t);
            current.y += heightOffset;
            transform.position = current;

            elapsed += Time.deltaTime;
            if (sr != null)
            {
                RefreshSortingOrder();
            }
            yield return null;
        }

        transform.position = end;
        if (sr != null)
        {
            RefreshSortingOrder();
        }
    }

    private System.Collections.IEnumerator MoveRoutine(Vector2 offset, float duration, TaskCompletionSource<bool> tcs)
    {
        Vector3 start = transform.localPosition;
        Vector3 end = start + (Vector3) offset;
        float elapsed = 0f;
        SpriteRenderer sr = spriteRenderer;

        while (elapsed < duration)
        {
            float t = elapsed / duration;
            transform.localPosition = Vector3.Lerp(start, end, t);
            elapsed += Time.deltaTime;
            if (sr != null)
            {
                RefreshSortingOrder();
            }
            yield return null;
        }

        transform.localPosition = end;
        if (sr != null)
        {
            RefreshSortingOrder();
        }
        // Completes the awaited task only after the final snap and sort.
        tcs.SetResult(true);
    }

    /// <summary>
    /// Sets the current tint without saving the previous one, so a later PopTint returns to
    /// whatever was pushed before.
    /// </summary>
    public override void SetTint(Color tint)
    {
        _currentTint = tint;
        if (!_hoverTintActive)
        {
            ApplyTint(_currentTint);
        }
    }

    public override void ClearTint()
    {
        _tintStack.Clear();
        _currentTint = Color.white;
        if (!_hoverTintActive)
        {
            ApplyTint(_currentTint);
        }
    }

    /// <summary>
    /// Example: from white, push red then blue, and PopTint returns to red; a second pop gives
    /// white; a pop on an empty stack also gives white.
    /// </summary>
    public override void PushTint(Color tint)
    {
        _tintStack.Push(_currentTint);
        _currentTint = tint;
        if (!_hoverTintActive)
        {
            ApplyTint(_currentTint);
        }
    }

    public override void PopTint()
    {
        if (_tintStack.Count > 0)
        {
            _currentTint = _tintStack.Pop();
        }
        else
        {
            _currentTint = Color.white;
        }

        if (!_hoverTintActive)
        {
            ApplyTint(_currentTint);
        }
    }

    private static readonly Color HoverTint = Color.black;

    /// <summary>
    /// Repeated enables are ignored, so the stored tint is never replaced by the hover colour.
    /// </summary>
    public void EnableHoverTint()
    {
        if (_hoverTintActive)
        {
            return;
        }

        _hoverTintActive = true;
        ApplyTint(HoverTint);
    }

    public void DisableHoverTint()
    {
        if (!_hoverTintActive)
        {
            return;
        }

        _hoverTintActive = false;
        ApplyTint(_currentTint);
    }

    private void ApplyTint(Color tint)
    {
        if (spriteRenderer == null)
        {
            return;
        }

        // Reading material gives this renderer its own material instance, so the tint does not
        // spread to others sharing the asset. Shaders without _Color fall back to the renderer's
        // vertex colour.
        Material mat = spriteRenderer.material;
        if (mat.HasProperty("_Color"))
        {
            mat.SetColor("_Color", tint);
        }
        else
        {
            spriteRenderer.color = tint; // fallback
        }
    }

    public override System.Collections.IEnumerator FlashColor(Color color, float duration, float flashStrength)
    {
        SpriteRenderer sr = this.spriteRenderer;
        if (sr == null || this == null)
        {
            Debug.LogWarning("SpriteRenderer not found for flash!");
            yield break;
        }
        if (sr != null && this != null)
        {
            Material mat = sr.material;
            mat.SetColor("_FlashColor", color);
            mat.SetFloat("_FlashAmount", flashStrength);
            // The wait shrinks as the global animation speed rises; for example, 0.3 s at speed 2
            // waits 0.15 s, after which the flash amount returns to 0.
            yield return new WaitForSeconds(duration * (1f / MasterSettings.Instance.gameplayOptions.animationSpeed));
            mat.SetFloat("_FlashAmount", 0f);
        }
    }
    
    public override void PlayAnimation(string animationName, float speed = 1f)
    {
        if (animatorEnabled && animator != null)
        {
            // The effective rate is global speed times the per-call speed; for example, 1.5 × 2
            // plays at 3×.
            animator.speedMultiplier = MasterSettings.Instance.gameplayOptions.animationSpeed * speed;
            animator.Play(animationName);
        }
    }
    
    /// <summary>
    /// Waits in two phases, first for playback to start and then for it to stop. Both phases share
    /// one 5-second cap, and it returns at once if Play reports failure.
    /// </summary>
    public override System.Collections.IEnumerator WaitForAnimationEnd(string animationName)
    {
        if (animator == null || !animatorEnabled)
        {
            yield break;
        }

        if (!animator.Play(animationName))
        {
            yield break;
        }

        float timer = 0f;
        const float maxWait = 5f;

        while (!animator.IsPlaying && timer < maxWait)
        {
            timer += Time.deltaTime;
            yield return null;
        }

        while (animator.IsPlaying && timer < maxWait)
        {
            timer += Time.deltaTime;
            yield return null;
        }
    }

    public override void PlayAnimationWithDuration(string animationName, float duration, float speed = 1f, string revertTo = "")
    {
        if (!animatorEnabled || animator == null) return;
        StartCoroutine(PlayAnimationWithDurationRoutine(animationName, duration, revertTo, speed));
    }

    /// <summary>
    /// The wait is divided by the effective rate; for example, 1 s at a 2× multiplier waits 0.5 s.
    /// </summary>
    public override System.Collections.IEnumerator PlayAnimationForDurationBlocking(string animationName, float duration, float speed = 1f)
    {
        if (!animatorEnabled || animator == null)
        {
            yield break;
        }

        animator.speedMultiplier = MasterSettings.Instance.gameplayOptions.animationSpeed * speed;
        animator.Play(animationName);
        yield return new WaitForSeconds(duration / animator.speedMultiplier);
    }

    private IEnumerator PlayAnimationWithDurationRoutine(string animationName, float duration, string revertTo, float speed)
    {
        animator.speedMultiplier = MasterSettings.Instance.gameplayOptions.animationSpeed * speed;
        animator.Play(animationName);
        yield return new WaitForSeconds(duration / animator.speedMultiplier);
        // After the scaled wait, the revertTo clip is requested, which by default is the empty
        // name.
        animator.Play(revertTo);
    }

    public virtual void SetHighlight(bool isOn)
    {
    }

    protected virtual void Update()
    {
        // Nothing runs until a unit is bound. Icon sorting follows the sync so icons rebuilt this
        // frame are sorted in the same frame.
        if (unit == null)
        {
            return;
        }
        UpdateBarrier();
        UpdateFlightHover();
        SyncEffectIcons();
        UpdateEffectIconSorting();
    }

    private void SyncEffectIcons()
    {
        if (unit?.member == null)
        {
            return;
        }

        _activeStatusBuffer.Clear();
        foreach (StatusInstance status in unit.member.GetAllActiveStatuses())
        {
            // Statuses whose definition is marked hidden get no icon; a missing header or
            // definition counts as visible.
            if (status.Header?.Json?.hidden != true)
            {
                _activeStatusBuffer.Add(status);
            }
        }
        int effectCount = _activeStatusBuffer.Count;
        // Entries are rebuilt only when the visible count changes, but sprites are updated every
        // frame because the statuses can change while the count stays the same.
        if (effectCount != _lastEffectIconCount)
        {
            _lastEffectIconCount = effectCount;
            RebuildEffectIcons(effectCount);
        }

        UpdateEffectIconSprites(_activeStatusBuffer);
    }

    /// <summary>
    /// Destroys all entries and builds fresh ones in rows of four centred on the parent. Afterwards
    /// it rebuilds the raise list so hover covers the new icons.
    /// </summary>
    private void RebuildEffectIcons(int effectCount)
    {
        ResolveEffectIconParent();
        if (_effectIconParent == null)
        {
            return;
        }

        foreach (GameObject entry in _effectIconEntries)
        {
            if (entry != null)
            {
                Destroy(entry);
            }
        }
        _effectIconEntries.Clear();
        _effectIconRenderers.Clear();
        _effectIconBackgroundRenderers.Clear();
        _effectIconSpriteTargets.Clear();
        _effectIconStacksObjects.Clear();
        _effectIconStacksTexts.Clear();
        _effectIconStacksRenderers.Clear();
        _effectIconHoverTargets.Clear();

        if (effectIconEntryPrefab == null)
        {
            // Without a prefab the lists stay empty, and the raise list is still rebuilt so it
            // drops the destroyed entries.
            Debug.LogWarning($"[BattleActor] Missing effectIconEntryPrefab on {name}; cannot build effect icons.");
            RefreshUnderRenderers();
            return;
        }

        float stepX = GetEffectIconStepX();
        // Square grid spacing, equal to the width of the prefab's root sprite.
        float stepY = stepX;

        for (int i = 0; i < effectCount; i++)
        {
            GameObject entryGo = Instantiate(effectIconEntryPrefab, _effectIconParent);
            entryGo.name = $"EffectIconEntry_{i}";
            _effectIconEntries.Add(entryGo);

            int column = i % EffectIconsPerRow;
            int row = i / EffectIconsPerRow;
            // Example with stepX 0.5: columns sit at -0.75, -0.25, 0.25 and 0.75, and the fifth
            // icon starts a row 0.5 higher.
            float xOffset = -(EffectIconsPerRow - 1) * stepX * 0.5f + column * stepX;
            entryGo.transform.localPosition = new Vector3(xOffset, row * stepY, 0f);

            SpriteRenderer[] entrySprites = entryGo.GetComponentsInChildren<SpriteRenderer>(true);
            // An entry with no SpriteRenderer stays in _effectIconEntries but gets no slot in any
            // other per-entry list.
            if (entrySprites.Length == 0)
            {
                continue;
            }

            _effectIconRenderers.AddRange(entrySprites);
            SpriteRenderer background = entryGo.GetComponent<SpriteRenderer>();
            if (background != null)
            {
                _effectIconBackgroundRenderers.Add(background);
            }
            // The icon goes on a child named Icon if present, else on the root renderer, else on
            // the first sprite found.
            SpriteRenderer iconTarget = entrySprites.FirstOrDefault(r => r.gameObject.name == "Icon")
                ?? background
                ?? entrySprites[0];
            _effectIconSpriteTargets.Add(iconTarget);

            GameObject stacksGo = entryGo.transform.Find("Stacks")?.gameObject;
            _effectIconStacksObjects.Add(stacksGo);

            if (stacksGo != null)
            {
                TMP_Text stackText = stacksGo.GetComponent<TMP_Text>();
                _effectIconStacksTexts.Add(stackText);
                _effectIconStacksRenderers.Add(stackText != null ? stackText.GetComponent<Renderer>() : null);
            }
            else
            {
                _effectIconStacksTexts.Add(null);
                _effectIconStacksRenderers.Add(null);
            }

            BattleEffectIconHoverTarget hoverTarget = entryGo.GetComponent<BattleEffectIconHoverTarget>();
            if (hoverTarget == null)
            {
                // Added at runtime when the prefab lacks one, then tied to this actor through
                // SetOwner.
                hoverTarget = entryGo.AddComponent<BattleEffectIconHoverTarget>();
            }
            if (hoverTarget == null)
            {
                Debug.LogWarning($"[BattleActor] Failed to create BattleEffectIconHoverTarget on {entryGo.name}.");
            }
            else
            {
                hoverTarget.SetOwner(this);
                _effectIconHoverTargets.Add(hoverTarget);
            }
        }

        RefreshUnderRenderers();
    }

    /// <summary>
    /// Returns 0 without a prefab or root sprite, which puts every icon at the same spot.
    /// </summary>
    private float GetEffectIconStepX()
    {
        if (effectIconEntryPrefab == null)
        {
            return 0f;
        }

        SpriteRenderer previewSprite = effectIconEntryPrefab.GetComponent<SpriteRenderer>();
        if (previewSprite == null)
        {
            return 0f;
        }

        return previewSprite.bounds.size.x;
    }

    /// <summary>
    /// Pairs status i with icon slot i. The icon sprite comes from the status id and its colour
    /// from the category, and a slot is hidden when no icon sprite exists. Slots past the status
    /// count are hidden and their hover targets cleared.
    /// </summary>
    private void UpdateEffectIconSprites(List<StatusInstance> activeStatuses)
    {
        int count = Mathf.Min(activeStatuses.Count, _effectIconSpriteTargets.Count);
        for (int i = 0; i < count; i++)
        {
            SpriteRenderer renderer = _effectIconSpriteTargets[i];
            if (renderer == null)
            {
                continue;
            }

            StatusInstance activeStatus = activeStatuses[i];
            Sprite icon = SigilIconLibrary.GetStatusIcon(activeStatus.Header.Id);
            renderer.sprite = icon;
            renderer.color = GetEffectBackgroundColor(activeStatus.Header.Json.category);
            renderer.enabled = icon != null;

            if (i < _effectIconStacksTexts.Count)
            {
                TMP_Text stackText = _effectIconStacksTexts[i];
                GameObject stacksObject = i < _effectIconStacksObjects.Count ? _effectIconStacksObjects[i] : null;
                // A null, zero or negative turn count hides the counter.
                bool hasTurns = activeStatus.RemainingTurns.HasValue && activeStatus.RemainingTurns.Value > 0;

                if (stacksObject != null)
                {
                    stacksObject.SetActive(hasTurns);
                }

                if (stackText != null)
                {
                    stackText.text = hasTurns ? activeStatus.RemainingTurns.Value.ToString() : string.Empty;
                }
            }

            if (i < _effectIconBackgroundRenderers.Count)
            {
                SpriteRenderer background = _effectIconBackgroundRenderers[i];
                if (background != null)
                {
                    // The entry background is kept enabled but fully transparent.
                    background.color = Color.clear;
                    background.enabled = true;
                }
            }

            if (i < _effectIconHoverTargets.Count)
            {
                _effectIconHoverTargets[i]?.SetStatus(activeStatus);
            }
        }

        for (int i = count; i < _effectIconSpriteTargets.Count; i++)
        {
            SpriteRenderer renderer = _effectIconSpriteTargets[i];
            if (renderer != null)
            {
                renderer.enabled = false;
            }

            if (i < _effectIconStacksObjects.Count && _effectIconStacksObjects[i] != null)
            {
                _effectIconStacksObjects[i].SetActive(false);
            }

            if (i < _effectIconStacksTexts.Count && _effectIconStacksTexts[i] != null)
            {
                _effectIconStacksTexts[i].text = string.Empty;
            }

            if (i < _effectIconBackgroundRenderers.Count)
            {
                SpriteRenderer background = _effectIconBackgroundRenderers[i];
                if (background != null)
                {
                    background.enabled = false;
                }
            }

            if (i < _effectIconHoverTargets.Count)
            {
                _effectIconHoverTargets[i]?.SetStatus(null);
            }
        }
    }

    public override List<BattleEffectIconHoverTarget> GetActiveEffectIconHoverTargets()
    {
        var result = new List<BattleEffectIconHoverTarget>();
        for (int i = 0; i < _effectIconHoverTargets.Count; i++)
        {
            BattleEffectIconHoverTarget target = _effectIconHoverTargets[i];
            // Skips targets that are destroyed, inactive, or not showing a status.
            if (target == null || !target.isActiveAndEnabled || !target.HasStatus)
            {
                continue;
            }

            result.Add(target);
        }

        return result;
    }

    /// <summary>
    /// Categories match exactly and are case-sensitive. Built-in colours are used when no settings
    /// instance exists, and unknown categories get the generic fill.
    /// </summary>
    private static Color GetEffectBackgroundColor(string category)
    {
        ColorSettings colors = MasterSettings.Instance?.colorSettings;
        if (category == "buff")
        {
            return colors != null ? colors.effectBuffFillColor : new Color(0f, 0.25f, 0f, 0.9f);
        }

        if (category == "debuff")
        {
            return colors != null ? colors.effectDebuffFillColor : new Color(0.25f, 0f, 0f, 0.9f);
        }

        if (category == "passive")
        {
            return colors != null ? colors.passiveFillColor : new Color(0.2f, 0.2f, 0.2f, 0.9f);
        }

        return colors != null ? colors.effectGenericFillColor : new Color(0.25f, 0.25f, 0f, 0.9f);
    }

    private void ResolveEffectIconParent()
    {
        // Resolved once and cached; statusAnchor is preferred, with underAnchor as the fallback.
        if (_effectIconParent != null)
        {
            return;
        }

        _effectIconParent = statusAnchor;
        if (_effectIconParent == null)
        {
            _effectIconParent = underAnchor;
        }
    }

    /// <summary>
    /// Each frame overwrites icon orders from the body's current order, adding HIGHLIGHT_OFFSET
    /// while raised. For example, a body at 60 that is not raised puts frames and backgrounds at 60
    /// and icons and stack counters at 61.
    /// </summary>
    private void UpdateEffectIconSorting()
    {
        if (spriteRenderer == null || _effectIconRenderers.Count == 0)
        {
            return;
        }

        int baseOrder = spriteRenderer.sortingOrder;
        int effectiveBaseOrder = _isRaised ? baseOrder + HIGHLIGHT_OFFSET : baseOrder;

        foreach (SpriteRenderer entrySprite in _effectIconRenderers)
        {
            if (entrySprite == null)
            {
                continue;
            }

            // Copying the body's sorting layer makes these orders compare within the same layer.
            entrySprite.sortingLayerID = spriteRenderer.sortingLayerID;
            entrySprite.sortingOrder = effectiveBaseOrder;
        }

        foreach (SpriteRenderer background in _effectIconBackgroundRenderers)
        {
            if (background == null)
            {
                continue;
            }

            background.sortingOrder = effectiveBaseOrder;
        }

        foreach (SpriteRenderer icon in _effectIconSpriteTargets)
        {
            if (icon == null)
            {
                continue;
            }

            icon.sortingOrder = effectiveBaseOrder + 1;
        }

        foreach (Renderer stacksRenderer in _effectIconStacksRenderers)
        {
            if (stacksRenderer == null)
            {
                continue;
            }

            stacksRenderer.sortingLayerID = spriteRenderer.sortingLayerID;
            stacksRenderer.sortingOrder = effectiveBaseOrder + 1;
        }
    }


    private void UpdateFlightHover()
    {
        if (!_flightHoverActive)
        {
            return;
        }

        // A missing or fallen unit (under 1 HP) has its bob removed, but the active flag stays
        // set, so the bob resumes if HP returns.
        if (unit == null || unit.CurrHP < 1f)
        {
            if (_flightHoverOffset != Vector2.zero)
            {
                _flightHoverOffset = Vector2.zero;
                ApplySpriteOffsets();
            }
            return;
        }

        // Example: base 0.3 and amplitude 0.1 swing between 0.2 and 0.4, with one cycle every 2π /
        // 2.5 ≈ 2.5 s at the default speed.
        float targetY = _flightHoverBaseOffset + Mathf.Sin(Time.time * _flightHoverSpeed) * _flightHoverAmplitude;
        _flightHoverOffset = new Vector2(0f, targetY);
        ApplySpriteOffsets();
    }

    private void UpdateBarrier()
    {
        // A barrier below 1 is snapped to zero and its display hidden.
        if (unit.barrier < 1f)
        {
            unit.barrier = 0;
            barrierObj.SetActive(false);
            return;
        }

        barrierObj.SetActive(true);
        // Shown truncated; for example, 12.7 displays as 12.
        barrierVal.text = ((int) unit.barrier) + "";

        // The shield sprite and its number sit 4 and 5 orders above the body's current order.
        int baseOrder = spriteRenderer.sortingOrder;
        barrierObj.GetComponentInChildren<SpriteRenderer>().sortingOrder = baseOrder + 4;
        barrierVal.GetComponent<MeshRenderer>().sortingOrder = baseOrder + 5;
    }
    
}
