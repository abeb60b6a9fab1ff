/*
 * Keeps the units one target selection may pick, moves the hover onto one of them and passes a
 * confirmed pick to the callbacks given to Begin. Until Begin runs, and again after End,
 * IsSelecting is false and hover and confirm calls are ignored. Each accepted hover asks
 * BattleController for its current action, previews that action's forecast, then redraws fingers
 * on the units Aimed derives from the action's targeting rule. ClearCallbacks drops the callbacks
 * apart from End.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The target cursor of one target selection: it holds the units that may be picked, reports the
/// unit under the cursor, and hands the confirmed one back to the controller. While a unit is
/// under it, every unit the action would hit gets a finger and the turn list previews the action.
/// </summary>
public class ActorTargetSelector : MonoBehaviour
{
    /// <summary>
    /// Begin copies the caller's units into this list, so later changes to the caller's list do not
    /// change what may be picked.
    /// </summary>
    private readonly List<BattleUnit> candidates = new List<BattleUnit>();
    private Action<BattleUnit> onHover;
    private Action<BattleUnit> onConfirm;

    public bool IsSelecting { get; private set; }
    public BattleUnit CurrentHoveredUnit { get; private set; }

    public void Begin(List<BattleUnit> candidates, Action<BattleUnit> onHover, Action<BattleUnit> onConfirm)
    {
        this.candidates.Clear();
        this.candidates.AddRange(candidates);
        this.onHover = onHover;
        this.onConfirm = onConfirm;
        // With the hover cleared, RefreshCurrentHover does nothing until the first OnHovered or
        // SelectIndex of the new selection.
        CurrentHoveredUnit = null;
        IsSelecting = true;
    }

    public void SelectIndex(int index)
    {
        // An index outside the list is ignored instead of throwing; with 3 candidates,
        // SelectIndex(3) or SelectIndex(-1) does nothing.
        if (index >= 0 && index < candidates.Count)
            OnHovered(candidates[index]);
    }

    public void OnHovered(BattleUnit unit)
    {
        // Null units, units outside the candidates and hovers when no selection is running are
        // dropped, so the hover callback and the aim only ever see pickable units.
        if (!IsSelecting || unit == null || !candidates.Contains(unit)) return;
        CurrentHoveredUnit = unit;
        ShowAim(unit);
        onHover?.Invoke(unit);
    }

    /// <summary>Redraws the aim for the unit under the cursor, e.g. after the multi-target toggle.</summary>
    public void RefreshCurrentHover()
    {
        // Running OnHovered again rereads the action's multi-target toggle, so the fingers follow
        // it.
        if (IsSelecting && CurrentHoveredUnit != null)
            OnHovered(CurrentHoveredUnit);
    }

    public void ConfirmSelection(BattleUnit unit)
    {
        // Confirming leaves IsSelecting true; the selection lasts until End is called.
        if (!IsSelecting || unit == null || !candidates.Contains(unit)) return;
        CurrentHoveredUnit = unit;
        onConfirm?.Invoke(unit);
    }

    public void End()
    {
        IsSelecting = false;
        CurrentHoveredUnit = null;
        candidates.Clear();
    }

    public void ClearCallbacks()
    {
        onHover = null;
        onConfirm = null;
    }

    private void ShowAim(BattleUnit hovered)
    {
        var controller = BattleController.Instance;
        var action = controller != null ? controller.currentAction : null;
        if (action == null) return;
        controller.PreviewForecastWithAction(action);

        var fingers = BattleFingersManager.Instance;
        if (fingers == null) return;
        // Fingers are cleared first so the previous hover's fingers do not stay up.
        fingers.ClearAllFingers();
        foreach (var unit in Aimed(hovered, action))
        {
            // The hovered unit gets no finger of its own here, only the other units the action
            // would also hit.
            if (unit == hovered) continue;
            var anchor = BattleStage.HudAnchor(unit, BattleAnchor.Finger);
            if (anchor != null) fingers.ShowFinger(anchor);
        }
    }

    /// <summary>The units a confirm on the hovered unit would hit (random rules: the pool drawn from).</summary>
    private IEnumerable<BattleUnit> Aimed(BattleUnit hovered, ActionInstance action)
    {
        var rule = action.Targeting;
        bool toggled = action.IsMultiTargetToggled;
        // The living candidates on the hovered unit's side, the pool most rules below narrow.
        var side = candidates.Where(u => u.IsEnemy == hovered.IsEnemy && u.IsAlive());
        switch (rule)
        {
            case TargetingRule.Allies:
            case TargetingRule.Enemies:
            case TargetingRule.Faction:
            case TargetingRule.RandomAlly:
            case TargetingRule.RandomEnemy:
            case TargetingRule.RandomFaction:
                return side;
            case TargetingRule.AlliesOther:
            case TargetingRule.RandomAllyOther:
            case TargetingRule.AllAlliesExceptSelf:
                return side.Where(u => u != action.caster);
            case TargetingRule.AlliesIncludingDead:
                return candidates.Where(u => u.IsEnemy == hovered.IsEnemy);
            case TargetingRule.EntireRow:
                // EntireRow keeps the living same-side units whose Position.Column matches the
                // hovered unit's.
                return side.Where(u => u.Position.Column == hovered.Position.Column);
            case TargetingRule.AllFrontRow:
            case TargetingRule.FrontRowFaction:
                return hovered.IsEnemy
                    ? BattleTargeting.FrontRowEnemiesSelectable(candidates, candidates.OfType<BattleEnemy>().ToList())
                    : BattleTargeting.FrontRowAlliesSelectable(candidates);
            case TargetingRule.All:
            case TargetingRule.RandomAny:
                return candidates.Where(u => u.IsAlive());
            case TargetingRule.OptionalAlly:
            case TargetingRule.OptionalEnemy:
            case TargetingRule.OptionalAny:
            case TargetingRule.SingleAllyOrSelf:
            case TargetingRule.SingleUnitFrontWalls:
            case TargetingRule.SingleUnitBackWalls:
                // These rules aim only at the hovered unit unless the multi-target toggle is on,
                // when they cover the hovered unit's whole living side.
                return toggled ? side : new[] { hovered };
            case TargetingRule.OptionalIncludingDead:
                // With the toggle on, every non-enemy candidate is aimed at, dead or alive,
                // whichever side is hovered.
                return toggled ? candidates.Where(u => !u.IsEnemy) : new[] { hovered };
            default:
                return new[] { hovered };
        }
    }
}
