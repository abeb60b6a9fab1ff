using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Process-wide access to the active battle stage and the battle-visual
/// events the controller emits.
/// </summary>
public static class BattleStage
{
    // HUD camera override. When null, falls back to Camera.main.
    static Camera hudCamera;

    static readonly List<IBattleStage> stages = new();

    public static event Action<BattleUnit> TurnBegan;
    public static event Action<BattleUnit> TurnEnded;
    public static event Action<BattleUnit> ActionBegan;
    public static event Action<BattleUnit, int, BattleController.HitType, bool> UnitHit;
    public static event Action<BattleUnit, int, bool> UnitHealed;

    internal static void RaiseTurnBegan(BattleUnit unit) => TurnBegan?.Invoke(unit);
    internal static void RaiseTurnEnded(BattleUnit unit) => TurnEnded?.Invoke(unit);
    internal static void RaiseActionBegan(BattleUnit unit) => ActionBegan?.Invoke(unit);

    internal static void RaiseUnitHit(BattleUnit unit, int amount, BattleController.HitType type, bool crit) =>
        UnitHit?.Invoke(unit, amount, type, crit);

    internal static void RaiseUnitHealed(BattleUnit unit, int amount, bool crit) =>
        UnitHealed?.Invoke(unit, amount, crit);

    /// <summary>
    /// Register a stage as the active one. The previously active stage is
    /// superseded; unregistering the newest stage hands back to the one below.
    /// </summary>
    public static void Register(IBattleStage stage)
    {
        // Registering a stage that is already listed moves it to the top instead of adding a
        // duplicate.
        if (stage == null) return;

        var previous = Current;
        stages.Remove(stage);
        stages.Add(stage);

        if (previous != null && !ReferenceEquals(previous, stage))
        {
            previous.SetSuperseded(true);
        }

        stage.SetSuperseded(false);
    }

    public static void Unregister(IBattleStage stage)
    {
        // This has to be read before removal, because afterwards Current is already the next
        // stage.
        var wasCurrent = ReferenceEquals(Current, stage);
        stages.Remove(stage);
        // Also drop destroyed scene instances; calling methods on them would
        // throw a MissingReferenceException.
        stages.RemoveAll(s => s == null || (s is UnityEngine.Object obj && obj == null));

        if (wasCurrent)
        {
            Current?.SetSuperseded(false);
        }
    }

    /// <summary>
    /// The most recently registered stage is the active one.
    /// </summary>
    public static IBattleStage Current => stages.Count > 0 ? stages[^1] : null;

    /// <summary>
    /// The camera the HUD is rendered with. Assign directly to override;
    /// otherwise Camera.main is used.
    /// </summary>
    public static Camera HudCamera
    {
        get
        {
            if (hudCamera != null)
            {
                return hudCamera;
            }

            return Camera.main;
        }
        set => hudCamera = value;
    }

    /// <summary>
    /// The view of a unit on the active stage (the unpreviewed unit when the
    /// unit is a preview); null when there is none or it was destroyed.
    /// </summary>
    public static IBattleUnitView ViewFor(BattleUnit unit)
    {
        if (unit == null) return null;
        // Preview units resolve to their real unit, because only real units have views.
        if (unit.UnpreviewedUnit != null) unit = unit.UnpreviewedUnit;

        var view = Current?.GetView(unit);
        // A destroyed Unity object compares equal to null under Unity's overloaded operator, but
        // not under a plain reference check.
        if (view is UnityEngine.Object obj && obj == null) return null;
        return view;
    }

    /// <summary>
    /// Whether a unit is excluded from position snapping: true when any of its
    /// active statuses has the battle variable "ignore_snap" set.
    /// </summary>
    public static bool ShouldIgnoreSnap(BattleUnit unit)
    {
        // Expects a unit with a member; a null unit throws here.
        foreach (var status in unit.member.GetAllActiveStatuses())
        {
            if (status.battleVariables.TryGetValue("ignore_snap", out var variable) &&
                variable.CastToBool())
            {
                return true;
            }
        }

        return false;
    }

    public static IEnumerable<MonoBehaviour> HoverTargetsFor(IEnumerable<BattleUnit> units)
    {
        foreach (var unit in units)
        {
            if (ViewFor(unit) is MonoBehaviour target)
            {
                yield return target;
            }
        }
    }

    public static IEnumerable<MonoBehaviour> AllHoverTargets()
    {
        var stage = Current;
        if (stage == null) return Enumerable.Empty<MonoBehaviour>();

        // The list is materialized here so later changes to the view map do not affect callers
        // that are iterating it.
        return stage.Views.OfType<MonoBehaviour>().Where(mb => mb != null).ToList();
    }

    /// <summary>
    /// The transform HUD elements should parent to so they move with the
    /// actor. Falls back to the view's root when the view has no anchor for
    /// the point. When the stage renders through a camera other than the HUD
    /// camera, a HUD-space proxy of the anchor is returned instead.
    /// </summary>
    public static Transform HudAnchor(BattleUnit unit, BattleAnchor anchor)
    {
        var view = ViewFor(unit);
        if (view == null) return null;

        var anchorPoint = view.GetAnchor(anchor);
        if (anchorPoint == null) anchorPoint = view.Root;
        if (anchorPoint == null) return null;

        var stageCamera = Current?.StageCamera;
        var hudCam = HudCamera;
        // When both use the same camera, the anchor can be used directly because no projection is
        // needed.
        if (stageCamera == null || hudCam == null || stageCamera == hudCam)
        {
            return anchorPoint;
        }

        return BattleHudAnchorProjector.ProxyFor(anchorPoint, stageCamera, hudCam);
    }

    /// <summary>
    /// Screen position of a unit's anchor, projected through the stage camera.
    /// Null when the unit has no view.
    /// </summary>
    public static Vector2? ScreenPoint(BattleUnit unit, BattleAnchor anchor)
    {
        var view = ViewFor(unit);
        if (view == null)
        {
            return null;
        }

        var anchorPoint = view.GetAnchor(anchor);
        if (anchorPoint == null) anchorPoint = view.Root;
        return ScreenPointOf(anchorPoint);
    }

    public static Vector2 ScreenPointOf(Transform stageTransform)
    {
        var cam = Current?.StageCamera;
        // When there is no stage camera, the HUD camera projects the point; when there is no
        // camera at all the result is (0,0), not null.
        if (cam == null) cam = HudCamera;
        if (cam == null || stageTransform == null) return Vector2.zero;

        return cam.WorldToScreenPoint(stageTransform.position);
    }
}
