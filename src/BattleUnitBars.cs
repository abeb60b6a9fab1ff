using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BattleUnitBars
{
	private readonly BattleUnit unit;

	private readonly Transform hpFill;

	private readonly Transform mpFill;

	private readonly Transform rpFill;

	private readonly Transform cpFill;

	private readonly TMP_Text hpValueText;

	private readonly TMP_Text mpValueText;

	private readonly TMP_Text rpValueText;

	private readonly TMP_Text rpInfoText;

	private readonly SpriteFiller rpFiller;

	private readonly SpriteFiller cpFiller;

	private readonly SpriteFiller hpFiller;

	private readonly UnityEngine.Object[] parts;

	private readonly float rpMax;

	private const float barLerpDuration = 0.2f;

	private float hpBarRatio;

	public BattleUnit Unit => unit;

	public BattleUnitBars(BattleUnit unit, Transform hpFill, Transform mpFill, Transform rpFill, Transform cpFill, TMP_Text hpValueText, TMP_Text mpValueText, TMP_Text rpValueText, TMP_Text rpInfoText)
	{
		this.unit = unit;
		rpMax = MasterSettings.Instance.internalSettings.readinessMax;
		this.hpFill = hpFill;
		this.rpFill = rpFill;
		this.mpFill = mpFill;
		// With no separate charge bar, the charge display shares the readiness bar's transform and
		// filler.
		this.cpFill = ((cpFill != null) ? cpFill : rpFill);
		this.hpValueText = hpValueText;
		this.mpValueText = mpValueText;
		this.rpValueText = rpValueText;
		this.rpInfoText = rpInfoText;
		rpFiller = ((rpFill != null) ? rpFill.GetComponent<SpriteFiller>() : null);
		cpFiller = ((this.cpFill != null) ? this.cpFill.GetComponent<SpriteFiller>() : rpFiller);
		hpFiller = ((hpFill != null) ? hpFill.GetComponent<SpriteFiller>() : null);
		// Start the smoothed HP ratio at the real value so the first frame does not animate up
		// from zero.
		hpBarRatio = ((unit != null && unit.MaxHP > 0f) ? (unit.CurrHP / unit.MaxHP) : 0f);
		List<UnityEngine.Object> list = new List<UnityEngine.Object>();
		// Only non-null parts are kept, so AnyPartDestroyed reports Unity objects destroyed later
		// and not ones that were never assigned.
		UnityEngine.Object[] array = new UnityEngine.Object[8] { hpFill, mpFill, rpFill, this.cpFill, hpValueText, mpValueText, rpValueText, rpInfoText };
		foreach (UnityEngine.Object @object in array)
		{
			if (@object != null)
			{
				list.Add(@object);
			}
		}
		parts = list.ToArray();
		// Fill the bars at once so they are correct before the first Tick.
		UpdateBars(Time.deltaTime);
	}

	private bool AnyPartDestroyed()
	{
		for (int i = 0; i < parts.Length; i++)
		{
			if (parts[i] == null)
			{
				return true;
			}
		}
		return false;
	}

	public void Tick(float deltaTime)
	{
		// Stops updating once the unit leaves battle or any UI part has been destroyed, so no
		// destroyed object is touched.
		if (unit != null && !unit.IsRemovedFromBattle && !AnyPartDestroyed())
		{
			UpdateBars(deltaTime);
		}
	}

	private void UpdateBars(float deltaTime)
	{
		// Fraction of the 0.2 s smoothing window covered this frame. For example, a 0.05 s frame
		// lerps 25% of the way to the target, and at or above 0.2 s it snaps.
		float lerpValue = deltaTime / 0.2f;
		UpdateHpBar(lerpValue);
		UpdateRpBar();
		UpdateMpBar(lerpValue);
		UpdateChargeBars();
	}

	private void SetRpBarColor(Color color)
	{
		if (rpFill == null)
		{
			return;
		}
		SpriteRenderer component = rpFill.GetComponent<SpriteRenderer>();
		if (component != null)
		{
			component.color = color;
			return;
		}
		Image component2 = rpFill.GetComponent<Image>();
		if (component2 != null)
		{
			component2.color = color;
		}
	}

	private void SetCpBarColor(Color color)
	{
		Transform transform = ((cpFill != null) ? cpFill : rpFill);
		if (transform == null)
		{
			return;
		}
		SpriteRenderer component = transform.GetComponent<SpriteRenderer>();
		if (component != null)
		{
			component.color = color;
			return;
		}
		Image component2 = transform.GetComponent<Image>();
		if (component2 != null)
		{
			component2.color = color;
		}
	}

	/// <summary>
	/// The ratio is clamped to 0..1. A SpriteFiller takes priority, otherwise the transform's X
	/// scale is used.
	/// </summary>
	private static void SetBarFill(Transform barFill, SpriteFiller filler, float ratio)
	{
		ratio = Mathf.Clamp01(ratio);
		if (filler != null)
		{
			filler.SetFill(ratio);
		}
		else if (barFill != null)
		{
			barFill.localScale = new Vector3(ratio, 1f, 1f);
		}
	}

	/// <summary>
	/// Gives the share of a crowd-control status still left on an enemy, measured in readiness
	/// ticks. It caches the starting duration in the status's battle variables so later calls
	/// compare against the same total.
	/// </summary>
	private float CalculateCrowdControlBarRatio(StatusInstance status, int displayedTurns)
	{
		if (!unit.IsEnemy || status == null)
		{
			return 0f;
		}
		if (MasterSettings.Instance == null)
		{
			return 0f;
		}
		float num = MasterSettings.Instance.internalSettings.readinessMax;
		if (num <= 0f)
		{
			return 0f;
		}
		// Remaining turns come from the status when it has them, and otherwise from the turn count
		// shown on screen.
		float num2 = ((!status.RemainingTurns.HasValue) ? ((float)Mathf.Max(displayedTurns, 0)) : ((float)Mathf.Max(status.RemainingTurns.Value, 0)));
		float num3 = num2;
		if (status.battleVariables.TryGetValue("duration_initial", out var value) && value.Type == DataType.Number)
		{
			num3 = (float)value.Number;
		}
		else
		{
			if (status.persistentVariables.TryGetValue("initial_turns", out var value2) && value2.Type == DataType.Number)
			{
				num3 = (float)value2.Number;
			}
			else if (status.RemainingTurns.HasValue)
			{
				num3 = Mathf.Max(status.RemainingTurns.Value, 0);
			}
			// A non-positive start would make the denominator zero, so it falls back to at least
			// one turn.
			if (num3 <= 0f)
			{
				num3 = Mathf.Max(num2, 1f);
			}
			status.battleVariables["duration_initial"] = DynValue.NewNumber(num3);
		}
		// When the duration has been extended past the cached start, the start is raised so the
		// ratio never goes above 1.
		if (num2 > num3)
		{
			num3 = num2;
			status.battleVariables["duration_initial"] = DynValue.NewNumber(num3);
		}
		float num4 = num3 * num;
		if (num4 <= 0f)
		{
			num4 = Mathf.Max(num2 * num, num);
		}
		status.battleVariables["duration_initial_ticks"] = DynValue.NewNumber(num4);
		float num5 = Mathf.Clamp(unit.Rp, 0f, num);
		// Ticks left equal the remaining turns times readinessMax, minus the readiness already
		// built this turn. For example, with 2 turns, max 100 and Rp 30, that is 170 ticks;
		// against a 3-turn start of 300 ticks the ratio is about 0.57.
		float num6 = num2 * num - num5;
		if (num6 < 0f)
		{
			num6 = 0f;
		}
		if (num4 <= 0f)
		{
			return 0f;
		}
		return Mathf.Clamp01(num6 / num4);
	}

	private void UpdateHpBar(float lerpValue)
	{
		if (hpFill == null || hpValueText == null)
		{
			return;
		}
		float maxHp = UiStatPoll.MaxHp(unit);
		float num = ((maxHp > 0f) ? (unit.CurrHP / maxHp) : 0f);
		// The bar moves toward the target from the last drawn ratio, and the number shows the
		// animated value, not the true HP.
		float num2 = Mathf.Lerp(hpBarRatio, num, lerpValue);
		// Snap when within 0.001, so the lerp does not creep forever.
		if (Mathf.Abs(num2 - num) < 0.001f)
		{
			num2 = num;
		}
		num2 = Mathf.Clamp01(num2);
		SetBarFill(hpFill, hpFiller, num2);
		hpBarRatio = num2;
		float num3 = num2 * maxHp;
		hpValueText.text = Mathf.RoundToInt(num3).ToString();
	}

	private void UpdateRpBar()
	{
		bool flag = false;
		// With instant enemy turns, enemy readiness is hidden: an empty bar and a blank value.
		if (BattleController.Instance != null && MasterSettings.Instance != null && MasterSettings.Instance.gameplayOptions.instantEnemyTurns && unit.IsEnemy)
		{
			flag = true;
		}
		float num;
		int num2;
		if (flag)
		{
			num = 0f;
			num2 = 0;
		}
		else
		{
			// While charging, the readiness bar stays empty and the charge bar shows progress
			// instead.
			num = ((rpMax > 0f && !unit.IsCharging) ? Mathf.Clamp01(unit.Rp / rpMax) : 0f);
			num2 = CalculateReadinessTicksRemaining();
		}
		SetBarFill(rpFill, rpFiller, num);
		if (rpValueText == null)
		{
			return;
		}
		rpValueText.text = num2.ToString();
		if (flag)
		{
			rpValueText.text = "";
		}
	}

	private void UpdateMpBar(float lerpValue)
	{
		if (unit.IsEnemy || mpFill == null || mpValueText == null)
		{
			return;
		}
		// Anything that is not an enemy is treated as a BattlePlayer here.
		BattlePlayer battlePlayer = (BattlePlayer)(object)unit;
		float maxMp = UiStatPoll.MaxMp(battlePlayer);
		float num = ((maxMp > 0f) ? (battlePlayer.CurrMP / maxMp) : 0f);
		// Unlike HP, MP smoothing starts from the bar's current X scale, so it relies on the scale
		// fallback in SetBarFill.
		float num2 = Mathf.Lerp(mpFill.localScale.x, num, lerpValue);
		if (Mathf.Abs(num2 - num) < 0.001f)
		{
			num2 = num;
		}
		SetBarFill(mpFill, null, num2);
		float num3 = num2 * maxMp;
		mpValueText.text = Mathf.RoundToInt(num3).ToString();
	}

	private void UpdateChargeBars()
	{
		if (rpValueText == null || rpInfoText == null)
		{
			return;
		}
		StatusInstance statusInstance = null;
		// Picks the duration-bar status with the most remaining turns. A status with no turn count
		// counts as int.MaxValue, so it wins.
		int num = int.MinValue;
		foreach (StatusInstance item in unit.member.GetAllActiveStatuses())
		{
			if (item.Header.Json.showDurationBar)
			{
				int? remainingTurns = item.RemainingTurns;
				int num2 = (remainingTurns.HasValue ? remainingTurns.GetValueOrDefault() : int.MaxValue);
				if (num2 > num)
				{
					statusInstance = item;
					num = num2;
				}
			}
		}
		// A crowd-control status overrides the readiness display unless the unit is charging. The
		// value text and the charge bar are overwritten here after UpdateRpBar has run.
		if (statusInstance != null && !unit.IsCharging)
		{
			SetRpBarColor(MasterSettings.Instance.colorSettings.ccBarColor);
			SetCpBarColor(MasterSettings.Instance.colorSettings.combatArtBarColor);
			rpValueText.color = MasterSettings.Instance.colorSettings.ccTextColor;
			rpInfoText.color = MasterSettings.Instance.colorSettings.ccTextColorOpaque;
			int? remainingTurns = statusInstance.RemainingTurns;
			// A status with no turn count shows 0.
			int num3 = Mathf.RoundToInt(remainingTurns.GetValueOrDefault());
			rpValueText.text = num3.ToString();
			rpInfoText.text = statusInstance.Header.Json.displayName;
			float ratio = (unit.IsEnemy ? CalculateCrowdControlBarRatio(statusInstance, num3) : 0f);
			SetBarFill((cpFill != null) ? cpFill : rpFill, cpFiller ?? rpFiller, ratio);
			return;
		}
		SetRpBarColor(MasterSettings.Instance.colorSettings.rpBarColor);
		rpInfoText.color = MasterSettings.Instance.colorSettings.rpTextColorOpaque;
		rpValueText.color = MasterSettings.Instance.colorSettings.rpTextColor;
		ActionInstance pendingCharge = unit.PendingCharge;
		bool flag = ShouldDisplayTickValues();
		if (!unit.IsCharging || pendingCharge == null)
		{
			rpInfoText.text = "";
			bool flag2 = false;
			if (BattleController.Instance != null && MasterSettings.Instance != null && MasterSettings.Instance.gameplayOptions.instantEnemyTurns && unit.IsEnemy)
			{
				flag2 = true;
			}
			// Shows ticks left to full readiness when tick values are on, and otherwise the raw
			// readiness floored at 0.
			int num4 = (flag ? CalculateReadinessTicksRemaining() : Mathf.Max(0, Mathf.FloorToInt(unit.Rp)));
			rpValueText.text = num4.ToString();
			if (flag2)
			{
				rpValueText.text = "";
			}
			if (cpFill != rpFill)
			{
				SetBarFill((cpFill != null) ? cpFill : rpFill, cpFiller ?? rpFiller, 0f);
				SetCpBarColor(MasterSettings.Instance.colorSettings.combatArtBarColor);
			}
		}
		else
		{
			Color color = ((pendingCharge.Type == ActionType.Spell) ? MasterSettings.Instance.colorSettings.spellBarColor : MasterSettings.Instance.colorSettings.combatArtBarColor);
			rpValueText.color = ((pendingCharge.Type == ActionType.Spell) ? MasterSettings.Instance.colorSettings.spellTextColor : MasterSettings.Instance.colorSettings.combatArtTextColor);
			rpInfoText.color = ((pendingCharge.Type == ActionType.Spell) ? MasterSettings.Instance.colorSettings.spellTextColor : MasterSettings.Instance.colorSettings.combatArtTextColor);
			SetCpBarColor(color);
			float num5 = UiStatPoll.ChargeTime(pendingCharge);
			float num6 = Mathf.Max(num5 - unit.Cp, 0f);
			// The charge bar empties as charge points build. For example, a charge time of 50 with
			// Cp 20 gives a ratio of 0.6 and 30 left.
			float ratio2 = ((num5 > 0f) ? Mathf.Clamp01((num5 - unit.Cp) / num5) : 0f);
			SetBarFill((cpFill != null) ? cpFill : rpFill, cpFiller ?? rpFiller, ratio2);
			rpInfoText.text = pendingCharge.GetDisplayName();
			if (flag)
			{
				float speed = UiStatPoll.ChargeSpeed(unit, pendingCharge);
				rpValueText.text = CalculateTickCost(num6, speed).ToString();
			}
			else
			{
				rpValueText.text = Mathf.RoundToInt(num6).ToString();
			}
		}
	}

	private int CalculateReadinessTicksRemaining()
	{
		if (MasterSettings.Instance == null || unit == null)
		{
			return 0;
		}
		float remainingAmount = Mathf.Max(rpMax - unit.Rp, 0f);
		float speed = UiStatPoll.Speed(unit);
		return CalculateTickCost(remainingAmount, speed);
	}

	private static bool ShouldDisplayTickValues()
	{
		// Tick values are shown by default when the settings are not available.
		return MasterSettings.Instance?.gameplayOptions?.showTickValues ?? true;
	}

	/// <summary>
	/// Rounds up, so any partial tick counts as a whole one. Zero or negative speed falls back to
	/// the raw amount. For example, 25 left at speed 10 gives 3.
	/// </summary>
	private static int CalculateTickCost(float remainingAmount, float speed)
	{
		if (remainingAmount <= 0f)
		{
			return 0;
		}
		if (speed <= 0f)
		{
			return Mathf.CeilToInt(remainingAmount);
		}
		return Mathf.CeilToInt(remainingAmount / speed);
	}
}
