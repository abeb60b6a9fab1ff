using System;
using System.Collections.Generic;
using UnityEngine;

public static class BattleUnitHover
{
	public static BattleUnit Current { get; private set; }

	public static bool IsCorpseSelectable()
	{
		BattleController instance = BattleController.Instance;
		// True only during target selection for an action whose targeting allows dead units.
		return instance != null && instance.IsTargetSelecting && instance.currentAction != null && (instance.currentAction.Targeting == TargetingRule.AllyIncludingDead || instance.currentAction.Targeting == TargetingRule.AlliesIncludingDead || instance.currentAction.Targeting == TargetingRule.OptionalIncludingDead || instance.currentAction.Targeting == TargetingRule.OtherIncludingDeadAllies);
	}

	/// <summary>
	/// The status panel can be locked only during a player unit's own turn, while no target is
	/// being chosen, no action is running and the turn is not ending.
	/// </summary>
	public static bool CanLockStatusDisplay()
	{
		BattleController instance = BattleController.Instance;
		if (instance == null)
		{
			return false;
		}
		if (!instance.battleInProgress || instance.isEndingTurn)
		{
			return false;
		}
		if (!instance.isTakingTurn || instance.IsTargetSelecting || instance.isActionInProgress)
		{
			return false;
		}
		if (instance.currentUnit == null || instance.currentUnit.IsEnemy)
		{
			return false;
		}
		return true;
	}

	public static void Hover(BattleUnit unit)
	{
		// All hover feedback is ignored while the victory screen shows.
		if (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing)
		{
			return;
		}
		BattleEffectIconHoverTarget.ClearActiveHover();
		Current = unit;
		Highlight(unit);
		// Outside target selection, the cursor navigator is moved onto this unit without an arrow,
		// so mouse hover and cursor stay in step.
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
		BattleController instance = BattleController.Instance;
		// Dead units, with CurrHP below 1, can be confirmed only when the current action allows
		// targeting corpses.
		if (instance.IsTargetSelecting && instance.currentAction != null && (!(unit.CurrHP < 1f) || IsCorpseSelectable()) && BattleTargeting.IsSelectable(unit))
		{
			instance.targetSelectorUI?.ConfirmSelection(unit);
		}
	}

	public static void ToggleStatusDisplay(BattleUnit unit, bool requireLockable)
	{
		UnitStatusDisplay orFindInstance = UnitStatusDisplay.GetOrFindInstance();
		if (!(orFindInstance == null) && unit != null)
		{
			// While locked, clicking the locked unit unlocks the panel, and clicking another unit
			// moves the lock to that unit.
			if (orFindInstance.IsLocked)
			{
				if (orFindInstance.CurrentUnit == unit)
				{
					orFindInstance.Unlock();
				}
				else
				{
					orFindInstance.Lock(unit, true);
				}
			}
			else if (!requireLockable || CanLockStatusDisplay())
			{
				// While unlocked, clicking the unit already shown hides the panel, and any other
				// click shows that unit.
				if (orFindInstance.IsVisible && orFindInstance.CurrentUnit == unit)
				{
					orFindInstance.ShowForUnit(null);
				}
				else
				{
					orFindInstance.ShowForUnit(unit);
				}
			}
		}
	}

