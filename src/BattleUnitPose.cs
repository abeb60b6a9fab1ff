/*
 * Picks an animation name for a battle unit: first from its state, then, for a living unit outside
 * the victory screen, from a Lua hook whose non-empty answer replaces it.
 */
using System;
using System.Collections;
using UnityEngine;

public static class BattleUnitPose
{
	public static string FromState(BattleUnit unit)
	{
		if (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing)
		{
			return "victory";
		}
		if (unit.CurrHP < 1f)
		{
			return "dead";
		}
		bool flag = BattleController.Instance.isActionInProgress && BattleController.Instance.currentUnit == unit;
		// Charging shows a ready or casting pose unless the unit is the one currently acting;
		// other action types fall through to the checks below.
		if (unit.IsCharging && !flag)
		{
			switch (unit.PendingCharge.Source.Type)
			{
			case ActionType.CombatArt:
				return "ready";
			case ActionType.Spell:
				return "casting";
			}
		}
		if (unit.isCritical())
		{
			return "kneel";
		}
		if (unit.IsDefending)
		{
			return "defend";
		}
		return "idle";
	}

	public static IEnumerator Resolve(BattleUnit unit, Action<string> result)
	{
		string anim = FromState(unit);
		if ((BattleView.Instance == null || !BattleView.Instance.IsVictoryScreenShowing) && unit.CurrHP > 0f)
		{
			bool done = false;
			string hookAnim = null;
			yield return LuaHookDispatcher.WhatAnimationShouldIBe(unit, delegate(string r)
			{
				hookAnim = r;
				done = true;
			});
			// The hook may answer later, so the coroutine waits for its callback before reading
			// the result.
			yield return new WaitUntil(() => done);
			if (!string.IsNullOrEmpty(hookAnim))
			{
				anim = hookAnim;
			}
		}
		// Death overrides the hook, e.g. a unit at 0.5 HP still runs the hook but ends up "dead".
		if (unit.CurrHP < 1f)
		{
			anim = "dead";
		}
		result(anim);
	}
}
