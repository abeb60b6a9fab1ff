/*
 * Drives the battle screen's interface: the lower HUD lists of party and enemy entries, the
 * turn-order strip, the turn pointer and markers, the command menus, floating combat numbers and
 * the victory screen. BuildHud or AddUnitHud creates each unit's lower entry through
 * CreateHudForUnit, which registers its bars in unitBars; Update then ticks those bars every
 * frame. The turn pipeline calls OnTurnBegin, OnPlayerTurnBegin, OnActionBegin and OnTurnEnd to
 * move the pointer, markers and menus. OnVictory hides the battle UI and fills the victory panel.
 * It then starts coroutines for each member's XP/JP bar fill and the staggered loot reveal. While
 * the panel is up, Update keeps its continue button selected and listens for Confirm.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class BattleView : MonoBehaviour
{
	#region Fields

	[Header(header: "Scene References")]
	[SerializeField] private Transform lowerEnemyUI;
	[SerializeField] private Transform lowerPartyUI;
	[SerializeField] private Transform commandMenu;
	[SerializeField] private Transform commandListMenu;
	[SerializeField] private Transform underEnemyContainer;
	[SerializeField] private BattleFingersManager battleFingers;
	/// <summary>
	/// Fixed pool of turn-order slots, refilled in place by UpdateTurnList rather than created per
	/// turn.
	/// </summary>
	[SerializeField] private GameObject[] turnEntries;
	[SerializeField] private Transform pointer;
	[SerializeField] private Transform screenUIContainer;

	/// <summary>
	/// Keyed by the real unit, never a preview copy, because GetLowerEntry always resolves
	/// UnpreviewedUnit before looking up.
	/// </summary>
	readonly Dictionary<BattleUnit, LowerEntryUI> lowerEntries = new();
	/// <summary>
	/// Every HUD bar set created so far, advanced each frame by Update.
	/// </summary>
	readonly List<BattleUnitBars> unitBars = new();

	[Header(header: "Prefabs")]
	[SerializeField] private GameObject lowerPartyEntry;
	[SerializeField] private GameObject lowerEnemyEntry;
	[SerializeField] private GameObject emptyEnemyEntry;

	private bool _victoryScreenShowing;

	public int TurnEntryCount => turnEntries?.Length ?? 0;

	public bool IsVictoryScreenShowing => _victoryScreenShowing;
	public BattleFingersManager BattleFingers => battleFingers;

	[Header("Victory UI")]
	[SerializeField] private Transform victoryPanel;
	[SerializeField] private Transform victoryPlayerEntryContainer;  // party list
	[SerializeField] private Transform victoryItemEntryContainer;    // bag/item list
	[SerializeField] private VictoryPartyEntry victoryPlayerEntryPrefab;
	[SerializeField] private GameObject victoryItemEntryPrefab;      // item entry prefab
	[SerializeField] private TextMeshProUGUI headerExpText;
	[SerializeField] private TextMeshProUGUI headerJpText;
	[SerializeField] private TextMeshProUGUI headerGoldText;
	[SerializeField] private GameObject victoryContinueButton;
	[SerializeField] private UnityEngine.UI.Image victoryGradientImage;
	/// <summary>
	/// Spawned loot rows, kept so OnVictory can destroy them before rebuilding the list.
	/// </summary>
	List<GameObject> _victoryItemEntries = new();
	/// <summary>
	/// Spawned party rows, cleared the same way as the loot rows.
	/// </summary>
	List<VictoryPartyEntry> _victoryEntries = new();

	// ── Loot-reveal pacing ──────────────────────────────────────────────
	// Tuning knobs for the staggered victory-screen item reveal. Standard
	// drops pop near-instantly; rare ones wait an extra beat first.
	Coroutine _victoryRevealRoutine;
	const float LootRevealStagger   = 0.18f;
	const float LootRevealPop       = 0.22f;
	const float RareRevealExtraDelay = 0.45f;
	const float BASE_CHUNK_DURATION = 1f;

	/// <summary>
	/// Material taken from the gradient image in Awake and recolored by ApplyColors.
	/// </summary>
	Material victoryGradientMat;
	BattleCursorNavigator cursorNavigator;
	public BattleCursorNavigator CursorNavigator => cursorNavigator;

	/// <summary>
	/// Party unit currently lit by HighlightMemberForLevelUp, so ClearLevelUpHighlight knows which
	/// marker to switch off.
	/// </summary>
	BattlePlayer levelUpUnit;

	#endregion

	#region Properties

	/// <summary>
	/// Reads "showing" as the menu's CanvasGroup being interactable; a menu with no CanvasGroup
	/// always counts as hidden.
	/// </summary>
	public bool IsCommandMenuShowing =>
		(commandMenu != null) &&
		(commandMenu.GetComponent<CanvasGroup>()?.interactable ?? false);

	public bool IsCommandListMenuShowing =>
		(commandListMenu != null) &&
		(commandListMenu.GetComponent<CanvasGroup>()?.interactable ?? false);

	public Transform CommandMenuRoot => commandMenu;
	public Transform CommandListMenuRoot => commandListMenu;

	#endregion

	void Awake()
	{
		// Only the first BattleView stays alive; a later copy destroys its own GameObject and
		// returns before touching Instance or any UI.
		if (Instance != null && Instance != this)
		{
			Destroy(obj: this.gameObject);
			return;
		}
		Instance = this;

		// Tell the battle-stage facade which camera is rendering the bar
		// canvases, so the upper nameplate bars can project into them. Resolved
		// once — the canvas camera never changes mid-fight.
		var hudCanvas = commandMenu != null
			? commandMenu.GetComponentInParent<Canvas>()?.rootCanvas
			: null;
		// Left null when no command menu or parent canvas is found.
		BattleStage.HudCamera = hudCanvas != null ? hudCanvas.worldCamera : null;

		cursorNavigator = GetComponent<BattleCursorNavigator>();
		// Adds a cursor navigator when none is attached, so CursorNavigator is never null after
		// Awake.
		if (cursorNavigator == null)
		{
			cursorNavigator = this.gameObject.AddComponent<BattleCursorNavigator>();
		}

		if (victoryGradientImage != null)
		{
			victoryGradientMat = victoryGradientImage.material;
		}

		// Must run after the material is cached above, since ApplyColors only recolors a cached
		// material.
		ApplyColors();
		if (HandheldUi.Active)
		{
			var handheldHud = gameObject.AddComponent<HandheldBattleHud>();
			handheldHud.Bind(
				screenUIContainer as RectTransform,
				lowerEnemyUI as RectTransform,
				lowerPartyUI as RectTransform);
		}
		// Starts the screen UI collapsed to zero scale; ShowScreenUI later grows it through its
		// SmoothScaler.
		HideScreenUIInstant();
	}

	public static BattleView Instance { get; private set; }

	/// <summary>Re-applies <see cref="ColorSettings"/> to the cached victory-screen
	/// gradient material.</summary>
	public void ApplyColors()
	{
		// Without master settings or their color block, nothing is recolored.
		if (MasterSettings.Instance == null || MasterSettings.Instance.colorSettings == null)
		{
			return;
		}

		ColorSettings colors = MasterSettings.Instance.colorSettings;

		if (victoryGradientMat != null)
		{
			victoryGradientMat.SetColor("_TopColor", colors.topMenuColor);
			victoryGradientMat.SetColor("_BottomColor", colors.bottomMenuColor);
		}
	}

	public void BuildHud(IReadOnlyList<BattleUnit> roster)
	{
		// Party entries are created first, in roster order; enemies are handled separately so they
		// land in grid order.
		foreach (BattleUnit unit in roster)
		{
			if (unit.IsEnemy)
			{
				continue;
			}

			CreateHudForUnit(unit);
		}

		{
			// Walks a 2-column by 3-row enemy grid, column 0 then column 1, each from row 2 down
			// to row 0. That always yields six children: a real entry where an enemy occupies the
			// cell, an empty placeholder otherwise. For example, one enemy at column 1, row 0
			// produces five placeholders followed by its entry as the sixth child.
			for (int col = 0; col < 2; col++)
			{
				for (int row = 2; row >= 0; row--)
				{
					BattleUnit unit = roster.FirstOrDefault(e => e.IsEnemy && e.Position.Row == row && e.Position.Column == col);
					if (unit != null)
					{
						CreateHudForUnit(unit);
						continue;
					}

					Instantiate(emptyEnemyEntry, lowerEnemyUI);
				}
			}
		}
	}

	private void CreateHudForUnit(BattleUnit unit)
	{
		// Builds one lower-HUD entry for a unit, gathers the fill and text parts of its bars,
		// tints them from the color settings, registers them for ticking and links the entry to
		// the unit. A second call for the same unit replaces its dictionary entry but adds another
		// bar set.
		bool isEnemy = unit.IsEnemy;

		GameObject entry = Instantiate(isEnemy ? lowerEnemyEntry : lowerPartyEntry, isEnemy ? lowerEnemyUI : lowerPartyUI);
		ColorSettings style = MasterSettings.Instance.colorSettings;

		Transform hpFill, rpFill, cpFill;
		// Only party entries use the MP parts; for enemies these may be null and are passed on as
		// found.
		Transform mpFill = entry.transform.Find("MP/Fill");
		TMP_Text hpValue, rpValue, rpText;
		TMP_Text mpValue = entry.transform.Find("MP/Value")?.GetComponent<TextMeshProUGUI>();

		if (isEnemy)
		{
			BattleBarWidget mainBar = BattleBarWidget.Find(entry.transform.Find("MainBar"));

			// swapEnemyHpRp puts the unit's own world bars (over its head) in
			// charge of the HP readout, with "MainBar" taking the secondary
			// slot. With the swap off, or without world bars, "MainBar" keeps
			// the HP readout and the world bars take the secondary slot.
			BattleBarWidget worldBars = BattleStage.ViewFor(unit)?.WorldBars;
			bool useWorldBars = MasterSettings.Instance.gameplayOptions.swapEnemyHpRp && worldBars != null;
			BattleBarWidget barSource = useWorldBars ? worldBars : mainBar;
			// The secondary slot is whichever of the two bars did not take the HP readout, and may
			// be null when world bars are absent.
			BattleBarWidget sampleSource = useWorldBars ? mainBar : worldBars;

			// Without world bars, hide the main bar's CP fill and clear its text.
			if ((worldBars == null) && (mainBar != null))
			{
				if (mainBar.CpFill != null) mainBar.CpFill.gameObject.SetActive(false);
				if (mainBar.Text   != null) mainBar.Text.text = string.Empty;
			}

			hpFill    = barSource?.Fill;
			hpValue   = barSource?.Value;
			rpFill    = sampleSource?.Fill;
			cpFill    = sampleSource?.CpFill;
			rpValue   = sampleSource?.Value;
			rpText    = sampleSource?.Text;
		}
		else
		{
			// Party entry prefabs must contain MP/Fill, HP, RP and their Value/Text children,
			// since these lookups are not null-checked.
			mpFill.GetComponent<Image>().color = style.mpBarColor;
			hpFill    = entry.transform.Find("HP/Fill");
			rpFill    = entry.transform.Find("RP/Fill");
			cpFill    = entry.transform.Find("RP/CpFill");
			hpValue   = entry.transform.Find("HP/Value").GetComponent<TMP_Text>();
			rpValue   = entry.transform.Find("RP/Value").GetComponent<TMP_Text>();
			rpText    = entry.transform.Find("RP/Text").GetComponent<TMP_Text>();
		}
		// When no separate combat-art fill exists, the RP fill stands in for it.
		if (cpFill == null)
		{
			cpFill = rpFill;
		}

		entry.transform.Find("Name").GetComponent<TextMeshProUGUI>().text = unit.UnitName;

		TintBar(hpFill, style.hpBarColor);
		TintBar(rpFill, style.rpBarColor);
		// Runs after the RP tint, so when cpFill fell back to rpFill the RP bar ends up in the
		// combat-art color.
		TintBar(cpFill, style.combatArtBarColor);

		if (hpValue != null)    {
			hpValue.color   = style.hpTextColor;
		}

		if (!isEnemy)
		{
			mpValue.color   = style.mpTextColor;
		}

		if (rpValue != null)    {
			rpValue.color   = style.rpTextColor;
		}

		if (rpText != null)    {
			rpText.color    = style.combatArtTextColor;
		}

		unitBars.Add(new BattleUnitBars(unit, hpFill, mpFill, rpFill, cpFill, hpValue, mpValue, rpValue, rpText));

		LowerEntryUI lowerEntry = entry.GetComponent<LowerEntryUI>();
		lowerEntry.Link(unit);
		// Assignment rather than Add, so a repeated unit overwrites instead of throwing.
		lowerEntries[unit] = lowerEntry;
	}

	/// <summary>
	/// Colors whichever renderer the fill uses, a UI Image, a SpriteRenderer or both; a null fill
	/// is ignored.
	/// </summary>
	private static void TintBar(Transform fill, Color color)
	{
		if (fill == null)
		{
			return;
		}

		Image image = fill.GetComponent<Image>();
		if (image != null)
		{
			image.color = color;
		}

		SpriteRenderer sprite = fill.GetComponent<SpriteRenderer>();
		if (sprite != null) sprite.color = color;
	}

	public LowerEntryUI GetLowerEntry(BattleUnit unit)
	{
		// Preview copies of a unit are mapped back to the real unit so they find the same entry.
		if (unit == null)
		{
			return null;
		}
		if (unit.UnpreviewedUnit != null)
		{
			unit = unit.UnpreviewedUnit;
		}
		return lowerEntries.TryGetValue(unit, out LowerEntryUI e) ? e : null;
	}

	public void AddUnitHud(BattleUnit unit)
	{
		// Stays -1 for party units, which are simply appended to the party list.
		int slotIndex = -1;

		if (unit.IsEnemy)
		{
			slotIndex = BattleLayout.GetEnemyGridSlot(unit.Position);
			// The slot's current child, normally a placeholder, is removed first so the new entry
			// can take its index.
			if (slotIndex >= 0 && slotIndex < lowerEnemyUI.childCount)
			{
				Transform placeholder = lowerEnemyUI.GetChild(slotIndex);
				if (placeholder != null)
				{
					DetachAndDestroy(placeholder);
				}
			}
		}

		// The entry is created at the end of the list and then moved into the freed slot.
		CreateHudForUnit(unit);
		LowerEntryUI created = GetLowerEntry(unit);
		if (unit.IsEnemy && slotIndex >= 0 && created != null)
		{
			created.transform.SetSiblingIndex(slotIndex);
		}
	}

	public void RemoveUnitHud(BattleUnit unit)
	{
		// Enemies leave a placeholder so the grid keeps its shape; party entries are only
		// deactivated and stay in the dictionary.
		if (unit.IsEnemy)
		{
			ReplaceEnemyEntryWithPlaceholder(unit);
			return;
		}

		LowerEntryUI entry = GetLowerEntry(unit);
		if (entry != null)
		{
			entry.gameObject.SetActive(false);
		}
	}

	public void InsertEmptyEnemyEntry(int index)
	{
		if (lowerEnemyUI == null || emptyEnemyEntry == null)
		{
			return;
		}

		GameObject placeholder = Instantiate(emptyEnemyEntry, lowerEnemyUI);
		// Clamped against the count after the new placeholder was added, so an index past the end
		// puts it last. With five children plus the new one, index 7 clamps to 5.
		int siblingIndex = Mathf.Clamp(index, 0, lowerEnemyUI.childCount - 1);
		placeholder.transform.SetSiblingIndex(siblingIndex);
	}

	public void ReplaceEnemyEntryWithPlaceholder(BattleUnit unit)
	{
		LowerEntryUI entry = GetLowerEntry(unit);
		if (entry == null)
		{
			return;
		}

		// The old index is read before removal so the placeholder can go back in the same place.
		Transform child = entry.transform;
		int siblingIndex = child.GetSiblingIndex();
		DetachAndDestroy(child);
		InsertEmptyEnemyEntry(siblingIndex);
	}

	private static void DetachAndDestroy(Transform child)
	{
		// Unity destroys objects only at the end of the frame, so unparenting first makes
		// childCount and sibling indices reflect the removal at once.
		child.SetParent(null, false);
		Destroy(child.gameObject);
	}

	public void UpdateEnemyEntryPosition(BattleUnit unit)
	{
		if (unit == null || !unit.IsEnemy)
		{
			return;
		}

		LowerEntryUI entry = GetLowerEntry(unit);
		if (entry == null)
		{
			return;
		}

		int slotIndex = BattleLayout.GetEnemyGridSlot(unit.Position);
		entry.transform.SetSiblingIndex(slotIndex);
	}

	public void HideScreenUIInstant()
	{
		// Without a SmoothScaler the container is left exactly as it is.
		SmoothScaler smoothScaler = screenUIContainer.GetComponent<SmoothScaler>();
		if (smoothScaler == null)
		{
			return;
		}

		smoothScaler.ResetScale();
		screenUIContainer.localScale = Vector3.zero;
		// Input is also cut off, so the collapsed UI cannot receive clicks.
		if (screenUIContainer.TryGetComponent(out CanvasGroup group))
		{
			group.interactable = false;
			group.blocksRaycasts = false;
		}
	}

	public void ShowScreenUI()
	{
		screenUIContainer.GetComponent<SmoothScaler>()?.Show();
	}

	/// <summary>
	/// Returns the first turn slot showing the unit, matched by UnitID after resolving preview
	/// copies on both sides. Empty slots and slots without a forecast unit are skipped.
	/// </summary>
	public TurnEntry GetFirstTurnEntryFor(BattleUnit unit)
	{
		if (unit == null)
		{
			return null;
		}

		if (unit.UnpreviewedUnit != null)
		{
			unit = unit.UnpreviewedUnit;
		}

		foreach (GameObject entryGo in turnEntries)
		{
			TurnEntry e = entryGo.GetComponent<TurnEntry>();
			if (e == null || e.Forecast == null || e.Forecast.Unit == null)
			{
				continue;
			}

			BattleUnit entryUnit = e.Forecast.Unit;
			if (entryUnit.UnpreviewedUnit != null)
			{
				entryUnit = entryUnit.UnpreviewedUnit;
			}

			if (entryUnit.UnitID == unit.UnitID)
			{
				return e;
			}
		}

		return null;
	}

	/// <summary>
	/// Same matching as GetFirstTurnEntryFor, but collects every slot, since a unit can appear more
	/// than once in the turn order; null input gives an empty list.
	/// </summary>
	public List<TurnEntry> GetTurnEntriesFor(BattleUnit unit)
	{
		List<TurnEntry> results = new List<TurnEntry>();
		if (unit == null)
		{
			return results;
		}

		if (unit.UnpreviewedUnit != null)
		{
			unit = unit.UnpreviewedUnit;
		}

		foreach (GameObject entryGo in turnEntries)
		{
			TurnEntry e = entryGo.GetComponent<TurnEntry>();
			if (e == null || e.Forecast == null || e.Forecast.Unit == null)
			{
				continue;
			}

			BattleUnit entryUnit = e.Forecast.Unit;
			if (entryUnit.UnpreviewedUnit != null)
			{
				entryUnit = entryUnit.UnpreviewedUnit;
			}

			if (entryUnit.UnitID == unit.UnitID)
			{
				results.Add(e);
			}
		}

		return results;
	}

	public void ClearAllTurnEntryHoverTints()
	{
		if (turnEntries == null)
		{
			return;
		}

		foreach (GameObject entryGo in turnEntries)
		{
			entryGo.GetComponent<TurnEntry>()?.DisableHoverTint();
		}
	}

	#region Turn Pipeline Events

	public void OnTurnBegin(BattleUnit unit)
	{
		pointer.gameObject.SetActive(true);
		// The pointer is moved to the unit's turn-pointer anchor, or stays where it was if the
		// unit has none.
		pointer.position = GetPredictedPointerAnchorPosition(unit);

		// Only one unit at a time should hold the Turn marker.
		HideAllTurnShadows();
		// Enemies never receive a turn marker, only the pointer.
		if (!unit.IsEnemy)
		{
			BattleStage.ViewFor(unit)?.SetTurnMarker(true);
		}
	}

	private void HideAllTurnShadows()
	{
		// Clears the marker on every view on the stage; without a current stage it does nothing.
		IBattleStage stage = BattleStage.Current;
		if (stage == null) return;
		foreach (IBattleUnitView view in stage.Views)
		{
			view.SetTurnMarker(false);
		}
	}

	/// <summary>XP/JP victory: light the Turn marker + pointer on a party unit.</summary>
	public void HighlightMemberForLevelUp(PartyMember member)
	{
		if (BattleController.Instance == null || member == null)
		{
			return;
		}

		// The party member is matched to its battle unit by reference; members not in battle, or
		// units without a view, are skipped without changing the pointer.
		BattlePlayer unit = BattleController.Instance.playerUnits.FirstOrDefault(p => p.partyMember == member);
		if (unit == null)
		{
			return;
		}

		IBattleUnitView view = BattleStage.ViewFor(unit);
		if (view == null)
		{
			return;
		}

		levelUpUnit = unit;
		pointer.gameObject.SetActive(true);
		pointer.position = GetPredictedPointerAnchorPosition(unit);
		HideAllTurnShadows();
		view.SetTurnMarker(true);
	}

	public void ClearLevelUpHighlight()
	{
		pointer.gameObject.SetActive(false);
		if (levelUpUnit != null)
		{
			BattleStage.ViewFor(levelUpUnit)?.SetTurnMarker(false);
		}
		levelUpUnit = null;
	}

	// ── Victory UI ───────────────────────────────────────────────────────────────────────

	// Per-character reward payloads (paired by member in XP and JP lists)
	public void OnVictory(
		List<(PartyMember member, int gain)> xpAllocations,
		List<(PartyMember member, int gain)> jpAllocations,
		int totalXp, int totalJp, int totalGold,
		List<string> loot)
	{
		// The victory panel is shown and flagged first. Update relies on that flag to start
		// driving the continue button.
		victoryPanel.GetComponent<SmoothScaler>().Show();
		_victoryScreenShowing = true;
		TutorialTips.OnVictoryScreen();

		screenUIContainer.GetComponent<SmoothScaler>().Hide();
		commandMenu.GetComponent<CommandMenu>().Hide();
		commandListMenu.GetComponent<CommandListMenu>().Hide();

		// A reveal still running from an earlier call is stopped before its entries are destroyed
		// below.
		if (_victoryRevealRoutine != null)
		{
			StopCoroutine(_victoryRevealRoutine);
			_victoryRevealRoutine = null;
		}

		// Clear previous entries for idempotency
		foreach (GameObject go in _victoryItemEntries)
		{
			Destroy(go);
		}
		_victoryItemEntries.Clear();
		PopulateVictoryItems(loot);

		foreach (VictoryPartyEntry e in _victoryEntries)
		{
			Destroy(e.gameObject);
		}
		_victoryEntries.Clear();

		// Header shows the battle totals
		headerExpText.text = totalXp.ToString();
		headerJpText.text = totalJp.ToString();

		// When the header gold text is not assigned, it is looked up once by scene object name and
		// cached in the field for later calls.
		if (headerGoldText == null)
		{
			GameObject goldObj = GameObject.Find("GoldValue");
			if (goldObj != null) headerGoldText = goldObj.GetComponentInChildren<TextMeshProUGUI>();
		}
		if (headerGoldText != null)
		{
			headerGoldText.text = totalGold.ToString() + " Gold";
		}

		// Wall-clock length of each member's XP and JP fills, split evenly across that bar's
		// chunks.
		float barOnlyDuration = 2f; 

		foreach ((PartyMember member, int xpGain) in xpAllocations)
		{
			// Match paired JP gain by member reference
			int jpGain = jpAllocations.First(x => x.member == member).gain;

			// Pre-award state (so the bar starts where the member stood before the fight)
			int startExp    = member.Exp - xpGain;
			int startLevel  = LuaLevelingRules.GetLvlForExp(member, startExp);
			int startExpLv  = LuaLevelingRules.GetExpForLevel(member, startLevel);
			int startXpInLv = startExp - startExpLv;
			int xpToNext    = LuaLevelingRules.GetExpForNextLevel(member, startLevel);

			// Same rewind for the current job's points, giving the job level and in-level progress
			// before the award.
			int endJp       = member.currentJob.jobPoints - jpGain;
			int startJobLev = LuaLevelingRules.GetJlvlForJp(member, endJp);
			int startJpLv   = LuaLevelingRules.GetJpForLevel(member, startJobLev);
			int startJpInLv = endJp - startJpLv;
			int jpToNext    = LuaLevelingRules.GetJpForNextLevel(member, startJobLev);

			// Instantiate the entry (no intro animation — going straight to chunk fills)
			VictoryPartyEntry entry = Instantiate(victoryPlayerEntryPrefab, victoryPlayerEntryContainer);
			entry.Initialize(
				member.Name,
				member.currentJob.GetHeader().displayName,
				startLevel,
				startJobLev,
				startXpInLv,
				xpToNext,
				startJpInLv,
				jpToNext
			);
			_victoryEntries.Add(entry);

			// Background animation: XP and JP fill chunk-by-chunk in parallel.
			// totalDuration is the wall-clock each bar type runs (same for every
			// character); finer award steps just mean more, shorter chunks.
			StartCoroutine(PlayEntryGain(entry, member,
				xpGain, jpGain,
				barOnlyDuration,
				startLevel, startXpInLv, xpToNext,
				startJobLev, startJpInLv, jpToNext));
		}

		// Victory poses play on the stage only when a current stage exists.
		BattleStage.Current?.PlayVictoryPoses();

		if (victoryContinueButton != null)
		{
			var btn = victoryContinueButton.GetComponent<UnityEngine.UI.Button>();
			if (btn != null)
			{
				var nav = btn.navigation;
				// Navigation is turned off so directional input cannot move focus off the continue
				// button.
				nav.mode = UnityEngine.UI.Navigation.Mode.None;
				btn.navigation = nav;
			}
			StartCoroutine(SelectVictoryButtonNextFrame());
		}
	}

	/// <summary>
	/// Clearing the flag stops Update from forcing focus onto the button and from reacting to
	/// Confirm.
	/// </summary>
	public void OnVictoryContinueClicked()
	{
		victoryPanel.GetComponent<SmoothScaler>().Hide();
		_victoryScreenShowing = false;
	}

	/// <summary>
	/// One character's whole reward beat: XP and JP (and their level-ups) fill chunk by chunk,
	/// one chunk per level segment, in two parallel streams. <paramref name="totalDuration"/> is
	/// the same wall-clock for every character, so members finish in roughly matched time.
	/// Levels count up along the way and the numbers + bars settle exactly at the finish.
	/// </summary>
	private IEnumerator PlayEntryGain(
		VictoryPartyEntry entry,
		PartyMember member,
		int xpGain,
		int jpGain,
		float totalDuration,
		int startLevel,
		int startXpInLevel,
		int xpToNext,
		int startJobLevel,
		int startJpInLevel,
		int jpToNext)
	{
		// Progress shared by both streams.
		int xpLevel  = startLevel;
		int xpCursor = startXpInLevel;
		int xpNext   = xpToNext;
		int jpLevel  = startJobLevel;
		int jpCursor = startJpInLevel;
		int jpNext   = jpToNext;

		// ── Plan each bar's bite sizes up front ──
		// XP: split gain by within-level headroom (crossing ding resets headroom to next req).
		List<int> xpChunks = new List<int>();
		{
			int remaining = xpGain;
			int cursor = xpCursor;
			int req = xpNext;
			int level = xpLevel;
			while (remaining > 0)
			{
				int take = Mathf.Min(req - cursor, remaining);
				xpChunks.Add(take);
				remaining -= take;
				cursor += take;
				if (cursor >= req)
				{
					level++;
					cursor = 0;
					req = LuaLevelingRules.GetExpForNextLevel(member, level);
				}
			}
		}

		// JP follows the same rule in its own currency.
		List<int> jpChunks = new List<int>();
		{
			int remaining = jpGain;
			int cursor = jpCursor;
			int req = jpNext;
			int level = jpLevel;
			while (remaining > 0)
			{
				int take = Mathf.Min(req - cursor, remaining);
				jpChunks.Add(take);
				remaining -= take;
				cursor += take;
				if (cursor >= req)
				{
					level++;
					cursor = 0;
					req = LuaLevelingRules.GetJpForNextLevel(member, level);
				}
			}
		}

		// A zero gain gives no chunks and a zero duration, so that stream ends at once.
		float xpChunkDur = xpChunks.Count > 0 ? totalDuration / xpChunks.Count : 0f;
		float jpChunkDur = jpChunks.Count > 0 ? totalDuration / jpChunks.Count : 0f;

		bool xpDone = false;
		bool jpDone = false;

		// ── XP stream ─────────────────────────────────────────────────────────────────────────
		IEnumerator RunXpStream()
		{
			int level = xpLevel;
			int req = xpNext;
			for (int i = 0; i < xpChunks.Count; i++)
			{
				int give = xpChunks[i];
				// Waits for the entry's own fill animation of this chunk before advancing the
				// cursor.
				yield return entry.AnimateXpGains(xpCursor, xpCursor + give, req, xpChunkDur);
				xpCursor += give;

				// Cleared → level up, bar snaps to zero, counter repaints.
				if (xpCursor >= req)
				{
					level++;
					xpCursor = 0;
					req = LuaLevelingRules.GetExpForNextLevel(member, level);
					// Repaints the entry at the new level with an empty XP bar, keeping the JP bar
					// at the JP stream's current cursor.
					entry.InitializeWithLV(
						member.Name,
						member.currentJob.GetHeader().displayName,
						level,
						0,
						req,
						jpCursor,
						jpNext);
				}
			}
			xpDone = true;
		}

		// ── JP stream ─────────────────────────────────────────────────────────────────────────
		IEnumerator RunJpStream()
		{
			int level = jpLevel;
			int req = jpNext;
			for (int i = 0; i < jpChunks.Count; i++)
			{
				int give = jpChunks[i];
				yield return entry.AnimateJpGains(jpCursor, jpCursor + give, req, jpChunkDur);
				jpCursor += give;

				if (jpCursor >= req)
				{
					level++;
					jpCursor = 0;
					req = LuaLevelingRules.GetJpForNextLevel(member, level);
					// The job-level repaint mirrors the XP one: empty JP bar at the new job level,
					// XP bar at the XP stream's current cursor.
					entry.InitializeWithJL(
						member.Name,
						member.currentJob.GetHeader().displayName,
						level,
						xpCursor,
						xpNext,
						0,
						req);
				}
			}
			jpDone = true;
		}

		// Run both streams in parallel; wait for both to finish before snapping.
		StartCoroutine(RunXpStream());
		StartCoroutine(RunJpStream());
		yield return new WaitUntil(() => xpDone && jpDone);

		// The final values come from the member's real totals rather than the animated cursors, so
		// the entry always ends on the stored state.
		int finalLevel   = LuaLevelingRules.GetLvlForExp(member, member.Exp);
		int finalJobLevel = LuaLevelingRules.GetJlvlForJp(member, member.currentJob.jobPoints);
		entry.Initialize(
			member.Name,
			member.currentJob.GetHeader().displayName,
			finalLevel,
			finalJobLevel,
			member.Exp - LuaLevelingRules.GetExpForLevel(member, finalLevel),
			LuaLevelingRules.GetExpForNextLevel(member, finalLevel),
			member.currentJob.jobPoints - LuaLevelingRules.GetJpForLevel(member, finalJobLevel),
			LuaLevelingRules.GetJpForNextLevel(member, finalJobLevel));
	}

	private int CountJpChunks(PartyMember member, int xpGain)
	{
		int chunks = 0;
		int level = member.Level;
		int cursor = member.Exp;
		int req = LuaLevelingRules.GetJpForNextLevel(member, level);
		int remaining = xpGain;
		while (remaining > 0)
		{
			chunks++;
			int headroom = req - cursor;
			int take = Mathf.Min(headroom, remaining);
			remaining -= take;
			if (take == headroom)
			{
				level++;
				cursor = 0;
				req = LuaLevelingRules.GetJpForNextLevel(member, level);
			}
			else
			{
				cursor += take;
			}
		}
		return chunks;
	}

	/// <summary>Spawns the loot entries hidden and starts their staggered reveal.</summary>
	public void PopulateVictoryItems(List<string> loot)
	{
		// A null loot list spawns nothing and starts no reveal.
		if (loot == null) return;

		// Pass 1: instantiate every reward item (atlas/icon cost, no animation).
		// Each spawned entry is captured with its rare flag for the staggered
		// reveal pass below.
		var pending = new List<(GameObject entry, CanvasGroup group, bool isRare)>();

		foreach (string dropId in loot)
		{
			bool isRare = LootRoller.IsRareItemId(dropId);
			// Rarity and the NEW tag are decided per drop id; duplicates in the list each get
			// their own row.
			bool isNew = ProfileService.WasDiscoveredThisBattle(dropId);

			GameObject go = CreateVictoryItemEntry(dropId, isRare, isNew);
			if (go == null) continue;

			_victoryItemEntries.Add(go);

			// Start invisible — the reveal pass pops them in one at a time.
			CanvasGroup group = go.GetComponent<CanvasGroup>();
			// A CanvasGroup is added when the prefab lacks one, so every row can be faded.
			if (group == null) group = go.AddComponent<CanvasGroup>();
			group.alpha = 0f;
			// Starting scale of 0.8 matches the lower end of the reveal's scale lerp.
			go.transform.localScale = Vector3.one * 0.8f;
			pending.Add((go, group, isRare));
		}

		// Pass 2: stagger-reveal them. Rare entries get an extra beat before popping.
		if (pending.Count > 0)
		{
			_victoryRevealRoutine = StartCoroutine(RevealVictoryItems(pending));
		}
	}

	private GameObject CreateVictoryItemEntry(string itemId, bool isRare, bool isNew)
	{
		if (string.IsNullOrEmpty(itemId)) return null;

		// Drop ids are "type:id". Anything without a colon is rejected, and parts after the second
		// are ignored.
		string[] split = itemId.Split(':');
		if (split.Length < 2)
		{
			Debug.LogWarning($"Malformed drop id: {itemId}");
			return null;
		}

		string type = split[0];
		string id = split[1];

		ItemJson header = null;
		// Each type is looked up in its own table of the game database. "armor" and "chest" both
		// resolve through GetChest, and unknown types log a warning and spawn nothing.
		switch (type)
		{
			case "consumable":
				header = GameDatabase.Instance.GetConsumable(id)?.Json;
				break;
			case "weapon":
				header = GameDatabase.Instance.GetWeapon(id);
				break;
			case "armor":
			case "chest":
				header = GameDatabase.Instance.GetChest(id);
				break;
			case "offhand":
				header = GameDatabase.Instance.GetOffhand(id);
				break;
			case "relic":
				header = GameDatabase.Instance.GetRelic(id);
				break;
			case "keyitem":
				header = GameDatabase.Instance.GetKeyItem(id);
				break;
			default:
				Debug.LogWarning($"Unknown drop type: {type}");
				return null;
		}

		if (header == null)
		{
			Debug.LogWarning($"No header found for {itemId}");
			return null;
		}

		GameObject go = Instantiate(victoryItemEntryPrefab, victoryItemEntryContainer);
		var nameText = go.transform.Find("Name")?.GetComponent<TMP_Text>();
		if (nameText != null)
		{
			nameText.text = header.displayName;

			if (isRare)
			{
				// Rare names take the color only when its alpha is above zero, so a fully
				// transparent setting leaves the default color.
				Color? rareColor = MasterSettings.Instance?.colorSettings?.jpTextColor;
				if (rareColor.HasValue && rareColor.Value.a > 0f)
					nameText.color = rareColor.Value;
			}

			if (isNew)
			{
				Color? newColor = MasterSettings.Instance?.colorSettings?.pendingSelectionColor;
				// Uses the pending-selection color for the NEW tag when it is set and visible, and
				// otherwise a fixed fallback hex.
				string hex = newColor.HasValue && newColor.Value.a > 0f
					? ColorUtility.ToHtmlStringRGB(newColor.Value)
					: "D9AD40";
				nameText.text = nameText.text + "  <color=#" + hex + "><size=80%>NEW</size></color>";
			}
		}

		// A missing Icon child is passed on as null to ItemIconLibrary.Apply.
		ItemIconLibrary.Apply(go.transform.Find("Icon")?.GetComponent<Image>(), header.iconId);

		return go;
	}

	/// <summary>
	/// Pop each reward item in one at a time, staggered, so the bag
	/// visibly fills instead of snapping all items on at once. Rare
	/// entries pick up an extra pre-pop delay.
	/// </summary>
	private System.Collections.IEnumerator RevealVictoryItems(
		List<(GameObject entry, CanvasGroup group, bool isRare)> pending)
	{
		foreach (var (entry, group, isRare) in pending)
		{
			if (entry == null || group == null) continue;

			// A normal row waits 0.18 s before popping, a rare one 0.18 + 0.45 = 0.63 s. Each pop
			// then runs 0.22 s.
			float preDelay = isRare
				? LootRevealStagger + RareRevealExtraDelay
				: LootRevealStagger;
			yield return new WaitForSeconds(preDelay);

			// If the row or its group was destroyed during the wait, the whole reveal ends rather
			// than moving on to later rows.
			if (entry == null || group == null) yield break;

			// Pop in: alpha 0→1 + scale 0.8→1 over LootRevealPop seconds.
			float t = 0f;
			while (t < LootRevealPop)
			{
				t += Time.deltaTime;
				float k = Mathf.Clamp01(t / LootRevealPop);
				group.alpha = k;
				entry.transform.localScale = Vector3.one * Mathf.Lerp(0.8f, 1f, k);
				yield return null;
			}
			// Snapped to the exact end state, since the last frame's t can stop short of or
			// overshoot LootRevealPop.
			group.alpha = 1f;
			entry.transform.localScale = Vector3.one;
		}

		// Cleared only when the reveal runs to completion; OnVictory clears it itself when it
		// stops the routine.
		_victoryRevealRoutine = null;
	}

	IEnumerator SelectVictoryButtonNextFrame()
	{
		// Waits one frame before selecting, so the button is selected after the panel has started
		// showing. If Confirm is still held at that moment, the button is clicked right away.
		yield return null;
		if (victoryContinueButton != null)
		{
			EventSystem.current?.SetSelectedGameObject(victoryContinueButton);
			if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.Confirm))
			{
				victoryContinueButton.GetComponent<UnityEngine.UI.Button>()?.onClick.Invoke();
			}
		}
	}

	void Update()
	{
		float dt = Time.deltaTime;
		// Advances every registered bar set each frame, whether or not its entry is visible.
		for (int i = 0; i < unitBars.Count; i++)
		{
			unitBars[i].Tick(dt);
		}

		if (IsVictoryScreenShowing && victoryContinueButton != null)
		{
			EventSystem es = EventSystem.current;
			// Focus is reclaimed every frame, so clicks elsewhere cannot leave the continue button
			// unselected.
			if (es != null && es.currentSelectedGameObject != victoryContinueButton)
			{
				es.SetSelectedGameObject(victoryContinueButton);
			}

			if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm))
			{
				victoryContinueButton.GetComponent<UnityEngine.UI.Button>()?.onClick.Invoke();
			}
		}
	}

	/// <summary>Smoothly count both header totals down to zero after a one-second delay.</summary>
	IEnumerator AnimateHeaderTotals(int totalExp, int totalJp, float duration = 0.6f)
	{
		yield return new WaitForSeconds(1f);

		float t = 0f;
		while (t < duration)
		{
			t += Time.deltaTime;
			float p = Mathf.Clamp01(t / duration);
			headerExpText.text = Mathf.CeilToInt(Mathf.Lerp(totalExp, 0, p)).ToString();
			headerJpText.text = Mathf.CeilToInt(Mathf.Lerp(totalJp, 0, p)).ToString();
			yield return null;
		}
		headerExpText.text = "0";
		headerJpText.text = "0";
	}

	public void OnTurnEnd(BattleUnit unit)
	{
		// The pointer is moved to the unit's anchor before it is hidden; with no anchor it keeps
		// its current place.
		pointer.position = GetPredictedPointerAnchorPosition(unit);
		pointer.gameObject.SetActive(false);
		if (unit != null && !unit.IsEnemy)
		{
			BattleStage.ViewFor(unit)?.SetTurnMarker(false);
		}
		commandMenu.GetComponent<CommandMenu>().Hide();
	}

	private Vector3 GetPredictedPointerAnchorPosition(BattleUnit unit)
	{
		// Without an anchor, hold the pointer at its current position.
		Transform anchor = BattleStage.HudAnchor(unit, BattleAnchor.TurnPointer);
		if (anchor == null)
		{
			// With no pointer assigned, the origin is returned.
			return pointer != null ? pointer.position : Vector3.zero;
		}
		// The cast to Vector2 drops the anchor's depth, so the pointer always sits at z = 0.
		return (Vector2)anchor.position;
	}

	public void OnActionBegin(BattleUnit unit)
	{
		// Once an action starts, the pointer is hidden and every turn slot's hover state is
		// cleared.
		pointer.gameObject.SetActive(false);

		foreach (GameObject entryGo in turnEntries)
		{
			TurnEntry entry = entryGo.GetComponent<TurnEntry>();
			entry?.OnUnhovered();
		}
	}

	public void OnPlayerTurnBegin(BattlePlayer player)
	{
		// No command menu opens while the unit status display is locked or the victory screen is
		// up.
		if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked) return;

		if (IsVictoryScreenShowing) return;
		ShowCommandMenu(player, forceFocus: true);
		StartCoroutine(ForceHoverAtTurnBegin());
		TutorialTips.OnBattleInputWindow();
	}

	private IEnumerator ForceHoverAtTurnBegin()
	{
		// Waits one frame so the command menu shown just before is in place. The check also skips
		// when the mouse is over any UI object.
		yield return null;

		if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
		{
			yield break;
		}

		Camera cam = BattleStage.Current?.StageCamera;
		if (cam == null) yield break;

		// Hovers the enemy under the mouse on the stage, if any, so a player who leaves the mouse
		// on an enemy sees it hovered without moving. Enemies with less than 1 HP are ignored.
		Ray ray = cam.ScreenPointToRay(Input.mousePosition);
		if (Physics.Raycast(ray, out RaycastHit hit))
		{
			IBattleUnitView view = hit.collider.GetComponentInParent<IBattleUnitView>();
			if (view != null && view.Unit.IsEnemy && view.Unit.CurrHP >= 1)
			{
				view.OnHovered();
			}
		}
	}

	public void UpdateTurnList(IReadOnlyList<ForecastEvent> forecastEvents, BattleUnit previewedUnit = null)
	{
		// Every slot is refreshed; slots beyond the forecast, or all slots when the forecast is
		// null, get a default ForecastEvent.
		for (int i = 0; i < turnEntries.Length; i++)
		{
			ForecastEvent data = (forecastEvents != null && i < forecastEvents.Count)
				? forecastEvents[i]
				: new ForecastEvent();

			// Set only for a charge-completion event whose unit's UnpreviewedUnit is the previewed
			// unit passed in.
			bool isTargetedChargeComplete =
				previewedUnit != null &&
				data.Unit != null &&
				data.Unit.UnpreviewedUnit == previewedUnit &&
				data.IsChargeCompletion;

			turnEntries[i].GetComponent<TurnEntry>().UpdateTurnEntry(data, isTargetedChargeComplete);
		}
	}
	#endregion

	#region Action Pipeline Events
	public void ShowCombatNumber(BattleUnit unit, int number, BattleController.HitType type, bool isCrit = false)
	{
		// Units without a combat-text anchor get no number.
		Transform anchor = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
		if (anchor == null) return;
		CombatNumberManager.Instance.Show(anchor.position, number, type, isCrit);
	}

	public IEnumerator ShowCombatNumberBlocking(BattleUnit unit, int amount, BattleController.HitType type, bool isCrit = false)
	{
		// BattleView itself is a MonoBehaviour, so its coroutine can be awaited
		// by a caller that wants to sequence combat numbers in order.
		Transform anchor = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
		if (anchor != null) yield return CombatNumberManager.Instance.ShowBlocking(anchor.position, amount, type, isCrit);
	}

	public void ShowCombatNumberText(BattleUnit unit, string message)
	{
		// Raw-message path (e.g. "Miss"), drawn in the miss color.
		Transform anchor = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
		if (anchor == null) return;
		CombatNumberManager.Instance.ShowText(
			anchor.position,
			message,
			MasterSettings.Instance.colorSettings.combatNumberMissColor,
			-1f);
	}

	public IEnumerator ShowCombatNumberTextBlocking(BattleUnit unit, string message)
	{
		// Coroutine-blocking sibling of ShowCombatNumberText, mirroring
		// ShowCombatNumberBlocking — awaited by a caller that wants the
		// miss-text to land before continuing, instead of firing-and-forgetting.
		Transform anchor = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
		if (anchor == null) yield break;
		yield return CombatNumberManager.Instance.ShowTextBlocking(
			anchor.position,
			message,
			MasterSettings.Instance.colorSettings.combatNumberMissColor,
			-1f);
	}

	public IEnumerator ShowCombatNumberTextBlocking(BattleUnit unit, string message, Color color)
	{
		Transform anchor = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
		if (anchor == null) yield break;
		yield return CombatNumberManager.Instance.ShowTextBlocking(anchor.position, message, color, -1f);
	}

	/// <summary>
	/// Like the colored overload, but also passes the caller's display duration through instead of
	/// -1.
	/// </summary>
	public IEnumerator ShowFloatingTextBlocking(BattleUnit unit, string text, Color color, float duration)
	{
		Transform anchor = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
		if (anchor == null) yield break;
		yield return CombatNumberManager.Instance.ShowTextBlocking(anchor.position, text, color, duration);
	}

	public void ShowCommandMenu(BattlePlayer player, bool forceFocus = false)
	{
		// While the victory screen is up, the menu never opens.
		if (IsVictoryScreenShowing) return;
		// The player must have a command-menu anchor; its position is read without a null check.
		commandMenu.position = BattleStage.HudAnchor(player, BattleAnchor.CommandMenu).position;

		// Dev knob: pin the menu's position so it stops tracking the party
		// member as they slide to different spots.
		var its = MasterSettings.Instance?.internalSettings;
		// Only x and y are replaced by the fixed values; z stays at the anchor's depth.
		if (its != null && its.useFixedCommandMenuX)
		{
			Vector3 p = commandMenu.position;
			p.x = its.fixedCommandMenuX;
			p.y = its.fixedCommandMenuY;
			commandMenu.position = p;
		}

		commandMenu.GetComponent<CommandMenu>().Show(player, forceFocus);

		// Opening the menu also moves the turn marker to this player, clearing it from every other
		// view.
		IBattleUnitView view = BattleStage.ViewFor(player);
		if (view != null)
		{
			HideAllTurnShadows();
			view.SetTurnMarker(true);
		}
	}

	public void HideCommandMenu()
	{
		commandMenu.GetComponent<CommandMenu>().Hide();

		// The marker is cleared from the controller's current unit only when that unit belongs to
		// the party.
		BattleUnit currentUnit = BattleController.Instance?.currentUnit;
		if (currentUnit != null && !currentUnit.IsEnemy)
		{
			BattleStage.ViewFor(currentUnit)?.SetTurnMarker(false);
		}
	}

	// Optional preselectId restores the highlighted command/ability.
	public void ShowCommandListMenu(BattlePlayer player, bool showItems = false, string preselectId = null)
	{
		// The menu receives the player, the items flag and the preselect id unchanged.
		commandListMenu.GetComponent<CommandListMenu>().Show(player, showItems, preselectId);
	}

	public void HideCommandListMenu()
	{
		commandListMenu.GetComponent<CommandListMenu>().Hide();
	}

	#endregion
}