	private static void Highlight(BattleUnit unit, bool ignoreTargetSelector = false)
	{
		IBattleUnitView battleUnitView = BattleStage.ViewFor(unit);
		// A locked status panel freezes hover highlighting.
		if (battleUnitView == null || (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked))
		{
			return;
		}
		BattleController instance = BattleController.Instance;
		// Highlighting is allowed only during a player unit's turn. When no controller exists,
		// this check is skipped.
		if (instance != null && (!instance.isTakingTurn || instance.currentUnit == null || instance.currentUnit.IsEnemy))
		{
			return;
		}
		if (unit.CurrHP < 1f && !IsCorpseSelectable())
		{
			return;
		}
		BattleView.Instance?.GetLowerEntry(unit)?.OnHovered();
		// Outside target selection, hovering an enemy shows its charging action's description, or
		// its name when it has none, or else the enemy's own description.
		if (!BattleController.Instance.IsTargetSelecting && unit.IsEnemy)
		{
			string text = null;
			if (unit.IsCharging && unit.PendingCharge != null)
			{
				text = unit.PendingCharge.GetDescription();
				if (string.IsNullOrEmpty(text))
				{
					text = unit.PendingCharge.GetDisplayName();
				}
			}
			else if (unit is BattleEnemy battleEnemy && battleEnemy.enemyMember != null && battleEnemy.enemyMember.enemyHeader != null)
			{
				text = battleEnemy.enemyMember.enemyHeader.Json.description;
			}
			if (!string.IsNullOrEmpty(text))
			{
				InfoBoxController.Instance?.SetHoverMessage(text);
			}
		}
		battleUnitView.SetHoverTint(on: true);
		battleUnitView.SetHoverRaise(raised: true);
		if (!ignoreTargetSelector && BattleController.Instance.IsTargetSelecting)
		{
			BattleController.Instance.targetSelectorUI?.OnHovered(unit);
			BattleView.Instance?.ClearAllTurnEntryHoverTints();
			List<TurnEntry> turnEntriesFor = BattleView.Instance?.GetTurnEntriesFor(unit);
			if (turnEntriesFor != null)
			{
				foreach (TurnEntry item in turnEntriesFor)
				{
					item.EnableHoverTint();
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
				ForecastEvent nextForecastForUnit = BattleController.Instance?.GetNextForecastForUnit(unit, 20);
				BattleFingersManager.Instance.ClearAllFingers();
				if (nextForecastForUnit != null && nextForecastForUnit.Action != null && nextForecastForUnit.IsChargeCompletion)
				{
					ShowIntentFingers(nextForecastForUnit.Action);
				}
			}
			BattleView.Instance?.ClearAllTurnEntryHoverTints();
			List<TurnEntry> turnEntriesFor2 = BattleView.Instance?.GetTurnEntriesFor(unit);
			if (turnEntriesFor2 != null)
			{
				foreach (TurnEntry item2 in turnEntriesFor2)
				{
					item2.EnableHoverTint();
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
		// Hover tint and raise are cleared only for units that could have been highlighted. Dead
		// units are skipped unless corpses are selectable.
		if (!(unit.CurrHP < 1f) || IsCorpseSelectable())
		{
			battleUnitView.SetHoverTint(on: false);
			if (!BattleController.Instance.IsTargetSelecting && unit.IsEnemy)
			{
				InfoBoxController.Instance?.ClearHoverMessage();
			}
			battleUnitView.SetHoverRaise(raised: false);
			if (!ignoreTargetSelector && BattleController.Instance.IsTargetSelecting)
			{
				BattleFingersManager.Instance.ClearAllFingers();
				// During target selection, leaving the unit puts back the normal forecast, which
				// hover may have replaced with a preview.
				BattleController.Instance.RestoreNormalForecast();
				BattleView.Instance?.ClearAllTurnEntryHoverTints();
				List<TurnEntry> turnEntriesFor = BattleView.Instance?.GetTurnEntriesFor(unit);
				if (turnEntriesFor != null)
				{
					foreach (TurnEntry item in turnEntriesFor)
					{
						item.DisableHoverTint();
					}
				}
			}
			else
			{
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
				List<TurnEntry> turnEntriesFor2 = BattleView.Instance?.GetTurnEntriesFor(unit);
				if (turnEntriesFor2 != null)
				{
					foreach (TurnEntry item2 in turnEntriesFor2)
					{
						item2.DisableHoverTint();
					}
				}
			}
		}
	}

	public static void ShowIntentFingers(ActionInstance action)
	{
		float? num = MasterSettings.Instance?.internalSettings?.intentWiggleAmplitude;
		// Falls back to an amplitude of 0.05 and a speed of 10 when no settings are available. The
		// wiggle lasts indefinitely.
		float value = (num.HasValue ? num.GetValueOrDefault() : 0.05f);
		num = MasterSettings.Instance?.internalSettings?.intentWiggleSpeed;
		float value2 = (num.HasValue ? num.GetValueOrDefault() : 10f);
		float infinity = float.PositiveInfinity;
		// Enemy casters get the enemy intent color, and others keep the default finger color.
		Color? color = ((action.caster != null && action.caster.IsEnemy) ? new Color?(BattleFingersManager.EnemyIntentColor) : ((Color?)null));
		foreach (BattleUnit target in action.targets)
		{
			Transform transform = BattleStage.HudAnchor(target, BattleAnchor.Finger);
			if (!(transform == null))
			{
				BattleFingersManager.Instance.ShowFinger(transform, null, twoHands: true, pointerSide: false, action, placeOnLeft: false, string.Empty, color)?.StartWiggle(value, value2, infinity);
			}
		}
	}
}
