/*
 * A sprite-based battle stage that registers itself with BattleStage while enabled. It spawns one
 * actor per unit under the player or enemy container and keeps the unit-to-actor map that views,
 * snapping, intros, deaths, victory poses and picking all read. Build places actors offset for the
 * intro, and PlayIntro moves them onto their layout slots. SetBackground swaps the sprite and, on
 * a zoomed-out camera, enlarges the background so it covers the view.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SpriteBattleStage : MonoBehaviour, IBattleStage
{
    [Header("Scene References")]
    [SerializeField] private SpriteRenderer battleBackgroundRenderer;
    [SerializeField] private Transform playerContainer;
    [SerializeField] private Transform enemyContainer;
    [Tooltip("Defaults to the HUD's camera, which the sprite stage shares.")]
    [SerializeField] private Camera stageCamera;

    [Header("Prefabs")]
    [SerializeField] private GameObject playerActorPrefab;
    [SerializeField] private GameObject enemyActorPrefab;

    [Header("Intro Settings")]
    [SerializeField] private float introOffset = 1.0f;
    [SerializeField] private float introDuration = 0.5f;

    /// <summary>
    /// An unassigned camera falls back to the HUD camera. Screen projection and picking use
    /// whichever camera this returns.
    /// </summary>
    public Camera StageCamera => stageCamera != null ? stageCamera : BattleStage.HudCamera;

    /// <summary>
    /// RemoveUnit only hides an actor and never removes its entry. Actors destroyed by PlayDeath
    /// compare equal to null, which is why every lookup also checks the actor.
    /// </summary>
    private readonly Dictionary<BattleUnit, BattleActor> unitToActorMap = new();
    /// <summary>
    /// Captured the first time the background is fitted, so later fits scale from the original size
    /// instead of compounding.
    /// </summary>
    private Vector3? backgroundBaseScale;

    /// <summary>
    /// Enabling makes this the current stage and supersedes the previous one. Disabling hands
    /// control back to the stage below.
    /// </summary>
    private void OnEnable() => BattleStage.Register(this);
    private void OnDisable() => BattleStage.Unregister(this);

    /// <summary>
    /// Hides the containers and background rather than disabling this component, so the stage stays
    /// registered while superseded.
    /// </summary>
    public void SetSuperseded(bool superseded)
    {
        if (playerContainer != null) playerContainer.gameObject.SetActive(!superseded);
        if (enemyContainer != null) enemyContainer.gameObject.SetActive(!superseded);
        if (battleBackgroundRenderer != null) battleBackgroundRenderer.gameObject.SetActive(!superseded);
    }

    public void Build(IReadOnlyList<BattleUnit> roster)
    {
        foreach (var unit in roster)
        {
            CreateActor(unit);
        }

        OffsetActorsForIntro();
    }

    public void AddUnit(BattleUnit unit)
    {
        CreateActor(unit);
    }

    public void RemoveUnit(BattleUnit unit)
    {
        if (!unitToActorMap.TryGetValue(unit, out var actor) || actor == null) return;
        // Hidden, not destroyed: the actor stays mapped to the unit.
        actor.gameObject.SetActive(false);
    }

    private void CreateActor(BattleUnit unit)
    {
        var prefab = unit.IsEnemy ? enemyActorPrefab : playerActorPrefab;
        var container = unit.IsEnemy ? enemyContainer : playerContainer;
        var go = Instantiate(prefab, container);
        var actor = go.GetComponent<BattleActor>();

        // Without a BattleActor component the unit gets no map entry, so GetView returns null for
        // it.
        if (actor == null)
        {
            Debug.LogError("Actor prefab missing BattleActor component.");
            return;
        }

        // Enemies are placed at their slot before Initialize runs. Every actor is set to its slot
        // again after initialisation.
        if (unit.IsEnemy)
        {
            actor.transform.localPosition = BattleLayout.GetSlotPosition(unit);
        }

        actor.Initialize(unit);
        // A unit added again overwrites its previous map entry.
        unitToActorMap[unit] = actor;

        if (actor is BattlePlayerActor playerActor)
        {
            playerActor.PlayAnimationIShouldBe();
        }

        var homePosition = BattleLayout.GetSlotPosition(unit);
        actor.transform.localPosition = homePosition;
        actor.SetUnderAnchorStuff();
        actor.RefreshSortingOrder();
    }

    public IBattleUnitView GetView(BattleUnit unit)
    {
        if (unit == null) return null;
        return unitToActorMap.TryGetValue(unit, out var actor) && actor != null ? actor : null;
    }

    public IEnumerable<IBattleUnitView> Views =>
        unitToActorMap.Values.Where(actor => actor != null);

    public void SetBackground(string backgroundId)
    {
        if (battleBackgroundRenderer == null) return;

        var sprite = BattleBackgroundLibrary.GetBackground(backgroundId);
        if (sprite != null) battleBackgroundRenderer.sprite = sprite;
        CoverViewHeight();
    }

    /// <summary>
    /// Restores the base scale and then enlarges the background only when an ExpandOrthoCamera has
    /// grown the orthographic size past its design size. The art's top and bottom edges are pushed
    /// out to the view's edges.
    /// </summary>
    private void CoverViewHeight()
    {
        var bgTransform = battleBackgroundRenderer.transform;
        bgTransform.localScale = backgroundBaseScale ?? (backgroundBaseScale = bgTransform.localScale).Value;

        var cam = StageCamera;
        var sprite = battleBackgroundRenderer.sprite;
        if (cam == null || sprite == null) return;

        // Sizes within 0.001 of the design size count as not zoomed, which avoids rescaling on
        // float noise.
        const float zoomTolerance = 0.001f;
        var zoomedIn = cam.GetComponent<ExpandOrthoCamera>();
        if (zoomedIn == null || cam.orthographicSize <= zoomedIn.DesignSize + zoomTolerance)
        {
            return;
        }

        // When the library has no art extent for the sprite, the full sprite bounds are used.
        if (!BattleBackgroundLibrary.TryGetArtExtent(sprite, out var artBottom, out var artTop))
        {
            artBottom = sprite.bounds.min.y;
            artTop = sprite.bounds.max.y;
        }

        var scaleY = bgTransform.lossyScale.y;
        // These are the view's top and bottom edges in world units, measured from the background's
        // pivot.
        var topOffset = cam.transform.position.y + cam.orthographicSize - bgTransform.position.y;
        var bottomOffset = cam.transform.position.y - cam.orthographicSize - bgTransform.position.y;

        var factor = 1.0f;
        // For example, with artTop 4, scaleY 1 and topOffset 5 the factor is 1.25. With artBottom
        // -4 and bottomOffset -4.6 the bottom needs 1.15. The larger value wins.
        if (artTop > 0 && topOffset > 0)
        {
            factor = Mathf.Max(factor, topOffset / (artTop * scaleY));
        }

        if (artBottom < 0 && bottomOffset < 0)
        {
            factor = Mathf.Max(factor, bottomOffset / (artBottom * scaleY));
        }

        const float maxScaleIncrease = 1.25f;
        // The growth is capped at 1.25, so a topOffset of 6 (asking for 1.5) still gives 1.25.
        factor = Mathf.Min(factor, maxScaleIncrease);

        var baseScale = backgroundBaseScale.Value;
        bgTransform.localScale = new Vector3(baseScale.x * factor, baseScale.y * factor, baseScale.z);
    }

    public Vector3 GetHomePosition(BattleUnit unit)
    {
        // Returns the slot in world space. Without a container, the raw local slot is returned.
        var container = unit.IsEnemy ? enemyContainer : playerContainer;
        var localSlot = BattleLayout.GetSlotPosition(unit);

        if (container != null)
        {
            return container.TransformPoint(localSlot);
        }

        return localSlot;
    }

    private void OffsetActorsForIntro()
    {
        foreach (var kvp in unitToActorMap)
        {
            var actor = kvp.Value;
            if (actor == null || actor.gameObject == null) continue;

            var homePos = BattleLayout.GetSlotPosition(actor.unit);
            // Players start shifted to +x and enemies to -x by introOffset. With an introOffset of
            // 1, a player slot at (2, 0) starts at (3, 0).
            var direction = actor.unit.IsEnemy ? -1.0f : 1.0f;

            actor.transform.localPosition = homePos + new Vector2(direction * introOffset, 0f);
            actor.RefreshSortingOrder();
        }
    }

    public IEnumerator PlayIntro()
    {
        foreach (var kvp in unitToActorMap)
        {
            var actor = kvp.Value;
            if (actor == null || actor.gameObject == null) continue;

            var destination = BattleLayout.GetSlotPosition(actor.unit);

            // All actors move at once because each runs as its own coroutine on this stage.
            StartCoroutine(actor.MoveToLocalPositionBlocking(destination, introDuration));
        }

        // After the move time, every actor is snapped exactly onto its slot and player animations
        // are refreshed.
        yield return new WaitForSeconds(introDuration);
        SnapAllHome();
    }

    public void SnapAllHome()
    {
        foreach (var kvp in unitToActorMap)
        {
            var actor = kvp.Value;
            if (actor == null || actor.gameObject == null) continue;

            // Units with an ignore_snap status keep their current position. SnapActor repeats this
            // check for single-unit snaps.
            if (!BattleStage.ShouldIgnoreSnap(actor.unit))
            {
                SnapActor(actor);
            }
            
            // Animation is replayed only for player actors that are active in the scene.
            if (actor is BattlePlayerActor playerActor && playerActor.isActiveAndEnabled && playerActor.gameObject.activeInHierarchy)
            {
                playerActor.PlayAnimationIShouldBe();
            }
        }
    }

    public void SnapHome(BattleUnit unit) 
    {
        if (unitToActorMap.TryGetValue(unit, out var actor))
        {
            SnapActor(actor);
        }
    }

    private static void SnapActor(BattleActor actor)
    {
        if (BattleStage.ShouldIgnoreSnap(actor.unit)) return;

        var position = BattleLayout.GetSlotPosition(actor.unit);
        actor.transform.localPosition = position;
        actor.RefreshSortingOrder();
    }

    public IEnumerator PlayUnitIntro(BattleUnit unit)
    {
        if (unit == null) yield break;
        if (!unitToActorMap.TryGetValue(unit, out var actor) || actor == null) yield break;

        var destination = BattleLayout.GetSlotPosition(unit);
        // The start position uses the same side offset as the full intro. Yielding the move makes
        // the caller wait until the actor arrives.
        var startPosition = destination + new Vector2((unit.IsEnemy ? -1f : 1f) * introOffset, 0f);

        actor.transform.localPosition = startPosition;
        actor.RefreshSortingOrder();

        yield return actor.MoveToLocalPositionBlocking(destination, introDuration);

        SnapActor(actor);
    }

    public IEnumerator PlayDeath(BattleUnit unit)
    {
        if (!unitToActorMap.TryGetValue(unit, out var actor) || actor == null)
        {
            yield break;
        }

        // A dissolve effect plays to completion when present. Otherwise the actor is destroyed at
        // once and its map entry then reads as null.
        var dissolve = actor.GetComponentInChildren<DissolveOnDeath>();
        if (dissolve != null)
        {
            yield return dissolve.PlayDissolve();
        }
        else
        {
            Destroy(actor.gameObject);
        }
    }

    public void PlayVictoryPoses()
    {
        foreach (var kvp in unitToActorMap)
        {
            var unit = kvp.Key;
            var actor = kvp.Value;

            // Victory is skipped for enemies, down units below 1 HP, and destroyed actors.
            if (unit == null || actor == null || unit.IsEnemy || unit.CurrHP < 1f) continue;

            if (actor is BattlePlayerActor playerActor)
            {
                playerActor.PlayAnimationIShouldBe();
            }
            else
            {
                actor.PlayAnimation("victory");
            }
        }
    }

    /// <summary>
    /// Frontmost actor whose collider contains the given screen point and that
    /// the supplied predicate accepts; ties go to the nearest collider, then
    /// to the nearest actor origin.
    /// </summary>
    public BattleUnit PickUnit(Vector2 screenPoint, System.Predicate<BattleUnit> accept)
    {
        var cam = StageCamera;
        if (cam == null) return null;

        // Hits come from 2D physics at the world point, so only actors with a 2D collider in a
        // child or on themselves can be picked.
        var worldPoint = (Vector2)cam.ScreenToWorldPoint(screenPoint);
        var colliders = Physics2D.OverlapPointAll(worldPoint);
        if (colliders == null || colliders.Length == 0) return null;

        BattleActor best = null;
        // Starting at negative infinity lets the first accepted actor win, and later actors must
        // beat it.
        var bestSortOrder = float.NegativeInfinity;
        var bestDistance = float.PositiveInfinity;
        var bestCenterDistance = float.PositiveInfinity;

        foreach (var col in colliders)
        {
            if (col == null) continue;
            var actor = col.GetComponentInParent<BattleActor>();
            if (actor == null || actor.unit == null) continue;
            if (!accept(actor.unit)) continue;

            // Lower actors are in front, so they win overlapping clicks.
            var sortOrder = -actor.transform.position.y;
            var distance = Vector2.Distance(worldPoint, col.ClosestPoint(worldPoint));
            var centerDistance =
                Vector2.Distance(worldPoint, actor.transform.position);

            // Values within 0.0001 count as tied. An actor at y -1 has sort order 1 and beats one
            // at y -0.5 outright, before any distance is compared.
            var sortTied = Mathf.Abs(sortOrder - bestSortOrder) <= 0.0001f;
            var distanceTied =
                Mathf.Abs(distance - bestDistance) <= 0.0001f;

            var preferred =
                sortOrder > bestSortOrder + 0.0001f ||
                (sortTied &&
                    (distance < bestDistance - 0.0001f ||
                     (distanceTied &&
                      centerDistance < bestCenterDistance - 0.0001f)));

            if (preferred)
            {
                bestSortOrder = sortOrder;
                bestDistance = distance;
                bestCenterDistance = centerDistance;
                best = actor;
            }
        }

        return best != null ? best.unit : null;
    }
}
