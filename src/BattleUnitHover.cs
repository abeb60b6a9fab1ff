/*
 * Handles pointer hover, target confirmation and status-panel toggling for battle units through
 * static state. Hover records the unit in Current and calls Highlight, which tints and raises the
 * unit's view, posts an enemy's description, and then either passes the hover to the target
 * selector or lights the unit's turn-order entries or intent fingers. Unhover clears Current only
 * if it still holds that unit, then undoes the highlight. The WithoutTarget variants only tint and
 * raise the unit and skip the target-selector and turn-order work. While the status display is
 * locked, highlighting and unhighlighting do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class BattleUnitHover
{
	/// <summary>
	/// The unit most recently hovered; it is cleared only when that same unit is unhovered.
	/// </summary>
	public static BattleUnit Current { get; private set; }

	/// <summary>
	/// True only while choosing targets for an action whose targeting rule allows dead units.
	/// </summary>
	public static bool IsCorpseSelectable()
	{
		BattleController controller = BattleController.Instance;
		return controller != null && controller.IsTargetSelecting && controller.currentAction != null && (controller.currentAction.Targeting == TargetingRule.AllyIncludingDead || controller.currentAction.Targeting == TargetingRule.AlliesIncludingDead || controller.currentAction.Targeting == TargetingRule.OptionalIncludingDead || controller.currentAction.Targeting == TargetingRule.OtherIncludingDeadAllies);
	}

	/// <summary>
	/// Allows locking only during a player unit's own turn, while no targeting, action or end of
	/// turn is in progress.
	/// </summary>
	public static bool CanLockStatusDisplay()
	{
		BattleController controller = BattleController.Instance;
		if (controller == null)
		{
			return false;
		}
		if (!controller.battleInProgress || controller.isEndingTurn)
		{
			return false;
		}
		if (!controller.isTakingTurn || controller.IsTargetSelecting || controller.isActionInProgress)
		{
			return false;
		}
		if (controller.currentUnit == null || controller.currentUnit.IsEnemy)
		{
			return false;
		}
		return true;
	}

	public static void Hover(BattleUnit unit)
	{
		if (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing)
		{
			return;
		}
		// Drops any effect-icon hover first, so the unit hover replaces it.
		BattleEffectIconHoverTarget.ClearActiveHover();
		Current = unit;
		Highlight(unit);
		// Outside target selection, the cursor navigator is moved onto the unit's view without
		// showing its arrow.
		if (!BattleController.Instance.IsTargetSelecting)
		{
			IHoverTarget hoverTarget = BattleStage.ViewFor(unit);
			if (hoverTarget != null)
			{
				BattleView.Instance?.CursorNavigator?.ForceHover(hoverTarget, showArrow: false);
			}
		}
	}

	public static void Unhover(BattleUnit unit)
	{
		if (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing)
		{
			return;
		}
		if (Current == unit)
		{
			Current = null;
		}
		Unhighlight(unit);
	}

	public static void HighlightWithoutTarget(BattleUnit unit)
	{
		Highlight(unit, ignoreTargetSelector: true);
	}

	public static void UnhighlightWithoutTarget(BattleUnit unit)
	{
		Unhighlight(unit, ignoreTargetSelector: true);
	}

	public static void ConfirmTarget(BattleUnit unit)
	{
		BattleController controller = BattleController.Instance;
		// Units below 1 HP count as dead and can be confirmed only when the current rule accepts
		// dead units; the unit must also pass BattleTargeting.IsSelectable.
		if (controller.IsTargetSelecting && controller.currentAction != null && (!(unit.CurrHP < 1f) || IsCorpseSelectable()) && BattleTargeting.IsSelectable(unit))
		{
			controller.targetSelectorUI?.ConfirmSelection(unit);
		}
	}

	/// <summary>
	/// When locked, choosing the locked unit again unlocks the panel and choosing another unit
	/// moves the lock to it. When unlocked, the call toggles the panel for the unit, and
	/// requireLockable limits this to moments when CanLockStatusDisplay holds.
	/// </summary>
	public static void ToggleStatusDisplay(BattleUnit unit, bool requireLockable)
	{
		UnitStatusDisplay statusDisplay = UnitStatusDisplay.GetOrFindInstance();
		if (!(statusDisplay == null) && unit != null)
		{
			if (statusDisplay.IsLocked)
			{
				if (statusDisplay.CurrentUnit == unit)
				{
					statusDisplay.Unlock();
				}
				else
				{
					statusDisplay.Lock(unit, true);
				}
			}
			else if (!requireLockable || CanLockStatusDisplay())
			{
				if (statusDisplay.IsVisible && statusDisplay.CurrentUnit == unit)
				{
					statusDisplay.ShowForUnit(null);
				}
				else
				{
					statusDisplay.ShowForUnit(unit);
				}
			}
		}
	}

	private static void Highlight(BattleUnit unit, bool ignoreTargetSelector = false)
	{
		IBattleUnitView battleUnitView = BattleStage.ViewFor(unit);
		if (battleUnitView == null || (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked))
		{
			return;
		}
		BattleController controller = BattleController.Instance;
		// With a controller present, nothing is highlighted unless a player unit is taking its
		// turn.
		if (controller != null && (!controller.isTakingTurn || controller.currentUnit == null || controller.currentUnit.IsEnemy))
		{
			return;
		}
		if (unit.CurrHP < 1f && !IsCorpseSelectable())
		{
			return;
		}
		BattleView.Instance?.GetLowerEntry(unit)?.OnHovered();
		if (!BattleController.Instance.IsTargetSelecting && unit.IsEnemy)
		{
			string hoverMessage = null;
			// A charging enemy shows its pending action's description, or the action's name when
			// the description is empty; otherwise the enemy's own description is shown.
			if (unit.IsCharging && unit.PendingCharge != null)
			{
				hoverMessage = unit.PendingCharge.GetDescription();
				if (string.IsNullOrEmpty(hoverMessage))
				{
					hoverMessage = unit.PendingCharge.GetDisplayName();
				}
			}
			else if (unit is BattleEnemy battleEnemy && battleEnemy.enemyMember != null && battleEnemy.enemyMember.enemyHeader != null)
			{
				hoverMessage = battleEnemy.enemyMember.enemyHeader.Json.description;
			}
			if (!string.IsNullOrEmpty(hoverMessage))
			{
				InfoBoxController.Instance?.SetHoverMessage(hoverMessage);
			}
		}
		battleUnitView.SetHoverTint(on: true);
		battleUnitView.SetHoverRaise(raised: true);
		// During target selection the selector is told of the hover, and only this unit's turn
		// entries keep the hover tint.
		if (!ignoreTargetSelector && BattleController.Instance.IsTargetSelecting)
		{
			BattleController.Instance.targetSelectorUI?.OnHovered(unit);
			BattleView.Instance?.ClearAllTurnEntryHoverTints();
			List<TurnEntry> turnEntriesFor = BattleView.Instance?.GetTurnEntriesFor(unit);
			if (turnEntriesFor != null)
			{
				foreach (TurnEntry entry in turnEntriesFor)
				{
					entry.EnableHoverTint();
				}
			}
		}
		else if (!ignoreTargetSelector && !BattleController.Instance.IsTargetSelecting)
		{
			TurnEntry firstTurnEntryFor = BattleView.Instance?.GetFirstTurnEntryFor(unit);
			if (firstTurnEntryFor != null)
			{
				firstTurnEntryFor.OnHovered();
			}
			else
			{
				// A unit with no entry in the turn order shows intent fingers instead, but only
				// when its next forecast event finishes a charge; fingers are cleared either way.
				ForecastEvent nextForecastForUnit = BattleController.Instance?.GetNextForecastForUnit(unit, 20);
				BattleFingersManager.Instance.ClearAllFingers();
				if (nextForecastForUnit != null && nextForecastForUnit.Action != null && nextForecastForUnit.IsChargeCompletion)
				{
					ShowIntentFingers(nextForecastForUnit.Action);
				}
			}
			BattleView.Instance?.ClearAllTurnEntryHoverTints();
			List<TurnEntry> turnEntriesFor = BattleView.Instance?.GetTurnEntriesFor(unit);
			if (turnEntriesFor != null)
			{
				foreach (TurnEntry entry in turnEntriesFor)
				{
					entry.EnableHoverTint();
				}
			}
		}
	}

	private static void Unhighlight(BattleUnit unit, bool ignoreTargetSelector = false)
	{
		IBattleUnitView battleUnitView = BattleStage.ViewFor(unit);
		if (battleUnitView == null || (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked))
		{
			return;
		}
		BattleView.Instance?.GetLowerEntry(unit)?.OnUnhovered();
		// Dead units that cannot be selected were never highlighted, so their tint, raise and
		// hover message are left alone.
		if (!(unit.CurrHP < 1f) || IsCorpseSelectable())
		{
			battleUnitView.SetHoverTint(on: false);
			if (!BattleController.Instance.IsTargetSelecting && unit.IsEnemy)
			{
				InfoBoxController.Instance?.ClearHoverMessage();
			}
			battleUnitView.SetHoverRaise(raised: false);
			// Leaving a target during selection clears fingers and restores the normal forecast
			// before removing the turn-entry tints.
			if (!ignoreTargetSelector && BattleController.Instance.IsTargetSelecting)
			{
				BattleFingersManager.Instance.ClearAllFingers();
				BattleController.Instance.RestoreNormalForecast();
				BattleView.Instance?.ClearAllTurnEntryHoverTints();
				List<TurnEntry> turnEntriesFor = BattleView.Instance?.GetTurnEntriesFor(unit);
				if (turnEntriesFor != null)
				{
					foreach (TurnEntry entry in turnEntriesFor)
					{
						entry.DisableHoverTint();
					}
				}
			}
			else
			{
				// Only the WithoutTarget call gets this far and stops here, having undone just the
				// tint and the raise.
				if (ignoreTargetSelector || BattleController.Instance.IsTargetSelecting)
				{
					return;
				}
				TurnEntry firstTurnEntryFor = BattleView.Instance?.GetFirstTurnEntryFor(unit);
				if (firstTurnEntryFor != null)
				{
					firstTurnEntryFor.OnUnhovered();
				}
				else
				{
					BattleFingersManager.Instance.ClearAllFingers();
				}
				List<TurnEntry> turnEntriesFor = BattleView.Instance?.GetTurnEntriesFor(unit);
				if (turnEntriesFor != null)
				{
					foreach (TurnEntry entry in turnEntriesFor)
					{
						entry.DisableHoverTint();
					}
				}
			}
		}
	}

	/// <summary>
	/// Points wiggling fingers at each target of an action; the wiggle amplitude and speed fall
	/// back to 0.05 and 10 when not set, and the wiggle never times out. Only an enemy caster gets
	/// the enemy intent color.
	/// </summary>
	public static void ShowIntentFingers(ActionInstance action)
	{
		float? configured = MasterSettings.Instance?.internalSettings?.intentWiggleAmplitude;
		float amplitude = (configured.HasValue ? configured.GetValueOrDefault() : 0.05f);
		configured = MasterSettings.Instance?.internalSettings?.intentWiggleSpeed;
		float speed = (configured.HasValue ? configured.GetValueOrDefault() : 10f);
		float duration = float.PositiveInfinity;
		Color? color = ((action.caster != null && action.caster.IsEnemy) ? new Color?(BattleFingersManager.EnemyIntentColor) : ((Color?)null));
		foreach (BattleUnit target in action.targets)
		{
			Transform fingerAnchor = BattleStage.HudAnchor(target, BattleAnchor.Finger);
			// Targets without a finger anchor are skipped.
			if (!(fingerAnchor == null))
			{
				BattleFingersManager.Instance.ShowFinger(fingerAnchor, null, twoHands: true, pointerSide: false, action, placeOnLeft: false, string.Empty, color)?.StartWiggle(amplitude, speed, duration);
			}
		}
	}
}
