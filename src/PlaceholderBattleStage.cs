/*
 * Makes a camera and a ground box on Awake, then one Figure child per unit, registered both in the
 * figures map and as the unit's heroView. Figures stand at home spots taken from the battle layout
 * slot, scaled by Spread onto the ground plane at height 0.5. The intro, death and victory calls
 * move, hide or pose figures. Each Figure keeps a pose name, a tint built up from layers, and a
 * body offset added on top of its home spot. Registration with BattleStage follows this
 * component's enable and disable.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The 3D stage, in placeholder form: a ground box and one box figure per unit, seen through its
/// own perspective camera. It draws the same fight as the sprite stage and takes over from it
/// while enabled (the stage registry hands back when it goes). Each unit's figure is its
/// <see cref="BattleUnit.heroView"/>.
/// </summary>
public class PlaceholderBattleStage : MonoBehaviour, IBattleStage
{
    /// <summary>World units per battle-layout unit; the layout is laid flat on the ground.</summary>
    private const float Spread = 4f;
    /// <summary>
    /// Figures start this far along X from home, enemies toward negative X and heroes toward
    /// positive, and slide in over IntroDuration seconds.
    /// </summary>
    private const float IntroOffset = 2f;
    private const float IntroDuration = 0.5f;

    /// <summary>
    /// Entries remain after RemoveUnit, which only hides the figure, so lookups also test figure !=
    /// null to skip destroyed ones.
    /// </summary>
    private readonly Dictionary<BattleUnit, Figure> figures = new Dictionary<BattleUnit, Figure>();
    private Camera stageCamera;
    private StagePlaceholderView ground;

    public Camera StageCamera => stageCamera;
    /// <summary>
    /// Destroyed figures are skipped, but hidden ones are still listed.
    /// </summary>
    public IEnumerable<IBattleUnitView> Views => figures.Values.Where(f => f != null);

    private void Awake()
    {
        var cameraObject = new GameObject("PlaceholderStageCamera");
        cameraObject.transform.SetParent(transform, false);
        // The camera sits 6 up and 9 back from the stage root, with no rotation set.
        cameraObject.transform.localPosition = new Vector3(0f, 6f, -9f);
        stageCamera = cameraObject.AddComponent<Camera>();
        ground = new GameObject("StageGround").AddComponent<StagePlaceholderView>();
        ground.transform.SetParent(transform, false);
        // The ground box is scaled to 12 along X, 0.2 high and 6 along Z.
        ground.transform.localScale = new Vector3(12f, 0.2f, 6f);
    }

    private void OnEnable() => BattleStage.Register(this);
    private void OnDisable() => BattleStage.Unregister(this);

    public void SetSuperseded(bool superseded)
    {
        // Only the children are hidden, so this component stays enabled and registered while
        // superseded.
        foreach (Transform child in transform) child.gameObject.SetActive(!superseded);
    }

    public void Build(IReadOnlyList<BattleUnit> roster)
    {
        foreach (var unit in roster) AddUnit(unit);
        // Everyone starts off their spot, and the intro walks them in.
        foreach (var figure in figures.Values)
            figure.transform.position = GetHomePosition(figure.unit) + IntroShift(figure.unit);
    }

    public void AddUnit(BattleUnit unit)
    {
        var figure = new GameObject("Figure " + unit.UnitName).AddComponent<Figure>();
        figure.transform.SetParent(transform, false);
        figure.Setup(this, unit);
        figure.transform.position = GetHomePosition(unit);
        figures[unit] = figure;
        // Battle code that reaches the view through the unit gets this same figure.
        unit.heroView = figure;
    }

    public void RemoveUnit(BattleUnit unit)
    {
        // The figure is only hidden; GetView still returns it.
        if (figures.TryGetValue(unit, out var figure) && figure != null) figure.gameObject.SetActive(false);
    }

    public IBattleUnitView GetView(BattleUnit unit)
    {
        return unit != null && figures.TryGetValue(unit, out var figure) && figure != null ? figure : null;
    }

    public void SetBackground(string backgroundId) => ground.SetBackground(backgroundId);

    public Vector3 GetHomePosition(BattleUnit unit)
    {
        Vector2 slot = BattleLayout.GetSlotPosition(unit);
        // Example: slot (1, -0.5) becomes local (4, 0.5, -2), then the stage's transform takes it
        // into world space.
        return transform.TransformPoint(new Vector3(slot.x * Spread, 0.5f, slot.y * Spread));
    }

    private static Vector3 IntroShift(BattleUnit unit) => new Vector3(unit.IsEnemy ? -IntroOffset : IntroOffset, 0f, 0f);

    public IEnumerator PlayIntro()
    {
        // All moves run at the same time, on this stage's coroutines.
        foreach (var figure in figures.Values.Where(f => f != null))
            StartCoroutine(figure.MoveToPosition(GetHomePosition(figure.unit), IntroDuration));
        // The wait is a fixed time rather than the moves themselves; the snap then puts every
        // figure exactly home, body offset included.
        yield return new WaitForSeconds(IntroDuration);
        SnapAllHome();
    }

    public IEnumerator PlayUnitIntro(BattleUnit unit)
    {
        if (!figures.TryGetValue(unit, out var figure) || figure == null) yield break;
        // The start spot is set here, so a unit added during battle also walks in.
        figure.transform.position = GetHomePosition(unit) + IntroShift(unit);
        yield return figure.MoveToPosition(GetHomePosition(unit), IntroDuration);
    }

    public void SnapAllHome()
    {
        foreach (var unit in figures.Keys.ToList()) SnapHome(unit);
    }

    public void SnapHome(BattleUnit unit)
    {
        // The body offset is added so a raised or hovering figure keeps it, and units that
        // BattleStage says to ignore are left where they are.
        if (figures.TryGetValue(unit, out var figure) && figure != null && !BattleStage.ShouldIgnoreSnap(unit))
            figure.transform.position = GetHomePosition(unit) + (Vector3)figure.BodyOffset;
    }

    /// <summary>A fallen figure sinks into the ground and is switched off.</summary>
    public IEnumerator PlayDeath(BattleUnit unit)
    {
        if (!figures.TryGetValue(unit, out var figure) || figure == null) yield break;
        // The figure sinks one unit over 0.4 seconds, then is switched off.
        yield return figure.MoveByOffset(new Vector2(0f, -1f), 0.4f);
        figure.gameObject.SetActive(false);
    }

    public void PlayVictoryPoses()
    {
        // Only living heroes pose; enemies and fallen heroes are skipped.
        foreach (var figure in figures.Values.Where(f => f != null && !f.unit.IsEnemy && f.unit.IsAlive()))
            figure.PlayAnimation("victory");
    }

    /// <summary>The accepted unit whose figure shows nearest the point, within a figure's reach on screen.</summary>
    public BattleUnit PickUnit(Vector2 screenPoint, System.Predicate<BattleUnit> accept)
    {
        // Screen distance is measured to each figure's root; a click 30 px from one figure and 50
        // px from another picks the first, and one more than 60 px from all returns null.
        const float reach = 60f;
        return figures.Values
            .Where(f => f != null && f.gameObject.activeInHierarchy && accept(f.unit))
            .Select(f => (f.unit, distance: Vector2.Distance(screenPoint, stageCamera.WorldToScreenPoint(f.transform.position))))
            .Where(x => x.distance <= reach)
            .OrderBy(x => x.distance)
            .Select(x => x.unit)
            .FirstOrDefault();
    }

    /// <summary>
    /// A unit's box figure. It has no clips or art: poses are remembered by name, colour effects
    /// land on its tint, and moves slide the box.
    /// </summary>
    public class Figure : BattleUnitViewBase
    {
        private PlaceholderBattleStage stage;
        private Transform finger;
        /// <summary>
        /// A pose is only a name; nothing plays it.
        /// </summary>
        private string pose = "idle";
        private Color baseTint = Color.white;
        /// <summary>
        /// While any tint is pushed, the top one replaces baseTint.
        /// </summary>
        private readonly Stack<Color> tints = new Stack<Color>();
        private readonly Dictionary<string, Color> pulses = new Dictionary<string, Color>();
        private bool hovered, raised, highlighted, marked;
        private float hoverSpeed, hoverAmplitude, hoverBase;
        private bool flying;

        /// <summary>The colour the box shows now, after tints, flashes and highlights.</summary>
        public Color Tint { get; private set; } = Color.white;
        /// <summary>
        /// An offset from the home spot; SnapHome and MoveHome add it back.
        /// </summary>
        public Vector2 BodyOffset { get; private set; }

        internal void Setup(PlaceholderBattleStage stage, BattleUnit unit)
        {
            this.stage = stage;
            Bind(unit);
            finger = new GameObject("Finger").transform;
            finger.SetParent(transform, false);
            // Every anchor other than Root resolves to this point 1.5 above the figure.
            finger.localPosition = new Vector3(0f, 1.5f, 0f);
        }

        public override Transform GetAnchor(BattleAnchor anchor) => anchor == BattleAnchor.Root ? transform : finger;

        public override string CurrentAnimation => pose;
        public override void PlayAnimation(string animationName, float speed = 1f) => pose = animationName;

        public override IEnumerator PlayAnimationForDurationBlocking(string animationName, float duration, float speed = 1f)
        {
            string before = pose;
            pose = animationName;
            yield return new WaitForSeconds(duration);
            // The earlier pose comes back only if nothing else replaced this one during the wait.
            if (pose == animationName) pose = before;
        }

        public override void PlayAnimationWithDuration(string animationName, float duration, float speed = 1f, string revertTo = "")
        {
            // An empty revertTo returns to the pose current at the time of the call.
            StartCoroutine(HoldPose(animationName, duration, string.IsNullOrEmpty(revertTo) ? pose : revertTo));
        }

        private IEnumerator HoldPose(string animationName, float duration, string after)
        {
            pose = animationName;
            yield return new WaitForSeconds(duration);
            if (pose == animationName) pose = after;
        }

        /// <summary>A pose has no length of its own, so it is over as soon as another replaces it.</summary>
        public override IEnumerator WaitForAnimationEnd(string animationName)
        {
            while (pose == animationName) yield return null;
        }

        public override void PlayIdlePose() => pose = BattleUnitPose.FromState(unit);
        public override void RefreshAppearance() => PlayIdlePose();
        public override Sprite GetPortrait(bool idlePose) => null;

        public override IEnumerator FlashColor(Color color, float duration, float flashStrength)
        {
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                // The blend falls linearly from flashStrength to 0: with strength 0.8, half-way
                // through it is 40% toward the flash colour.
                Tint = Color.Lerp(CurrentTint(), color, flashStrength * (1f - t / duration));
                yield return null;
            }
            Tint = CurrentTint();
        }

        /// <summary>
        /// Each setter below recomputes Tint, so Tint always reflects every layer.
        /// </summary>
        public override void SetTint(Color tint) { baseTint = tint; Tint = CurrentTint(); }
        public override void ClearTint() { baseTint = Color.white; Tint = CurrentTint(); }
        public override void PushTint(Color tint) { tints.Push(tint); Tint = CurrentTint(); }
        public override void PopTint() { if (tints.Count > 0) tints.Pop(); Tint = CurrentTint(); }
        public override void AddOutlinePulse(string id, Color color) { pulses[id] = color; Tint = CurrentTint(); }
        public override void RemoveOutlinePulse(string id) { pulses.Remove(id); Tint = CurrentTint(); }
        public override void SetHoverTint(bool on) { hovered = on; Tint = CurrentTint(); }
        public override void SetTargetHighlight(bool on) { highlighted = on; Tint = CurrentTint(); }
        public override void SetTurnMarker(bool on) { marked = on; Tint = CurrentTint(); }

        public override void SetHoverRaise(bool on)
        {
            // Without this guard, repeated calls would raise or lower the figure by 0.2 again.
            if (raised == on) return;
            raised = on;
            transform.position += new Vector3(0f, on ? 0.2f : -0.2f, 0f);
        }

        private Color CurrentTint()
        {
            Color tint = tints.Count > 0 ? tints.Peek() : baseTint;
            // Layers apply in order: the top pushed tint or baseTint, each pulse halfway toward
            // its colour, the turn marker 30% toward yellow, and hover or highlight halfway toward
            // white. A white base with one red pulse gives (1, 0.5, 0.5).
            foreach (var pulse in pulses.Values) tint = Color.Lerp(tint, pulse, 0.5f);
            if (marked) tint = Color.Lerp(tint, Color.yellow, 0.3f);
            if (highlighted || hovered) tint = Color.Lerp(tint, Color.white, 0.5f);
            return tint;
        }

        public override IEnumerator MoveByOffset(Vector2 offset, float duration) =>
            MoveToPosition(transform.position + (Vector3)offset, duration);

        public override IEnumerator MoveToPosition(Vector3 position, float duration) => MoveArcToPosition(position, 0f, duration);

        public override IEnumerator MoveArcToPosition(Vector3 position, float height, float duration)
        {
            Vector3 start = transform.position;
            // A zero duration skips the loop and jumps straight to the end.
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                float k = t / duration;
                // The arc term peaks at height when k is 0.5: with height 2 and k 0.25 it adds 2 ×
                // 4 × 0.25 × 0.75 = 1.5.
                transform.position = Vector3.Lerp(start, position, k) + new Vector3(0f, height * 4f * k * (1f - k), 0f);
                yield return null;
            }
            // Frame steps rarely land on duration exactly, so the end spot is set outright.
            transform.position = position;
        }

        public override IEnumerator MoveHome(float duration) => MoveToPosition(stage.GetHomePosition(unit) + (Vector3)BodyOffset, duration);

        public override void SetBodyOffset(Vector2 offset)
        {
            // Only the change is applied, so offsets never pile up: going from (0, 0.3) to (0,
            // 0.5) moves the figure up 0.2.
            transform.position += (Vector3)(offset - BodyOffset);
            BodyOffset = offset;
        }

        public override void ResetBodyOffset() => SetBodyOffset(Vector2.zero);

        public override void EnableFlightHover(float speed, float amplitude, float baseOffset)
        {
            flying = true;
            hoverSpeed = speed;
            hoverAmplitude = amplitude;
            hoverBase = baseOffset;
        }

        public override void DisableFlightHover()
        {
            flying = false;
            // The X offset stays, while the hover's Y offset drops to 0.
            SetBodyOffset(new Vector2(BodyOffset.x, 0f));
        }

        private void Update()
        {
            // With base 0.5 and amplitude 0.2, the Y offset swings between 0.3 and 0.7 at a rate
            // set by hoverSpeed.
            if (flying) SetBodyOffset(new Vector2(BodyOffset.x, hoverBase + Mathf.Sin(Time.time * hoverSpeed) * hoverAmplitude));
        }

        /// <summary>Box figures show no status icons and no bars of their own.</summary>
        public override List<BattleEffectIconHoverTarget> GetActiveEffectIconHoverTargets() => new List<BattleEffectIconHoverTarget>();
        public override BattleBarWidget WorldBars => null;
    }
}
