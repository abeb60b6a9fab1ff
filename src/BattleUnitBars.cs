/*
 * Drives one battle unit's HP, MP, readiness and charge bars, along with their number and label
 * texts. The constructor captures the transforms and texts, lets the charge bar fall back to the
 * readiness bar when none is given, and runs one update straight away. Tick repeats that update
 * only while the unit is still in battle and no captured part has been destroyed. Each update
 * eases HP and MP toward their targets and sets the readiness fill. UpdateChargeBars then runs
 * last and rewrites the readiness text and colors, so its output wins whenever both write the same
 * text.
 */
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

	/// <summary>
	/// Read once from settings in the constructor and reused for every readiness fill and tick
	/// count.
	/// </summary>
	private readonly float rpMax;

	private const float barLerpDuration = 0.2f;

	/// <summary>
	/// The HP fraction currently drawn, kept between frames so the bar can ease toward the real
	/// value; the MP bar instead reads its current fill back from the transform's x scale.
	/// </summary>
	private float hpBarRatio;

	public BattleUnit Unit => unit;

	public BattleUnitBars(BattleUnit unit, Transform hpFill, Transform mpFill, Transform rpFill, Transform cpFill, TMP_Text hpValueText, TMP_Text mpValueText, TMP_Text rpValueText, TMP_Text rpInfoText)
	{
		this.unit = unit;
		rpMax = MasterSettings.Instance.internalSettings.readinessMax;
		this.hpFill = hpFill;
		this.rpFill = rpFill;
		this.mpFill = mpFill;
		// With no separate charge bar, charge progress and status durations are drawn on the
		// readiness bar itself.
		this.cpFill = ((cpFill != null) ? cpFill : rpFill);
		this.hpValueText = hpValueText;
		this.mpValueText = mpValueText;
		this.rpValueText = rpValueText;
		this.rpInfoText = rpInfoText;
		rpFiller = ((rpFill != null) ? rpFill.GetComponent<SpriteFiller>() : null);
		// If both fills are null, this falls back to rpFiller, which is then also null, so
		// SetBarFill does nothing for the charge bar.
		cpFiller = ((this.cpFill != null) ? this.cpFill.GetComponent<SpriteFiller>() : rpFiller);
		hpFiller = ((hpFill != null) ? hpFill.GetComponent<SpriteFiller>() : null);
		// Starts the drawn HP at the current fraction, so the first frames do not animate the bar
		// up from empty.
		hpBarRatio = ((unit != null && unit.MaxHP > 0f) ? (unit.CurrHP / unit.MaxHP) : 0f);
		List<UnityEngine.Object> keptParts = new List<UnityEngine.Object>();
		// Only the parts that existed at construction are kept, so a later null in the array means
		// Unity destroyed that object rather than it never being assigned.
		UnityEngine.Object[] candidateParts = new UnityEngine.Object[8] { hpFill, mpFill, rpFill, this.cpFill, hpValueText, mpValueText, rpValueText, rpInfoText };
		foreach (UnityEngine.Object part in candidateParts)
		{
			if (part != null)
			{
				keptParts.Add(part);
			}
		}
		parts = keptParts.ToArray();
		UpdateBars(Time.deltaTime);
	}

	/// <summary>
	/// Unity's overloaded == makes a destroyed object compare equal to null, which is what this
	/// check relies on.
	/// </summary>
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
		// Once the unit leaves battle or any bar object is gone, the bars freeze at their last
		// drawn values.
		if (unit != null && !unit.IsRemovedFromBattle && !AnyPartDestroyed())
		{
			UpdateBars(deltaTime);
		}
	}

	private void UpdateBars(float deltaTime)
	{
		// Turns frame time into a lerp step against the 0.2 second ease time, e.g. 0.05 s gives
		// 0.25, so each frame closes a quarter of the remaining gap; Mathf.Lerp clamps the step to
		// 1, so frames of 0.2 s or longer snap straight to the target.
		float lerpValue = deltaTime / 0.2f;
		UpdateHpBar(lerpValue);
		UpdateRpBar();
		UpdateMpBar(lerpValue);
		UpdateChargeBars();
	}

	/// <summary>
	/// Colors the readiness fill through its SpriteRenderer if it has one, and through its UI Image
	/// otherwise.
	/// </summary>
	private void SetRpBarColor(Color color)
	{
		if (rpFill == null)
		{
			return;
		}
		SpriteRenderer spriteRenderer = rpFill.GetComponent<SpriteRenderer>();
		if (spriteRenderer != null)
		{
			spriteRenderer.color = color;
			return;
		}
		Image image = rpFill.GetComponent<Image>();
		if (image != null)
		{
			image.color = color;
		}
	}

	private void SetCpBarColor(Color color)
	{
		Transform chargeFill = ((cpFill != null) ? cpFill : rpFill);
		if (chargeFill == null)
		{
			return;
		}
		SpriteRenderer spriteRenderer = chargeFill.GetComponent<SpriteRenderer>();
		if (spriteRenderer != null)
		{
			spriteRenderer.color = color;
			return;
		}
		Image image = chargeFill.GetComponent<Image>();
		if (image != null)
		{
			image.color = color;
		}
	}

	/// <summary>
	/// Prefers the SpriteFiller when present; otherwise the bar is shown by scaling the transform's
	/// x axis, with the ratio first clamped to 0..1.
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
	/// Gives the fraction of an enemy's status duration still left, measured in readiness ticks so
	/// the bar drains smoothly within a turn. Trace with readinessMax 100, 2 turns remaining, 3
	/// initial turns and Rp 40: ticksLeft = 200 - 40 = 160 and initialTicks = 300, so the result is
	/// about 0.53. Players and null statuses get 0.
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
		float readinessMax = MasterSettings.Instance.internalSettings.readinessMax;
		if (readinessMax <= 0f)
		{
			return 0f;
		}
		// When the status has no turn count, the turn number already shown on screen is used
		// instead, floored at 0.
		float remainingTurns = ((!status.RemainingTurns.HasValue) ? ((float)Mathf.Max(displayedTurns, 0)) : ((float)Mathf.Max(status.RemainingTurns.Value, 0)));
		float initialTurns = remainingTurns;
		// The starting duration is cached in battleVariables. On the first call it is taken from
		// the persistent initial_turns value, then from the current remaining turns, and finally
		// from at least 1 turn when those give 0 or less.
		if (status.battleVariables.TryGetValue("duration_initial", out var cachedInitialTurns) && cachedInitialTurns.Type == DataType.Number)
		{
			initialTurns = (float)cachedInitialTurns.Number;
		}
		else
		{
			if (status.persistentVariables.TryGetValue("initial_turns", out var storedInitialTurns) && storedInitialTurns.Type == DataType.Number)
			{
				initialTurns = (float)storedInitialTurns.Number;
			}
			else if (status.RemainingTurns.HasValue)
			{
				initialTurns = Mathf.Max(status.RemainingTurns.Value, 0);
			}
			if (initialTurns <= 0f)
			{
				initialTurns = Mathf.Max(remainingTurns, 1f);
			}
			status.battleVariables["duration_initial"] = DynValue.NewNumber(initialTurns);
		}
		// If the status was extended past its recorded start, the start is raised to match so the
		// ratio never exceeds 1.
		if (remainingTurns > initialTurns)
		{
			initialTurns = remainingTurns;
			status.battleVariables["duration_initial"] = DynValue.NewNumber(initialTurns);
		}
		float initialTicks = initialTurns * readinessMax;
		if (initialTicks <= 0f)
		{
			initialTicks = Mathf.Max(remainingTurns * readinessMax, readinessMax);
		}
		status.battleVariables["duration_initial_ticks"] = DynValue.NewNumber(initialTicks);
		// Readiness the enemy has already built counts as ticks spent, so the bar shrinks between
		// turn changes as well as at them.
		float builtRp = Mathf.Clamp(unit.Rp, 0f, readinessMax);
		float ticksLeft = remainingTurns * readinessMax - builtRp;
		if (ticksLeft < 0f)
		{
			ticksLeft = 0f;
		}
		if (initialTicks <= 0f)
		{
			return 0f;
		}
		return Mathf.Clamp01(ticksLeft / initialTicks);
	}

	/// <summary>
	/// Does nothing unless both the fill and the number text exist.
	/// </summary>
	private void UpdateHpBar(float lerpValue)
	{
		if (hpFill == null || hpValueText == null)
		{
			return;
		}
		float maxHp = UiStatPoll.MaxHp(unit);
		float targetRatio = ((maxHp > 0f) ? (unit.CurrHP / maxHp) : 0f);
		// Eases from the drawn ratio toward the target and snaps once within 0.001, so the bar
		// settles exactly. The number shows the eased value, e.g. a max of 80 and a drawn ratio of
		// 0.5 give "40" even if HP already changed.
		float shownRatio = Mathf.Lerp(hpBarRatio, targetRatio, lerpValue);
		if (Mathf.Abs(shownRatio - targetRatio) < 0.001f)
		{
			shownRatio = targetRatio;
		}
		shownRatio = Mathf.Clamp01(shownRatio);
		SetBarFill(hpFill, hpFiller, shownRatio);
		hpBarRatio = shownRatio;
		float shownHp = shownRatio * maxHp;
		hpValueText.text = Mathf.RoundToInt(shownHp).ToString();
	}

	private void UpdateRpBar()
	{
		// With instant enemy turns turned on, enemy readiness is hidden: the bar is empty and the
		// text is blank.
		bool hideEnemyReadiness = false;
		if (BattleController.Instance != null && MasterSettings.Instance != null && MasterSettings.Instance.gameplayOptions.instantEnemyTurns && unit.IsEnemy)
		{
			hideEnemyReadiness = true;
		}
		float fill;
		int ticks;
		if (hideEnemyReadiness)
		{
			fill = 0f;
			ticks = 0;
		}
		else
		{
			// A unit that is charging shows an empty readiness bar, since that bar is then used
			// for charge progress.
			fill = ((rpMax > 0f && !unit.IsCharging) ? Mathf.Clamp01(unit.Rp / rpMax) : 0f);
			ticks = CalculateReadinessTicksRemaining();
		}
		SetBarFill(rpFill, rpFiller, fill);
		if (rpValueText == null)
		{
			return;
		}
		// This text is normally overwritten later in the same update by UpdateChargeBars; it only
		// stays when rpInfoText is missing.
		rpValueText.text = ticks.ToString();
		if (hideEnemyReadiness)
		{
			rpValueText.text = "";
		}
	}

	private void UpdateMpBar(float lerpValue)
	{
		// Enemies never show MP. Every other unit is cast to BattlePlayer.
		if (unit.IsEnemy || mpFill == null || mpValueText == null)
		{
			return;
		}
		BattlePlayer battlePlayer = (BattlePlayer)(object)unit;
		float maxMp = UiStatPoll.MaxMp(battlePlayer);
		float targetRatio = ((maxMp > 0f) ? (battlePlayer.CurrMP / maxMp) : 0f);
		float shownRatio = Mathf.Lerp(mpFill.localScale.x, targetRatio, lerpValue);
		if (Mathf.Abs(shownRatio - targetRatio) < 0.001f)
		{
			shownRatio = targetRatio;
		}
		// Passes no filler, so the MP bar is always drawn by x scale, which is also where the next
		// frame reads its starting value from.
		SetBarFill(mpFill, null, shownRatio);
		float shownMp = shownRatio * maxMp;
		mpValueText.text = Mathf.RoundToInt(shownMp).ToString();
	}

	/// <summary>
	/// Needs both the value text and the info text; without them the charge and status display is
	/// skipped entirely.
	/// </summary>
	private void UpdateChargeBars()
	{
		if (rpValueText == null || rpInfoText == null)
		{
			return;
		}
		StatusInstance statusInstance = null;
		// Picks, among statuses flagged to show a duration bar, the one with the most turns left.
		// A status with no turn count counts as int.MaxValue, so it wins, and on a tie the first
		// one found is kept.
		int mostTurns = int.MinValue;
		foreach (StatusInstance status in unit.member.GetAllActiveStatuses())
		{
			if (status.Header.Json.showDurationBar)
			{
				int? remainingTurns = status.RemainingTurns;
				int turns = (remainingTurns.HasValue ? remainingTurns.GetValueOrDefault() : int.MaxValue);
				if (turns > mostTurns)
				{
					statusInstance = status;
					mostTurns = turns;
				}
			}
		}
		// A duration-bar status takes over the readiness display unless the unit is charging, in
		// which case charge progress is shown instead.
		if (statusInstance != null && !unit.IsCharging)
		{
			SetRpBarColor(MasterSettings.Instance.colorSettings.ccBarColor);
			SetCpBarColor(MasterSettings.Instance.colorSettings.combatArtBarColor);
			rpValueText.color = MasterSettings.Instance.colorSettings.ccTextColor;
			rpInfoText.color = MasterSettings.Instance.colorSettings.ccTextColorOpaque;
			int? remainingTurns = statusInstance.RemainingTurns;
			// A status with no turn count shows 0 here.
			int shownTurns = Mathf.RoundToInt(remainingTurns.GetValueOrDefault());
			rpValueText.text = shownTurns.ToString();
			rpInfoText.text = statusInstance.Header.Json.displayName;
			// Only enemies get a draining duration bar; for players the shared bar is emptied.
			float ratio = (unit.IsEnemy ? CalculateCrowdControlBarRatio(statusInstance, shownTurns) : 0f);
			SetBarFill((cpFill != null) ? cpFill : rpFill, cpFiller ?? rpFiller, ratio);
			return;
		}
		SetRpBarColor(MasterSettings.Instance.colorSettings.rpBarColor);
		rpInfoText.color = MasterSettings.Instance.colorSettings.rpTextColorOpaque;
		rpValueText.color = MasterSettings.Instance.colorSettings.rpTextColor;
		ActionInstance pendingCharge = unit.PendingCharge;
		bool showTickValues = ShouldDisplayTickValues();
		if (!unit.IsCharging || pendingCharge == null)
		{
			rpInfoText.text = "";
			bool hideEnemyReadiness = false;
			if (BattleController.Instance != null && MasterSettings.Instance != null && MasterSettings.Instance.gameplayOptions.instantEnemyTurns && unit.IsEnemy)
			{
				hideEnemyReadiness = true;
			}
			// Shows either the ticks until the unit is ready or the whole readiness points built
			// so far, depending on the tick-values option.
			int shownReadiness = (showTickValues ? CalculateReadinessTicksRemaining() : Mathf.Max(0, Mathf.FloorToInt(unit.Rp)));
			rpValueText.text = shownReadiness.ToString();
			if (hideEnemyReadiness)
			{
				rpValueText.text = "";
			}
			// When a separate charge bar exists, it is emptied while the unit is not charging;
			// when the bar is shared, the readiness fill set earlier is left alone.
			if (cpFill != rpFill)
			{
				SetBarFill((cpFill != null) ? cpFill : rpFill, cpFiller ?? rpFiller, 0f);
				SetCpBarColor(MasterSettings.Instance.colorSettings.combatArtBarColor);
			}
		}
		else
		{
			// Spells use the spell colors; every other action type uses the combat-art colors.
			Color color = ((pendingCharge.Type == ActionType.Spell) ? MasterSettings.Instance.colorSettings.spellBarColor : MasterSettings.Instance.colorSettings.combatArtBarColor);
			rpValueText.color = ((pendingCharge.Type == ActionType.Spell) ? MasterSettings.Instance.colorSettings.spellTextColor : MasterSettings.Instance.colorSettings.combatArtTextColor);
			rpInfoText.color = ((pendingCharge.Type == ActionType.Spell) ? MasterSettings.Instance.colorSettings.spellTextColor : MasterSettings.Instance.colorSettings.combatArtTextColor);
			SetCpBarColor(color);
			float chargeTime = UiStatPoll.ChargeTime(pendingCharge);
			float chargeLeft = Mathf.Max(chargeTime - unit.Cp, 0f);
			// The bar drains as charge builds, e.g. a charge time of 50 with Cp 20 leaves 30 and a
			// ratio of 0.6.
			float chargeRatio = ((chargeTime > 0f) ? Mathf.Clamp01((chargeTime - unit.Cp) / chargeTime) : 0f);
			SetBarFill((cpFill != null) ? cpFill : rpFill, cpFiller ?? rpFiller, chargeRatio);
			rpInfoText.text = pendingCharge.GetDisplayName();
			if (showTickValues)
			{
				float speed = UiStatPoll.ChargeSpeed(unit, pendingCharge);
				// Converts the remaining charge into ticks at the unit's charge speed, e.g. 30
				// left at speed 8 rounds up to 4.
				rpValueText.text = CalculateTickCost(chargeLeft, speed).ToString();
			}
			else
			{
				rpValueText.text = Mathf.RoundToInt(chargeLeft).ToString();
			}
		}
	}

	/// <summary>
	/// Ticks until readiness is full at the unit's current speed; 0 when settings or the unit are
	/// missing.
	/// </summary>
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
		// Tick values are shown when the settings or the gameplay options are absent.
		return MasterSettings.Instance?.gameplayOptions?.showTickValues ?? true;
	}

	/// <summary>
	/// Rounds up so a partial tick counts as a whole one, e.g. 25 at speed 10 gives 3. A speed of
	/// zero or less falls back to the raw amount, and nothing remaining gives 0.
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
