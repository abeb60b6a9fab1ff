/*
 * Runs a readiness-timed battle. A coroutine loop advances every unit's time, turns full readiness
 * into turns and finished charges into executed actions, and checks for the end after each step.
 * Player turns wait for command and target input, then either execute at once or start a charge,
 * while enemy turns run Lua AI. The flags isTakingTurn, isActionInProgress and IsPaused, plus the
 * chargesStarting list, keep the loop idle while anything is in flight. The ready and charge
 * queues hand work from time advancement to execution. Forecast requests are drawn once per frame
 * in LateUpdate, and victory computes rewards and replays level-ups through the field menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

public partial class BattleController : MonoBehaviour, IBattleController, IBattleState, IBattleCommands
{
    [Header("References")]
    [SerializeField] public List<BattlePlayer> playerUnits;
    [SerializeField] public List<BattleEnemy> enemyUnits;
    [SerializeField] public ActorTargetSelector targetSelectorUI;
    /// <summary>
    /// Runs each action's script inside ExecuteActionSequence, between the Lua pre-execute hooks
    /// and HandleActionExecuted.
    /// </summary>
    [SerializeField] private LuaActionExecutor luaActionExecutor = null;
    /// <summary>
    /// Used only by ExecuteEnemyAI; battle-start scripts and summon load scripts go through
    /// LuaEnemyBehaviorExecutor.Instance instead.
    /// </summary>
    [SerializeField] private LuaEnemyBehaviorExecutor luaEnemyBehaviorExecutor = null;

    /// <summary>
    /// currentUnit is the unit whose turn is underway and currentAction the action chosen in it.
    /// EndCurrentTurn nulls both, and it refuses to run while currentUnit is null.
    /// </summary>
    public ActionInstance currentAction = null;
    public BattleUnit currentUnit = null;
    /// <summary>
    /// Counts positive time advances. OnTurnStart compares it with crowdControlEndedAt to tell
    /// whether any time has passed since a crowd-control skip.
    /// </summary>
    private int timelineAdvanceCount = 0;
    /// <summary>
    /// Set by OnTurnStart when a turn continues a crowd-control-skipped one. EndCurrentTurn then
    /// skips the onTurnEnd and applier hooks for that unit and clears the field.
    /// </summary>
    private BattleUnit continuedTurnUnit = null;
    public bool battleInProgress = false;
    public bool isTakingTurn = false;       // could either be a ready unit or a charged action
    public bool isActionInProgress = false; // if a charged or ready action is executing
    /// <summary>
    /// Guards EndCurrentTurn against re-entry while its hooks are yielding.
    /// </summary>
    public bool isEndingTurn = false;
    /// <summary>
    /// True between EnterTargetSelection and ExitTargetSelection.
    /// </summary>
    public bool IsTargetSelecting { get; private set; }

    /// <summary>
    /// The forecast always asks for at least this many entries, even when the presenter's turn list
    /// is shorter; see GetForecastEntryCount.
    /// </summary>
    private const int BackendForecastCount = 10;
    /// <summary>
    /// Passed as the filter flag to the forecaster by every forecast call except
    /// GetNextForecastWaitDuration, which passes true directly.
    /// </summary>
    private const bool FilterForecastInForecaster = true;
    public FieldMenu fieldMenu;

    /// <summary>
    /// Battle-scoped Lua values keyed by string. This also holds the consumable counter and each
    /// unit's last action id under LastActionPrefix.
    /// </summary>
    public Dictionary<string, DynValue> BattleVariables { get; private set; } = new();
    /// <summary>
    /// allUnits feeds time advancement and forecasting; unlike roster it carries no display order.
    /// </summary>
    private List<BattleUnit> allUnits = new List<BattleUnit>();
    /// Battlefield order (back→front, party left, enemies right). Used for rendering.
    private readonly List<BattleUnit> roster = new List<BattleUnit>();

    public IReadOnlyList<BattleUnit> Roster => roster;

    /// Accumulated battle time (readiness-seconds at 1×), fed to the battle log's timestamps. Reset at InitializeUnits.
    public float BattleClock { get; private set; } = 0f;

    /// <summary>
    /// Global execution lock. While true, <see cref="BattleLoop"/> stops advancing
    /// readiness and stops starting new turns, so an action in flight runs steady.
    /// </summary>
    public bool IsPaused { get; set; }
    /// <summary>
    /// readyQueue holds units whose readiness is full, and BattleLoop sorts it with
    /// CompareReadyUnits before each dequeue. chargeQueue holds actions whose charge completed,
    /// sorted with CompareChargeActions. Removals rebuild both as new Queue objects, so code must
    /// re-read the field instead of holding a reference.
    /// </summary>
    public Queue<BattleUnit> readyQueue = new Queue<BattleUnit>();
    public Queue<ActionInstance> chargeQueue = new Queue<ActionInstance>();
    /// <summary>
    /// Per unit, the timelineAdvanceCount at which a crowd-control skip ended. It is read and
    /// removed at that unit's next OnTurnStart.
    /// </summary>
    private readonly Dictionary<BattleUnit, int> crowdControlEndedAt = new();
    /// <summary>
    /// Units whose charge setup coroutine is still running. While this list is non-empty BattleLoop
    /// stays idle, so a charge is fully set up before time moves.
    /// </summary>
    private readonly List<BattleUnit> chargesStarting = new List<BattleUnit>();
    private TurnForecaster turnForecaster = new TurnForecaster();
    /// <summary>
    /// Filled on victory by the XP and JP passes and drained one entry per level-up screen. A job
    /// level-up adds its member once per level gained.
    /// </summary>
    private readonly List<PartyMember> _leveledMembers = new List<PartyMember>();
    private readonly List<PartyMember> _jobLeveledMembers = new List<PartyMember>();
    /// <summary>
    /// Players knocked out at any point in this battle. On victory they are passed to
    /// Ascension.Wound even if they were revived later.
    /// </summary>
    private readonly HashSet<BattlePlayer> fellThisBattle = new HashSet<BattlePlayer>();
    /// <summary>
    /// Stops PostVictoryFlow from starting a second level-up screen while one is being set up; the
    /// transition coroutines clear it.
    /// </summary>
    private bool _isPostVictoryFlowRunning = false;
    /// <summary>
    /// When set before Awake, this replaces the Unity presenter, so the same controller can run
    /// headless.
    /// </summary>
    public static IBattlePresenter PresenterOverride = null;
    private IBattlePresenter presenter;

    /// <summary>
    /// Holds one pending forecast request, drawn and cleared by FlushPendingForecast in LateUpdate.
    /// A later request in the same frame overwrites an earlier one.
    /// </summary>
    private ForecastRequest pendingForecastRequest;
    private ActionInstance pendingForecastAction;
    private BattleUnit pendingForecastStallUnit;
    /// <summary>
    /// While armed, baseline forecasts are cached with the entry count and hideStarts value they
    /// were built with, and reused only when both still match. Arming happens when a player turn
    /// awaits input. Any state change that can move the timeline disarms the cache and drops it.
    /// </summary>
    private bool baselineForecastArmed;
    private List<ForecastEvent> baselineForecastCache;
    private int baselineForecastCacheCount;
    private bool baselineForecastCacheHideStarts;
    /// <summary>
    /// Call site of the EndCurrentTurn call now running, reported if another call overlaps it.
    /// </summary>
    private int endingTurnCaller;

    /// <summary>
    /// Battle variable counting consumables used this battle, read and bumped by
    /// ApplyConsumableKeyItemEffects.
    /// </summary>
    private const string ConsumablesUsedThisBattleVar = "__consumables_used_count";
    /// <summary>
    /// Action battle variable remembering whether the original target was an enemy. Retargeting
    /// uses it to refill from the right side after the target list has emptied.
    /// </summary>
    private const string OriginalSideKey = "_originalTargetIsEnemy";
    /// <summary>
    /// Action battle variable marking that the intent animation already played for this action.
    /// </summary>
    private const string IntentShownKey = "_intentShown";

    /// <summary>
    /// These explicit IBattleState members expose the same public fields through the interface,
    /// without setters.
    /// </summary>
    BattleUnit IBattleState.currentUnit => currentUnit;
    ActionInstance IBattleState.currentAction => currentAction;
    bool IBattleState.isTakingTurn => isTakingTurn;
    bool IBattleState.isActionInProgress => isActionInProgress;
    bool IBattleState.isEndingTurn => isEndingTurn;
    bool IBattleState.battleInProgress => battleInProgress;
    List<BattlePlayer> IBattleState.playerUnits => playerUnits;
    List<BattleEnemy> IBattleState.enemyUnits => enemyUnits;
    Queue<BattleUnit> IBattleState.readyQueue => readyQueue;
    Queue<ActionInstance> IBattleState.chargeQueue => chargeQueue;

    public IReadOnlyList<PartyMember> LeveledMembers => _leveledMembers;
    public IReadOnlyList<PartyMember> JobLeveledMembers => _jobLeveledMembers;

    /// <summary>
    /// Singleton set in Awake; a second controller destroys its own GameObject.
    /// </summary>
    public static BattleController Instance { get; private set; }

    /// <summary>
    /// HandleBattleEnd awaits the OnBattleEnd callbacks' coroutines one after another.
    /// OnBattleResolved fires after victory or defeat handling has finished.
    /// </summary>
    public event Func<bool, IEnumerator> OnBattleEnd;
    public event Action<bool> OnBattleResolved;

    /// The presentation adapter for this battle (Unity, or headless under sim/tests).
    public IBattlePresenter Presenter => presenter;

    /// <summary>
    /// Kinds of forecast the next LateUpdate should draw: nothing, the plain timeline, the timeline
    /// with a chosen action, or the timeline with the current unit stalling.
    /// </summary>
    enum ForecastRequest { None, Baseline, PreviewAction, PreviewStall }

    public enum HitType
    {
        PHYSICAL,
        MISS,
        IMMUNE,
        MAGIC,
        HEAL,
        TRUE,
        NORMAL,
        OTHER
    }

    private void Awake()
    {
        // A duplicate returns before assigning a presenter, so only the surviving instance owns
        // one.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        presenter = PresenterOverride ?? new UnityBattlePresenter();
    }

    /// <summary>
    /// Clears hover highlights as selection starts; ExitTargetSelection later makes the whole
    /// roster hoverable again.
    /// </summary>
    public void EnterTargetSelection()
    {
        IsTargetSelecting = true;
        presenter.ClearHover();
    }

    public void ExitTargetSelection()
    {
        // Ends the selector and drops its hover and confirm callbacks before restoring hover to
        // every roster unit.
        if (targetSelectorUI != null) targetSelectorUI.End();
        targetSelectorUI?.ClearCallbacks();
        presenter.SetHoverTargets(roster);
        IsTargetSelecting = false;
    }

    public void ConfirmSelectedTarget(BattleUnit unit)
    {
        targetSelectorUI?.ConfirmSelection(unit);
    }

    /// <summary>
    /// Rules that allow dead targets list every selectable ally, alive or dead.
    /// OtherIncludingDeadAllies lists every selectable unit except the caster, keeping dead allies
    /// but only living enemies. Any other rule lists living selectable units on both sides and
    /// leaves side filtering to IsValidHoverTarget.
    /// </summary>
    public List<BattleUnit> GetTargetCandidates(ActionInstance action)
    {
        if (action.Targeting == TargetingRule.AllyIncludingDead || action.Targeting == TargetingRule.AlliesIncludingDead || action.Targeting == TargetingRule.OptionalIncludingDead)
            return BattleTargeting.All(roster).Where(u => !u.IsEnemy && BattleTargeting.IsSelectable(u)).ToList();

        if (action.Targeting == TargetingRule.OtherIncludingDeadAllies)
            return BattleTargeting.All(roster).Where(u => u != action.caster && BattleTargeting.IsSelectable(u) && (!u.IsEnemy || u.IsAlive())).ToList();

        return BattleTargeting.AllAliveSelectable(roster);
    }

    public bool IsValidHoverTarget(BattleUnit unit, TargetingRule rule)
    {
        return BattleTargeting.IsValidHoverTarget(unit, rule, currentUnit);
    }

    public void RefreshTargetHover()
    {
        targetSelectorUI?.RefreshCurrentHover();
    }

    /// <summary>
    /// Starts HandleBattleStart, which runs the intro and start hooks and only then launches
    /// BattleLoop.
    /// </summary>
    public void BattleStart()
    {
        StartCoroutine(HandleBattleStart());
    }
    #region Battle Loop
    /// <summary>
    /// Main loop. Each pass waits for idle, then does one thing in priority order: execute one
    /// completed charge, else start one ready turn, else advance time for a frame. A started turn
    /// leaves isTakingTurn true until EndCurrentTurn, so a player turn awaiting input holds the
    /// loop at the idle wait. The end check runs after every pass; on an end it logs, runs end
    /// hooks, handles victory or defeat, raises OnBattleResolved and exits.
    /// </summary>
    private IEnumerator BattleLoop()
    {
        // Never advance readiness or begin a turn while state is locked
        WaitUntil waitForIdle = new WaitUntil(
            () => !isTakingTurn && !isActionInProgress && !IsPaused && chargesStarting.Count == 0);

        while (battleInProgress)
        {
            yield return waitForIdle;
            // Under instant enemy turns, eligible enemies are set to full readiness before every
            // pass, so they act without waiting on the clock.
            if (AreEnemyTurnsInstant())
                MakeEnemiesReadyInstant();
            if (chargeQueue.Count > 0)
            {
                // Charged actions outrank ready turns. Every completed charge in the queue runs,
                // one per pass, before any unit starts a new turn.
                SortChargeQueue();

                // Set before the dequeue so the idle wait holds for as long as the charged action
                // runs.
                isActionInProgress = true;
                var chargedAction = chargeQueue.Dequeue();

                yield return InlineCoroutine.Run(HandleChargedAction(chargedAction));
                isActionInProgress = false;
            }
            else if (readyQueue.Count > 0)
            {
                // isTakingTurn is set before sorting and stays set through the turn; OnTurnStart
                // or EndCurrentTurn clears it.
                isTakingTurn = true;
                SortReadyQueue();

                yield return InlineCoroutine.Run(OnTurnStart(readyQueue.Dequeue()));
            }
            else
            {
                // Nothing is queued, so time moves. If this step makes units ready or completes
                // charges, the next pass handles them.
                UpdateTimeForAllUnits();
                yield return null;
            }
            bool victory;
            // Checked after every pass, so an end caused by a charged action or a turn is caught
            // before the next one starts.
            if (CheckBattleEnd(out victory))
            {
                battleInProgress = false;
                BattleLog.Finish(victory);
                yield return HandleBattleEnd(victory);
                if (victory == true)
                    HandleVictory();
                else
                    HandleDefeat();
                OnBattleResolved?.Invoke(victory);
                yield break;
            }
        }
    }
    /// <summary>
    /// Null or empty keys are ignored; an existing key is overwritten.
    /// </summary>
    public void SetBattleVar(string key, DynValue value)
    {
        if (!string.IsNullOrEmpty(key))
            BattleVariables[key] = value;
    }

    /// <summary>
    /// A missing key gives DynValue.Nil, so callers test Type rather than handling an absent entry.
    /// </summary>
    public DynValue GetBattleVar(string key)
    {
        return BattleVariables.TryGetValue(key, out var val) ? val : DynValue.Nil;
    }
    public void ClearBattleVar(string key)
    {
        BattleVariables.Remove(key);
    }
    public void ClearAllBattleVars()
    {
        BattleVariables.Clear();
    }
    /// <summary>
    /// Battle-start sequence: intro, screen UI, a first forecast and log lines, then the
    /// formation's Lua onBattleStart, each player's onBattleStart hooks, each enemy's load and
    /// battle-start scripts, and Ascension modifiers. Only after all of these finish does
    /// battleInProgress become true and BattleLoop start, so no unit gains readiness during setup.
    /// </summary>
    private IEnumerator HandleBattleStart() // also start to end, not just handle battle start
    {
        yield return presenter.PlayIntro();
        presenter.ShowScreenUI();
        PostHandShown = true;
        // Drawn before the hooks so the turn list shows at once, and drawn again after they run so
        // their effects appear.
        UpdateForecast();
        BattleLog.Add(BattleLog.Kind.Battle, "Battle start");
        BattleLog.Add(BattleLog.Kind.Unit, "Party: " + BattleLog.List(playerUnits));
        BattleLog.Add(BattleLog.Kind.Unit, "Enemies: " + BattleLog.List(roster.Where(u => u.IsEnemy).ToList()));

        // Run formation battle start logic
        var formation = GameDatabase.Instance.GetFormation(ExpeditionState.Instance.currentFormation);
        // The formation's start function gets a FormationLua wrapper around its own script as its
        // context argument. A missing formation, or a start field that is not a function, skips
        // this step.
        if (formation != null)
        {
            var formationRunner = formation.OnBattleStart;
            if (formationRunner != null && formationRunner.Type == DataType.Function)
            {
                var luaFormation = new FormationLua
                {
                    script = formation.Script
                };
                var dynFormation = DynValue.FromObject(formation.Script, luaFormation);

                yield return LuaExecutor.Instance.RunLua(
                    formationRunner, formation.Script,
                    null,
                    null,
                    dynFormation
                );
            }
        }

        // Run battle start logic - onBattleStart passive status and enemy scripts
        // can be async which is why they have to be ran here
        foreach (var player in playerUnits)
        {
            yield return LuaHookDispatcher.Run("onBattleStart", player);
        }

        // Each enemy runs its load script, then its battle-start script. Both are skipped when no
        // behavior executor instance exists.
        foreach (var enemy in enemyUnits)
        {
            if (LuaEnemyBehaviorExecutor.Instance != null)
            {
                yield return LuaEnemyBehaviorExecutor.Instance.RunOnLoad(enemy);
                yield return LuaEnemyBehaviorExecutor.Instance.RunOnBattleStart(enemy);
            }
        }

        // Ascension modifiers run after the party's own battle-start effects.
        yield return Ascension.RunBattleStart();
        FinishedApplyingStatuses = true;

        battleInProgress = true;
        HasFightStarted = true;
        UpdateForecast();
        StartCoroutine(BattleLoop());
    }
    /// <summary>
    /// Sorts a snapshot of the queue with CompareReadyUnits and rebuilds it. Each unit is first
    /// paired with its queue index because List.Sort is not stable. The index decides only when the
    /// comparer returns 0, and then the later-queued unit goes first.
    /// </summary>
    private void SortReadyQueue()
    {
        var entries = readyQueue
            .Select((unit, index) => (unit, index))
            .ToList();

        entries.Sort((a, b) =>
        {
            int comparison = CompareReadyUnits(a.unit, b.unit);
            if (comparison != 0) return comparison;

            // Ties fall back to the reverse of the original queue position.
            return b.index.CompareTo(a.index);
        });

        readyQueue = new Queue<BattleUnit>(entries.Select(entry => entry.unit));
    }

    /// <summary>
    /// Same rebuild as SortReadyQueue but without an index fallback; CompareChargeActions ends on
    /// UnitID.
    /// </summary>
    private void SortChargeQueue()
    {
        var list = chargeQueue.ToList();
        list.Sort(CompareChargeActions);

        chargeQueue = new Queue<ActionInstance>(list);
    }

    /// <summary>
    /// Rebuilds the queue without the unit; every occurrence of it is removed.
    /// </summary>
    public void RemoveFromReadyQueue(BattleUnit unit)
    {
        if (readyQueue.Contains(unit))
            readyQueue = new Queue<BattleUnit>(readyQueue.Where(u => u != unit));
    }

    /// <summary>
    /// Drops every queued action cast by the unit, and also any null entries, since the filter
    /// keeps only non-null actions.
    /// </summary>
    public void RemoveFromChargeQueue(BattleUnit unit)
    {
        if (unit == null || chargeQueue.Count == 0)
            return;

        chargeQueue = new Queue<ActionInstance>(
            chargeQueue.Where(ai => ai != null && ai.caster != unit)
        );
    }

    /// <summary>
    /// Puts the unit at the head and removes any other occurrence of it, so it appears only once.
    /// </summary>
    private void AddToFrontOfReadyQueue(BattleUnit unit)
    {
        var list = new List<BattleUnit> { unit };
        list.AddRange(readyQueue.Where(u => u != unit));
        readyQueue = new Queue<BattleUnit>(list);
    }
    /// <summary>
    /// Ready-turn order: higher Rp first, then stalling units, then enemies, then higher column,
    /// then lower UnitID. Example: a player and an enemy at equal Rp, neither stalling, puts the
    /// enemy first. Two such enemies in columns 0 and 1 put column 1 first.
    /// </summary>
    private int CompareReadyUnits(BattleUnit a, BattleUnit b)
    {
        // Higher readiness acts first.
        int rpComparison = b.Rp.CompareTo(a.Rp);
        if (rpComparison != 0) return rpComparison;
        if (a.IsStalling != b.IsStalling) return a.IsStalling ? -1 : 1;
        if (a.IsEnemy != b.IsEnemy) return a.IsEnemy ? -1 : 1;

        int columnComparison = b.Position.Column.CompareTo(a.Position.Column);
        if (columnComparison != 0) return columnComparison;

        return a.UnitID.CompareTo(b.UnitID);
    }
    /// <summary>
    /// Charge order ignores readiness: enemy casters come before players, then the higher caster
    /// column, then the lower UnitID.
    /// </summary>
    private int CompareChargeActions(ActionInstance a, ActionInstance b)
    {
        if (a.caster.IsEnemy != b.caster.IsEnemy) return a.caster.IsEnemy ? -1 : 1;

        int columnComparison = b.caster.Position.Column.CompareTo(a.caster.Position.Column);
        if (columnComparison != 0) return columnComparison;

        return a.caster.UnitID.CompareTo(b.caster.UnitID);
    }
    /// <summary>
    /// Time until the next unit event with one unit left out. Stalling and waiting use it to find
    /// how long the other units need.
    /// </summary>
    public float GetNextTimeJumpExcluding(BattleUnit excludeUnit)
    {
        var includedUnits = allUnits.Where(u => u != excludeUnit).ToList();
        return TimeForecastUtils.GetNextEventTime(includedUnits, readyQueue);
    }
    
    // Execute its script, handle win/lose check, move on or restart
    public IEnumerator ExecuteAction(ActionInstance action, bool endTurn)
    {
        yield return ExecuteActionSequence(action, endTurn);
    }
    /// <summary>
    /// Player path for an instant action. It drops the caster from the ready queue, runs the
    /// precharge (intent, defend and stall flags, BeforeCharge Lua), then runs the full sequence at
    /// once. The baseline cache goes first because the timeline is about to change.
    /// </summary>
    private IEnumerator ExecuteImmediateAction(ActionInstance action, bool endTurn)
    {
        DisarmBaselineForecastCache();
        RemoveFromReadyQueue(action.caster);
        yield return PrechargeAction(action);
        yield return ExecuteActionSequence(action, endTurn);
    }
    #endregion
    #region Player Action Input
    public void BeginItemTargeting(InventorySlot slot)
    {
        // Looks up the consumable by item id; an unknown id only logs. The resulting action
        // carries the item id so that HandlePostAction can remove one from the inventory.
        ConsumableHeader consumableHeader = GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(slot.itemId);
        if (consumableHeader == null)
        {
            Debug.LogWarning($"[BattleController] Tried to use item with unknown ID: {slot.itemId}");
            return;
        }
        var action = ActionInstance.FromConsumable(consumableHeader, currentUnit, slot.itemId);
        BeginActionSelection(action);
    }
    public void BeginActionSelection(string actionId)
    {
        // Gets or creates the current unit's instance for the id. Nothing happens without a
        // current unit or a known action.
        if (currentUnit == null) return;

        var action = currentUnit.GetOrCreateActionInstance(actionId);
        if (action == null)
        {
            Debug.LogWarning($"No action with ID '{actionId}' found.");
            return;
        }

        BeginActionSelection(action);
    }
    /// <summary>
    /// Stores the action, records its id as the player's last action, and hands off to
    /// HandleActionSelectAndMaybeTarget.
    /// </summary>
    public void BeginActionSelection(ActionInstance action)
    {
        // The battle and the turn must both be live.
        if (!battleInProgress || !isTakingTurn)
            return;

        currentAction = action;
        if (currentUnit is BattlePlayer currentPlayer && action?.Source != null)
        {
            if (currentPlayer.partyMember.LastActionId != action.Source.Id)
            {
                // Clear target memory when the action changes so the remembered cursor
                // only applies when the same action is chosen again.
                currentPlayer.partyMember.LastTargetName = null;
                currentPlayer.partyMember.LastTargetId = -1;
            }
            currentPlayer.partyMember.LastActionId = action.Source.Id;
        }

        StartCoroutine(HandleActionSelectAndMaybeTarget(action));
    }

    /// <summary>
    /// Runs the select and targeting Lua hooks, then branches. Self and None actions skip selection
    /// and either execute now if instant or start charging and end the turn. Other rules open the
    /// selector on GetTargetCandidates and pick a starting cursor: the remembered target when the
    /// setting allows it, then GetDefaultTargetIndex with Lua's default rule if any. Confirmation
    /// later arrives through ConfirmTarget.
    /// </summary>
    private IEnumerator HandleActionSelectAndMaybeTarget(ActionInstance action)
    {
        EnterTargetSelection();

        yield return LuaHookDispatcher.Run("onActionSelect", currentUnit, action);
        // TargetingOverride is cleared before modifyTargeting so a rule from an earlier selection
        // can't carry into this one; Lua may set it again.
        action.TargetingOverride = null;
        yield return LuaHookDispatcher.Run("modifyTargeting", currentUnit, action);

        // Self-targeted actions target the caster without selection
        if (action.Targeting == TargetingRule.Self)
            action.targets = new List<BattleUnit> { action.caster };

        if (action.Targeting == TargetingRule.None || action.Targeting == TargetingRule.Self)
        {
            if (currentUnit is BattlePlayer bp && action.Targeting == TargetingRule.Self)
            {
                bp.partyMember.LastTargetName = bp.UnitName;
                bp.partyMember.LastTargetId = bp.UnitID;
            }
            ExitTargetSelection();
            presenter.HideCommandMenu();
            if (LuaCombatRules.IsActionInstant(action))
            {
                // The turn ends inside ExecuteActionSequence because endTurn is passed as true.
                yield return ExecuteImmediateAction(action, true);
                BattleFingersManager.Instance.ClearAllFingers();
            }
            else
            {
                // A non-instant action goes into its charge and this turn ends at once; the action
                // runs later from the charge queue.
                StartCharging(action.caster, action);
                yield return EndCurrentTurn();
            }

            yield break;
        }

        var candidates = GetTargetCandidates(action);
        // With no candidates, selection is abandoned but EndCurrentTurn is not called, so the turn
        // stays open.
        if (candidates.Count == 0)
        {
            Debug.LogWarning("No valid targets.");
            ExitTargetSelection();
            yield break;
        }

        targetSelectorUI.Begin(candidates,
            onHover: hovered => UpdateFingerVisual(hovered),
            onConfirm: selected => ConfirmTarget(selected)
        );

        presenter.ClearHover();
        // Only candidates valid for the rule become hoverable, while the selector still lists
        // every candidate.
        var valid = candidates.Where(u => IsValidHoverTarget(u, action.Targeting));
        presenter.SetHoverTargets(valid);

        int defaultIndex = -1;

        // Party members: remember last target set (default behavior)
        if (currentUnit is BattlePlayer player)
        {
            var gameplayOptions = MasterSettings.Instance?.gameplayOptions;
            if (gameplayOptions != null && gameplayOptions.rememberCursor)
            {
                // LastTargetId is -1 when nothing is remembered. A remembered unit counts only if
                // it is still a candidate and valid for the rule.
                int lastTargetId = player.partyMember.LastTargetId;
                if (lastTargetId >= 0)
                {
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        var c = candidates[i];
                        if (c.UnitID == lastTargetId && IsValidHoverTarget(c, action.Targeting))
                        {
                            defaultIndex = i;
                            break;
                        }
                    }
                }
            }
        }

        var defaultRule = action.Targeting;

        // A Lua default rule changes only where the cursor starts, not which units can be
        // confirmed.
        var luaDefault = LuaCombatRules.GetDefaultTargeting(action);
        if (luaDefault.HasValue) defaultRule = luaDefault.Value;

        // Centralized default selection logic
        defaultIndex = GetDefaultTargetIndex(candidates, defaultRule, currentUnit, defaultIndex);

        // Preselect the default target only when a keyboard drives the cursor.
        if (defaultIndex >= 0 && defaultIndex < candidates.Count && (CursorModeService.IsKeyboardMode || BattleCursorNavigator.UsingKeyboard))
        {
            targetSelectorUI.SelectIndex(defaultIndex);
            presenter.ForceHover(candidates[defaultIndex]);
        }

        presenter.SetLockedMessage(BuildTargetSelectionMessage(action));
    }
    /// <summary>
    /// Checks the pick twice (rule, then selectability) and expands it into the final target list
    /// for the rule. It records the first target as the player's remembered target, then either
    /// runs an instant action now or starts a charge and ends the turn.
    /// </summary>
    private void ConfirmTarget(BattleUnit selected)
    {
        var action = currentAction;
        TargetingRule rule = action.Targeting;

        if (!IsValidHoverTarget(selected, rule))
        {
            Debug.LogWarning($"Invalid target for rule {rule}. Ignoring.");
            return;
        }
        if (!BattleTargeting.IsSelectable(selected))
        {
            Debug.LogWarning($"[TargetSelect] {selected?.UnitName} is not selectable.");
            return;
        }

        // Multi-target rules draw from living, selectable units on both sides, rebuilt here rather
        // than taken from the selector's list.
        var candidates = BattleTargeting.AllAliveSelectable(roster);
        List<BattleUnit> targets;

        // Example: under Faction with an enemy selected, every living selectable enemy is
        // targeted. Under EntireRow, only the enemies sharing the selected unit's column are.
        switch (rule)
        {
            case TargetingRule.Self:
                targets = new List<BattleUnit> { selected };
                break;
            case TargetingRule.Enemy:
            case TargetingRule.Ally:
                targets = new List<BattleUnit> { selected };
                break;
            case TargetingRule.Enemies:
                targets = BattleTargeting.EnemiesAliveSelectable(roster);
                break;
            case TargetingRule.Allies:
                targets = candidates.Where(u => !u.IsEnemy).ToList();
                break;
            case TargetingRule.AlliesIncludingDead:
                targets = BattleTargeting.All(roster).Where(u => !u.IsEnemy && BattleTargeting.IsSelectable(u)).ToList();
                break;
            case TargetingRule.AlliesOther:
                targets = candidates.Where(u => !u.IsEnemy && u != action.caster).ToList();
                break;
            case TargetingRule.Faction:
                targets = candidates.Where(u => u.IsEnemy == selected.IsEnemy).ToList();
                break;
            case TargetingRule.EntireRow:
                targets = candidates
                    .Where(u => u.IsEnemy == selected.IsEnemy && u.Position.Column == selected.Position.Column)
                    .ToList();
                break;
            case TargetingRule.All:
                targets = candidates;
                break;
            case TargetingRule.AllFrontRow:
                targets = BattleTargeting.FrontRowEnemiesSelectable(roster, enemyUnits);
                break;
            // Optional rules widen to a group only when multi-target is toggled; otherwise goto
            // falls through to the matching single-target case.
            case TargetingRule.OptionalEnemy:
                if (action.IsMultiTargetToggled)
                    targets = BattleTargeting.EnemiesAliveSelectable(roster);
                else
                    goto case TargetingRule.Enemy;
                break;
            case TargetingRule.OptionalAlly:
                if (action.IsMultiTargetToggled)
                    targets = candidates.Where(u => !u.IsEnemy).ToList();
                else
                    goto case TargetingRule.Ally;
                break;
            case TargetingRule.OptionalAny:
                if (action.IsMultiTargetToggled)
                    targets = candidates.Where(u => u.IsEnemy == selected.IsEnemy).ToList();
                else
                    goto case TargetingRule.Any;
                break;
            case TargetingRule.OptionalIncludingDead:
                if (action.IsMultiTargetToggled)
                    targets = BattleTargeting.All(roster).Where(u => !u.IsEnemy && BattleTargeting.IsSelectable(u)).ToList();
                else
                    targets = new List<BattleUnit> { selected };
                break;
            case TargetingRule.Any:
                targets = new List<BattleUnit> { selected };
                break;
            case TargetingRule.FrontRowFaction:
                if (selected.IsEnemy)
                    targets = BattleTargeting.FrontRowEnemiesSelectable(roster, enemyUnits);
                else
                    targets = BattleTargeting.FrontRowAlliesSelectable(roster);
                break;
            // Random rules pick one unit from the pool with the combat RNG stream. An empty pool
            // yields no targets, which ExecuteActionSequence handles later.
            case TargetingRule.RandomEnemy:
                targets = PickRandom(BattleTargeting.EnemiesAliveSelectable(roster));
                break;
            case TargetingRule.RandomAlly:
                targets = PickRandom(candidates.Where(u => !u.IsEnemy).ToList());
                break;
            case TargetingRule.RandomAllyOther:
                targets = PickRandom(candidates.Where(u => !u.IsEnemy && u != action.caster).ToList());
                break;
            case TargetingRule.RandomFaction:
                targets = PickRandom(candidates.Where(u => u.IsEnemy == selected.IsEnemy).ToList());
                break;
            case TargetingRule.RandomAny:
                targets = PickRandom(candidates);
                break;
            default:
                targets = new List<BattleUnit> { selected };
                break;
        }

        presenter.HideCommandMenu();
        action.SetTargets(targets);
        // The first target is remembered even for group rules, so the cursor reopens there next
        // time.
        if (action.caster is BattlePlayer lastTargetPlayer && targets.FirstOrDefault() is BattleUnit firstTarget)
        {
            lastTargetPlayer.partyMember.LastTargetName = firstTarget.UnitName;
            lastTargetPlayer.partyMember.LastTargetId = firstTarget.UnitID;
        }

        // Targeting is ended here only on the instant branch; on the charge branch EndCurrentTurn
        // ends it.
        if (LuaCombatRules.IsActionInstant(action))
        {
            ExitTargetSelection();

            StartCoroutine(ExecuteImmediateAction(action, true));

            BattleFingersManager.Instance.ClearAllFingers();
        }
        else
        {
            StartCharging(action.caster, action);
            StartCoroutine(EndCurrentTurn());
        }
        presenter.ClearLockedMessage();
    }
    /// <summary>
    /// Enables baseline caching and drops any old entry, so the first forecast afterwards is
    /// freshly computed.
    /// </summary>
    private void ArmBaselineForecastCache()
    {
        baselineForecastArmed = true;
        baselineForecastCache = null;
    }

    private void DisarmBaselineForecastCache()
    {
        baselineForecastArmed = false;
        baselineForecastCache = null;
    }
    #endregion
    /// <summary>
    /// Forecast requests made during the frame are drawn once here, after all Update work.
    /// </summary>
    private void LateUpdate()
    {
        FlushPendingForecast();
    }

    /// <summary>
    /// Takes and clears the pending request before drawing, so a request made while drawing is kept
    /// for the next frame. The baseline branch reuses the cache only when it is armed and was built
    /// with the same entry count and hideStarts. Otherwise it computes a fresh forecast and, if
    /// armed, stores it.
    /// </summary>
    private void FlushPendingForecast()
    {
        if (pendingForecastRequest == ForecastRequest.None)
            return;

        var request = pendingForecastRequest;
        var action = pendingForecastAction;
        var stallUnit = pendingForecastStallUnit;

        pendingForecastRequest = ForecastRequest.None;
        pendingForecastAction = null;
        pendingForecastStallUnit = null;

        if (turnForecaster == null)
            return;

        int count = GetForecastEntryCount();
        bool hideStarts = AreEnemyTurnsInstant();
        switch (request)
        {
            case ForecastRequest.PreviewAction:
                var preview = turnForecaster.GetPreviewForecast(allUnits, action.caster, action, count, hideStarts, FilterForecastInForecaster);
                presenter.UpdateTurnList(preview, action.caster);
                break;

            case ForecastRequest.PreviewStall:
                var previewStall = turnForecaster.GetPreviewForStall(allUnits, stallUnit, count, hideStarts, FilterForecastInForecaster);
                presenter.UpdateTurnList(previewStall, null);
                break;

            case ForecastRequest.Baseline:
                if (baselineForecastArmed && baselineForecastCache != null
                    && baselineForecastCacheCount == count && baselineForecastCacheHideStarts == hideStarts)
                {
                    presenter.UpdateTurnList(baselineForecastCache, null);
                    break;
                }

                var normal = turnForecaster.GetForecast(allUnits, count, hideStarts, FilterForecastInForecaster);
                if (baselineForecastArmed)
                {
                    baselineForecastCache = normal;
                    baselineForecastCacheCount = count;
                    baselineForecastCacheHideStarts = hideStarts;
                }
                presenter.UpdateTurnList(normal, null);
                break;
        }
    }
    /// <summary>
    /// Null actions are ignored; the preview replaces any request still pending this frame.
    /// </summary>
    public void PreviewForecastWithAction(ActionInstance action)
    {
        if (action == null)
            return;

        pendingForecastRequest   = ForecastRequest.PreviewAction;
        pendingForecastAction    = action;
        pendingForecastStallUnit = null;
    }
    /// <summary>
    /// Builds a throwaway instance from the ability header for the current unit, used only to
    /// preview the timeline and never executed.
    /// </summary>
    public void PreviewForecastWithCommandId(string commandId)
    {
        if (string.IsNullOrEmpty(commandId) || currentUnit == null)
            return;

        var header = GameDatabase.Instance.GetAction(commandId);
        if (header == null || header.Json == null)
            return;

        // Build a fake ActionInstance that mirrors the selected ability.
        var action = ActionInstance.FromAbility(header, currentUnit);

        PreviewForecastWithAction(action);
    }

    #region Wait
    /// <summary>
    /// Sets readiness so the unit is ready again just after the next event of another unit.
    /// Example: readinessMax 100, speed 20 and the next other event 2 away give Rp 100 − 20 × 2 =
    /// 60. A wait of 0 or less is treated as 0.1, and the result is clamped to 0..readinessMax.
    /// </summary>
    public void StallNow(BattleUnit unit)
    {
        if (unit == null)
            return;

        DisarmBaselineForecastCache();

        // Under instant enemy turns a stalling enemy is simply set full. MakeEnemiesReadyInstant
        // skips it on its next pass and clears IsStalling.
        if (unit.IsEnemy && AreEnemyTurnsInstant())
        {
            unit.Rp = MasterSettings.Instance.internalSettings.readinessMax;
            unit.IsStalling = true;
            return;
        }

        // Set readiness so the unit becomes ready again right after the next event.
        float target = MasterSettings.Instance.internalSettings.readinessMax;
        float speed = LuaCombatRules.GetSpeedForUnit(unit);
        float waitNeeded = GetNextTimeJumpExcluding(unit);

        if (waitNeeded <= 0f)
            waitNeeded = 0.1f;

        float newR = Mathf.Clamp(target - speed * waitNeeded, 0f, target);

        unit.Rp = newR;
        unit.IsStalling = true;
    }

    /// <summary>
    /// Fallback for a caster with no targets: it charges the 'waiting' action for as long as the
    /// next forecast event of another unit. It returns false when no positive finite wait exists,
    /// the action definition or instance is missing, or charge speed is not positive.
    /// </summary>
    private bool TryQueueWaitingAction(BattleUnit caster)
    {
        if (caster == null)
            return false;

        float waitDuration = GetNextForecastWaitDuration(caster);
        if (waitDuration <= 0f)
            waitDuration = Mathf.Max(GetNextTimeJumpExcluding(caster), 0.1f);
        if (float.IsInfinity(waitDuration) || waitDuration < 0f)
            return false;

        var waitingAction = GameDatabase.Instance.GetAction("waiting");
        if (waitingAction == null)
        {
            Debug.LogError("[ExecSequence] Missing 'waiting' action definition; cannot enqueue fallback wait.");
            return false;
        }

        var instance = ActionInstance.FromTemporaryAbility(waitingAction, caster);
        if (instance == null)
        {
            Debug.LogError("[ExecSequence] Failed to create 'waiting' action instance.");
            return false;
        }

        // The wait duration is in readiness time; scale it by the charge speed so the
        // charge bar holds for the same span.
        float chargeSpeed = LuaCombatRules.GetChargeSpeedForUnit(caster, instance);
        if (chargeSpeed <= 0f)
        {
            Debug.LogError($"[ExecSequence] {caster.UnitName} has non-positive charge speed; cannot enqueue fallback wait.");
            return false;
        }
        instance.TargetingOverride = TargetingRule.None;

        // Example: a wait of 1.5 at charge speed 10 stores wait_time 15.
        instance.battleVariables["wait_time"] = DynValue.NewNumber(waitDuration * chargeSpeed);

        StartCharging(caster, instance);
        return true;
    }
    /// <summary>
    /// Finds the first forecast entry of another unit that is still in the future and returns its
    /// ticks as the wait. Without a forecaster or such an entry it falls back to
    /// GetNextTimeJumpExcluding.
    /// </summary>
    private float GetNextForecastWaitDuration(BattleUnit caster)
    {
        if (turnForecaster == null)
            return GetNextTimeJumpExcluding(caster);

        // Match the forecast's hideStarts path.
        bool hideStarts = AreEnemyTurnsInstant();
        int count = GetForecastEntryCount();
        var forecast = turnForecaster.GetForecast(allUnits, count, hideStarts, true);
        var next = forecast?.FirstOrDefault(e => e != null && e.Unit != caster && e.TicksUntilEvent > 0);
        if (next == null)
            return GetNextTimeJumpExcluding(caster);

        return Mathf.Max(0f, (float)next.TicksUntilEvent);
    }

    /// <summary>
    /// Queues the plain timeline for the next LateUpdate, replacing any preview.
    /// </summary>
    public void RestoreNormalForecast()
    {
        pendingForecastRequest   = ForecastRequest.Baseline;
        pendingForecastAction    = null;
        pendingForecastStallUnit = null;
    }

    // Returns the next forecast event for one unit, or null when that unit is absent
    // from the forecast.
    public ForecastEvent GetNextForecastForUnit(BattleUnit unit, int maxEvents = 20)
    {
        // Only the first maxEvents entries are searched, so a unit further out than that also
        // gives null.
        if (turnForecaster == null || unit == null) return null;

        bool hideStarts = AreEnemyTurnsInstant();
        var forecast = turnForecaster.GetForecast(allUnits, maxEvents, hideStarts, FilterForecastInForecaster);

        // Normalise preview copies to their authoritative unit and compare by UnitID.
        if (unit.UnpreviewedUnit != null)
            unit = unit.UnpreviewedUnit;

        // Both sides are unwrapped to their UnpreviewedUnit and matched by UnitID, so a preview
        // copy and its source count as one unit.
        foreach (var row in forecast)
        {
            var evUnit = row.Unit;
            if (evUnit == null) continue;

            if (evUnit.UnpreviewedUnit != null)
                evUnit = evUnit.UnpreviewedUnit;

            if (evUnit.UnitID == unit.UnitID)
                return row;
        }
        return null;
    }
    #endregion
    #region Enemy AI
    /// <summary>
    /// Enemy turn: waits out any pause, runs the AI script, then waits until any action it started
    /// finishes. A pending charge gets its intent shown. An enemy left with no pending charge, no
    /// charge running and nothing in flight either stalls (instant enemy turns with a targetable
    /// player) or drops to 0 readiness. EndCurrentTurn is called on both branches.
    /// </summary>
    private IEnumerator ExecuteEnemyAI(BattleUnit unit)
    {
        // Wait out any pause before the AI runs.
        if (unit is BattleEnemy enemy && enemy.enemyMember.enemyHeader != null)
        {
            while (IsPaused)
                yield return null;

            // The completion callback is empty; the loop waits on the returned coroutine instead.
            yield return luaEnemyBehaviorExecutor.ExecuteAI(
                unit, () => { }
            );

            while (isActionInProgress)
                yield return null;

            if (unit.PendingCharge != null)
                yield return EnsureIntentShown(unit.PendingCharge);

            if (unit.PendingCharge == null && !unit.IsCharging && !isActionInProgress)
            {
                if (AreEnemyTurnsInstant() && AnyPlayerTargetable())
                    StallNow(unit);
                else
                    unit.Rp = 0f;
            }
            yield return EndCurrentTurn();
        }
        else
        {
            Debug.LogWarning($"[ExecuteEnemyAI] Invalid unit or missing header for: {unit.UnitName}");
            yield return EndCurrentTurn();
        }
    }
    #endregion
    #region End Turn
    /// <summary>
    /// Ends the current turn once; a call made while ending, or with no turn underway, logs both
    /// call sites and is ignored. It clears selection, fingers and targeting and notifies the
    /// presenter for players. It then runs onTurnEnd and applier hooks unless the turn was a
    /// crowd-control continuation, and finally resets the turn state and redraws the forecast.
    /// isEndingTurn stays set across the hook yields, which is what blocks re-entry.
    /// </summary>
    private IEnumerator EndCurrentTurn([CallerLineNumber] int caller = 0)
    {
        if (isEndingTurn || currentUnit == null)
        {
            Debug.LogError($"[BattleController] EndCurrentTurn from line {caller} with "
                + (isEndingTurn
                    ? $"{currentUnit?.UnitName}'s turn already ending (from line {endingTurnCaller})"
                    : "no turn underway")
                + "; ignored.");
            yield break;
        }

        DisarmBaselineForecastCache();
        isEndingTurn = true;
        endingTurnCaller = caller;

        // Kept because currentUnit is nulled before the presenter is told which unit's turn ended.
        var endingUnit = currentUnit;

        EventSystem.current.SetSelectedGameObject(null);
        BattleFingersManager.Instance.ClearAllFingers();
        ExitTargetSelection();

        if (!currentUnit.IsEnemy)
            presenter.OnPlayerTurnEnd((BattlePlayer)currentUnit);

        // A continued turn skipped onTurnStart, so its end hooks are skipped too.
        var runHooks = continuedTurnUnit == null || continuedTurnUnit != currentUnit;
        continuedTurnUnit = null;
        if (runHooks)
        {
            yield return LuaHookDispatcher.Run("onTurnEnd", currentUnit);

            yield return RunApplierTurnHooks(currentUnit);
        }
        // Reset
        isTakingTurn = false;
        isEndingTurn = false;
        currentAction = null;
        currentUnit = null;
        presenter.OnTurnEnd(endingUnit);
        UpdateForecast();
    }

    /// <summary>
    /// Draws the baseline forecast at once and cancels any pending request, so LateUpdate doesn't
    /// draw a stale preview over it. When armed, the result also becomes the baseline cache.
    /// </summary>
    private void UpdateForecast()
    {
        pendingForecastRequest   = ForecastRequest.None;
        pendingForecastAction    = null;
        pendingForecastStallUnit = null;

        int count = GetForecastEntryCount();
        bool hideStarts = AreEnemyTurnsInstant();
        var normal = turnForecaster.GetForecast(allUnits, count, hideStarts, FilterForecastInForecaster);
        if (baselineForecastArmed)
        {
            baselineForecastCache = normal;
            baselineForecastCacheCount = count;
            baselineForecastCacheHideStarts = hideStarts;
        }
        presenter.UpdateTurnList(normal, null);
    }

    /// <summary>
    /// Example: a turn list of 6 slots still asks for 10 entries, and a list of 14 asks for 14.
    /// </summary>
    private int GetForecastEntryCount()
    {
        return Math.Max(presenter.TurnListLength, BackendForecastCount);
    }

    /// <summary>
    /// False while settings are not loaded.
    /// </summary>
    private bool AreEnemyTurnsInstant()
    {
        return MasterSettings.Instance != null && MasterSettings.Instance.gameplayOptions.instantEnemyTurns;
    }

    /// <summary>
    /// Picks where the cursor starts. A valid preferred index (the remembered target) wins unless a
    /// defaultTargetFaction hint names the other side. Otherwise each rule group has its own order
    /// of preference, then the first valid candidate, then 0. Example: under Ally the caster is
    /// chosen when valid; if the caster is not valid, the closest valid ally is chosen.
    /// </summary>
    private int GetDefaultTargetIndex(List<BattleUnit> candidates, TargetingRule rule, BattleUnit caster, int preferred)
    {
        // (0) defaultTargetFaction ally|enemy — highest priority
        string defaultFaction = GetDefaultTargetFaction();
        bool preferAlly = defaultFaction == "ally";
        if (preferred >= 0 && preferred < candidates.Count && IsValidHoverTarget(candidates[preferred], rule))
        {
            // With a faction hint, a remembered target must still be that faction.
            if (defaultFaction == null || candidates[preferred].IsEnemy != preferAlly)
                return preferred;
        }

        int chosen = -1;

        switch (rule)
        {
            // (1) ENEMY-SIDE RULES → Prefer Front Row Enemy
            case TargetingRule.Enemy:
            case TargetingRule.Enemies:
            case TargetingRule.AllFrontRow:
            case TargetingRule.RandomEnemy:
            case TargetingRule.OptionalEnemy:

                // Front row first, so an enemy standing behind another is not the default; if no
                // front-row enemy is valid, the closest valid enemy is used.
                chosen = BattleTargeting.FrontRowIndex(candidates, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                if (chosen < 0)
                    chosen = BattleTargeting.ClosestIndex(candidates, caster, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                break;


            // (2) ALLY RULES → Prefer SELF → Then nearest ally
            case TargetingRule.Ally:
            case TargetingRule.Allies:
            case TargetingRule.RandomAlly:
            case TargetingRule.OptionalAlly:

                chosen = BattleTargeting.ClosestIndex(candidates, caster, a => a == caster && IsValidHoverTarget(a, rule));
                if (chosen < 0)
                    chosen = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                break;

            case TargetingRule.AllyOther:
            case TargetingRule.AlliesOther:
            case TargetingRule.RandomAllyOther:

                chosen = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && a != caster && IsValidHoverTarget(a, rule));
                break;

            // (3) OPTIONAL ALLY including dead
            case TargetingRule.AllyIncludingDead:
            case TargetingRule.AlliesIncludingDead:
            case TargetingRule.OptionalIncludingDead:

                // Prefer self (even if dead)
                chosen = BattleTargeting.ClosestIndex(candidates, caster, a => a == caster && IsValidHoverTarget(a, rule));
                if (chosen < 0)
                    chosen = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                break;

            // (4) OTHER / ALLY OTHER INCLUDING DEAD → Prefer non-self units
            case TargetingRule.Other:
            case TargetingRule.OtherIncludingDeadAllies:

                chosen = BattleTargeting.ClosestIndex(candidates, caster, a => a != caster && IsValidHoverTarget(a, rule));
                break;


            // (5) FACTION / ROW RULES → Default to the hinted side, otherwise enemies
            case TargetingRule.FrontRowFaction:
            case TargetingRule.EntireRow:
            case TargetingRule.Faction:
            case TargetingRule.RandomFaction:
            {
                // With an ally hint, target allies first; otherwise target enemies first.
                if (preferAlly)
                {
                    chosen = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                    if (chosen < 0)
                        chosen = BattleTargeting.ClosestIndex(candidates, caster, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                }
                else
                {
                    chosen = BattleTargeting.ClosestIndex(candidates, caster, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                    if (chosen < 0)
                        chosen = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                }
                break;
            }

            // (6) ANY / ALL → First choose any FIRST ROW enemy, if none:  Choose nearest enemy, otherwise:  nearest other unit
            case TargetingRule.Any:
            case TargetingRule.All:
            case TargetingRule.RandomAny:
            case TargetingRule.OptionalAny:
                // An ally hint here prefers the caster, then the nearest ally. Without the hint,
                // or if no ally is valid, the enemy-first order below applies.
                if (preferAlly)
                {
                    chosen = BattleTargeting.ClosestIndex(candidates, caster, a => a == caster && IsValidHoverTarget(a, rule));
                    if (chosen < 0)
                        chosen = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                    if (chosen >= 0)
                        break;
                }

                chosen = BattleTargeting.FrontRowIndex(candidates, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                if (chosen < 0)
                    chosen = BattleTargeting.ClosestIndex(candidates, caster, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                if (chosen < 0)
                    chosen = BattleTargeting.ClosestIndex(candidates, caster, a => a != caster && IsValidHoverTarget(a, rule));
                break;


            // (7) SELF → Prefer self
            case TargetingRule.Self:

                chosen = candidates.FindIndex(a => a == caster && IsValidHoverTarget(a, rule));
                break;
        }

        // Fallbacks: the first candidate valid for the rule, then 0 even when no candidate is
        // valid.
        if (chosen < 0)
            chosen = candidates.FindIndex(a => IsValidHoverTarget(a, rule));

        return chosen < 0 ? 0 : chosen;
    }

    /// <summary>
    /// Reads defaultTargetFaction from the current action's battle variables, case-insensitively.
    /// Any value other than ally or enemy, a non-string, or no current action gives null. Example:
    /// "Enemy" becomes "enemy".
    /// </summary>
    private string GetDefaultTargetFaction()
    {
        if (currentAction == null
            || !currentAction.battleVariables.TryGetValue("defaultTargetFaction", out var v)
            || v.Type != DataType.String)
            return null;
        string s = v.String.ToLowerInvariant();
        return s == "ally" || s == "enemy" ? s : null;
    }

    /// <summary>
    /// Queues a preview of the current unit stalling for the next LateUpdate.
    /// </summary>
    public void PreviewStallForecast()
    {
        pendingForecastRequest   = ForecastRequest.PreviewStall;
        pendingForecastAction    = null;
        pendingForecastStallUnit = currentUnit;
    }
    #endregion
    #region Actions
    /// <summary>
    /// onApplierTurn runs for the unit at each normal turn end; a null unit skips it.
    /// </summary>
    private IEnumerator RunApplierTurnHooks(BattleUnit unit)
    {
        if (unit == null) yield break;

        yield return LuaHookDispatcher.Run("onApplierTurn", unit);
    }
    /// <summary>
    /// Executes one action end to end. After waiting out a pause it holds isActionInProgress while
    /// it logs, pays the cost, lets Lua rewrite targets, repairs dead or missing targets, runs the
    /// script and after-hooks, and applies HandlePostAction. It ends the turn only when endTurn is
    /// set. Charged actions pass false, since BattleLoop runs them only while no turn is underway.
    /// The finally clears the flag even if a step throws.
    /// </summary>
    private IEnumerator ExecuteActionSequence(ActionInstance action, bool endTurn)
    {
        while (IsPaused)
            yield return null;

        DisarmBaselineForecastCache();
        isActionInProgress = true;

        try
        {
            ExitTargetSelection();
            presenter.OnActionBegin(action.caster);
            BattleLog.ActionUsed(action);
            HandlePreAction(action);
            // Targets are wrapped as Lua objects. If modifyTargets puts any units into
            // modifiedTargets, they replace the whole target list; an empty list leaves it
            // untouched.
            if (action.targets is { Count: > 0 })
            {
                var pre = action.targets
                    .Select(t => t.IsEnemy
                        ? (BattleUnitLua) new BattleEnemyLua((BattleEnemy) t)
                        : new BattlePlayerLua((BattlePlayer) t))
                    .ToList();

                // Create the list that Lua scripts will fill to signal changes
                var modifiedTargets = new List<BattleUnitLua>();
                var core = LuaEnvironment.Instance.CoreScript;
                var ctxTbl = new Table(core);
                ctxTbl["actionType"] = DynValue.NewString(action.Source.Type.ToString().ToLowerInvariant());

                yield return LuaHookDispatcher.Run("modifyTargets", action.caster, pre, action, modifiedTargets);

                if (modifiedTargets.Count > 0)
                {
                    // Lua signaled a change
                    action.targets = modifiedTargets.Select(x => x.Source).ToList();
                }
            }

            yield return LuaHookDispatcher.Run("onPreExecute", action);
            // Repairs run after onPreExecute so Lua's changes are checked too: a lost single
            // target is replaced, and a front-row or entire-row group is rebuilt when none of it
            // is still alive.
            RetargetSingleTarget(action);
            RetargetFrontRow(action);
            RetargetEntireRow(action);

            // if no targets, enemies and units that cannot proceed wait instead
            if (!ActionHasTargets(action))
            {
                Debug.LogWarning($"[ExecSequence] {action.caster?.UnitName} has no targets for {action.GetDisplayName()}; waiting instead of skipping.");
                BattleLog.Add(BattleLog.Kind.Info, $"{BattleLog.Name(action.caster)}'s {BattleLog.Action(action.GetDisplayName())} has no target");

                // Player casters, and enemies with the jump status, still execute with an empty
                // list. Other enemies stall instead, post-action bookkeeping still runs, and the
                // turn ends when endTurn is set.
                if (action.caster != null &&
                    (!action.caster.IsEnemy || action.caster.member.HasStatus("jump")))
                {
                    action.targets ??= new(); // Allow jump actions to still play without target
                }
                else
                {
                    if (action.caster != null && action.caster.IsEnemy)
                        StallNow(action.caster);
                    else if (!TryQueueWaitingAction(action.caster))
                        StallNow(action.caster);

                    HandlePostAction(action);
                    if (endTurn)
                    {
                        yield return EndCurrentTurn();
                        yield break;
                    }

                    yield break;
                }
            }

            yield return luaActionExecutor.ExecuteActionCoroutine(action);

            yield return HandleActionExecuted(action);

            HandlePostAction(action);

            if (endTurn)
            {
                yield return EndCurrentTurn();
            }
        }
        finally
        {
            isActionInProgress = false;
        }
    }
    /// <summary>
    /// Pays the action's cost before it runs. A zero cost pays nothing, and enemies pay nothing of
    /// any type while enemiesUseMP is off. Passives may change the amount through SpendResource. MP
    /// can't go below 0, and an HP cost never kills a living caster. Example: CurrHP 30 and a cost
    /// of 50 leave the caster at 1.
    /// </summary>
    private void HandlePreAction(ActionInstance action)
    {
        if (action?.caster == null || action.Source == null)
            return;

        float cost = action.ModifiedCost();
        var costType = action.CostType();
        if (cost <= 0) return;
        if (!(MasterSettings.Instance.gameBalance.generalBalance.enemiesUseMP) && action.caster.IsEnemy)
            return;

        float actualCost = LuaPassiveHooks.SpendResource(action.caster, action, costType, cost);
        BattleLog.NoteCost(action, actualCost, costType);
        if (actualCost <= 0f) return;

        if (costType == ResourceType.MP)
        {
            action.caster.CurrMP -= actualCost;
            if (action.caster.CurrMP < 0) action.caster.CurrMP = 0;
        }
        else if (costType == ResourceType.HP)
        {
            float predicted = action.caster.CurrHP - actualCost;
            if (action.caster.CurrHP > 0)
                action.caster.CurrHP = Mathf.Max(1, predicted);
            else
                action.caster.CurrHP = Mathf.Max(0, predicted);
        }
    }
    /// <summary>
    /// After the script: the action's own hook runs, then onAllyAction for each other living player
    /// when a player acted, then the action id is stored as this caster's last action. Example:
    /// UnitID 3 using an action whose Id is "guard" stores "guard" under unit_last_action_3.
    /// </summary>
    private IEnumerator HandleActionExecuted(ActionInstance instance)
    {
        // 1) Action target hook
        yield return LuaHookDispatcher.Run("onActionExecuted", instance);

        // 2) Ally-of-actor hook: broadcast to other players
        if (!instance.caster.IsEnemy)
        {
            var actor = (BattlePlayer)instance.caster;
            foreach (var p in playerUnits)
            {
                if (p != actor && p.IsAlive())
                {
                    yield return LuaHookDispatcher.Run("onAllyAction", p, actor, instance);
                }
            }
        }

        // Remember this unit chose this action
        if (!string.IsNullOrEmpty(instance.Id))
        {
            SetBattleVar(LastActionPrefix + instance.caster.UnitID, DynValue.NewString(instance.Id));
        }
    }
    /// <summary>
    /// Bookkeeping after an action: key-item effects, readiness cost, charge cleanup, cooldown, the
    /// once-per-battle flag, any queued follow-up, item consumption, the forecast and actor
    /// positions.
    /// </summary>
    private void HandlePostAction(ActionInstance action)
    {
        if (action?.caster == null || action.Source == null)
        {
            Debug.LogWarning("HandlePostAction: Incomplete ActionInstance.");
            return;
        }

        ApplyConsumableKeyItemEffects(action, out bool refundTurn, out bool skipConsumption);

        // Example with readinessMax 100: Rp 100 and Rpcost 0 stay full, so the caster goes to the
        // head of the ready queue. With Rpcost 40 it drops to 60 and leaves the ready queue.
        // Readiness never goes below 0.
        var startRp = action.caster.Rp;
        action.caster.Rp -= action.Rpcost;
        if (action.caster.Rp < 0) action.caster.Rp = 0;

        var serverVersion = MasterSettings.Instance.internalSettings.readinessMax;
        if (action.Rpcost == 0 && action.caster.Rp >= serverVersion)
            AddToFrontOfReadyQueue(action.caster);
        else if (action.caster.Rp < serverVersion)
            RemoveFromReadyQueue(action.caster);

        // A refunded turn restores the readiness held before the cost and puts the caster at the
        // head of the ready queue.
        if (refundTurn)
        {
            action.caster.Rp = startRp;
            AddToFrontOfReadyQueue(action.caster);
        }

        action.caster.Cp = 0;
        if (action.caster.PendingCharge == action)
            action.caster.PendingCharge = null;
        // One above Cooldown because OnTurnStart decrements every positive counter at each of the
        // caster's turn starts. With Cooldown 2 the counter is 3 and reaches 0 after three turn
        // starts.
        action.currentCooldown = action.Cooldown + 1;
        if (action.OncePerBattle) action.usedThisBattle = true;
        // A follow-up queued on the caster starts now. An instant one goes straight into the
        // charge queue, at most once, and any other begins charging.
        if (action.caster.QueuedAction != null)
        {
            var queued = action.caster.QueuedAction;
            action.caster.QueuedAction = null;

            if (LuaCombatRules.IsActionInstant(queued))
            {
                if (!chargeQueue.Contains(queued))
                    chargeQueue.Enqueue(queued);
            }
            else
            {
                StartCharging(action.caster, queued);
            }
        }
        // One item is removed from the inventory unless skipConsumption was set above.
        if (!string.IsNullOrEmpty(action.SourceItemId) && !skipConsumption)
            ExpeditionState.Instance.Inventory.Remove(action.SourceItemId, 1);
        UpdateForecast();
        presenter.SnapAllActorsToPosition();//need to nudge
        isActionInProgress = false;
    }

    /// <summary>
    /// Counts consumables per battle in a battle variable and applies key items by count. The first
    /// consumable with packed_breakfast refunds the turn, and the second with packed_lunch is not
    /// consumed. Actions without an item id leave the counter alone.
    /// </summary>
    private void ApplyConsumableKeyItemEffects(ActionInstance action, out bool refundTurn, out bool skipConsumption)
    {
        refundTurn = false;
        skipConsumption = false;

        if (string.IsNullOrEmpty(action.SourceItemId))
            return;

        var state = ExpeditionState.Instance;
        if (state == null)
            return;

        var countValue = GetBattleVar(ConsumablesUsedThisBattleVar);
        int usedCount = countValue.Type == DataType.Number ? (int)countValue.Number : 0;
        usedCount++;
        SetBattleVar(ConsumablesUsedThisBattleVar, DynValue.NewNumber(usedCount));

        if (usedCount == 1 && state.HasKeyItem("packed_breakfast"))
            refundTurn = true;

        if (usedCount == 2 && state.HasKeyItem("packed_lunch"))
            skipConsumption = true;
    }
    #endregion
    #region Action Inspection
    private bool ShouldShowIntent(ActionInstance action)
    {
        // Intents are shown for enemy actions and for units whose input a status skips.
        return action?.caster != null && (action.caster.IsEnemy || IsSkipInput(action.caster));
    }

    /// <summary>
    /// Plays the intent animation once per action. The shown flag lives in the action's battle
    /// variables, so later calls return at once. isActionInProgress is held during the animation to
    /// keep BattleLoop idle.
    /// </summary>
    private IEnumerator EnsureIntentShown(ActionInstance action)
    {
        if (!ShouldShowIntent(action))
            yield break;

        if (IsIntentShown(action))
            yield break;

        isActionInProgress = true;

        while (IsPaused)
            yield return null;

        yield return presenter.PlayIntentAnimation(action);

        isActionInProgress = false;

        MarkIntentShown(action);
    }

    /// <summary>
    /// Example: an action displayed as Fire with the tooltip "Hits one enemy." gives "Select a
    /// target to fire. Hits one enemy."
    /// </summary>
    private string BuildTargetSelectionMessage(ActionInstance action)
    {
        if (action == null)
            return "Select a target.";

        var lines = new List<string>
        {
            $"Select a target to {action.GetDisplayName().ToLower()}."
        };

        string rulePrompt = action.GetTargetTooltip();
        if (!string.IsNullOrWhiteSpace(rulePrompt))
            lines.Add(rulePrompt);

        return string.Join(" ", lines);
    }

    /// <summary>
    /// Moves the finger to the hovered unit and refreshes the prompt; null hovers are ignored.
    /// </summary>
    private void UpdateFingerVisual(BattleUnit hovered)
    {
        if (hovered == null) return;

        presenter.UpdateFingerPosition(hovered);
        if (currentAction != null)
            presenter.SetLockedMessage(BuildTargetSelectionMessage(currentAction));
    }
    #endregion
    #region Queue
    /// <summary>
    /// Rate cache cleared at each UpdateTimeForAllUnits call, so rates are computed once per call
    /// and shared by its steps.
    /// </summary>
    private readonly TimeForecastUtils.RateCache timeAdvanceRates = new TimeForecastUtils.RateCache();

    /// Event time advanced per step of the clock budget.
    private const float ClockStep = 0.25f;

    private const int MaxClockStepsPerFrame = 16;

    /// <summary>
    /// Event time owed to the timeline, carried across frames and capped at 4.
    /// </summary>
    private float clockBudget;

    /// <summary>
    /// Advances time for one frame. With bar speed 0 it jumps straight to the next event. Otherwise
    /// real time × bar speed goes into clockBudget and is spent in jumps of at most ClockStep that
    /// never pass the next event. It stops early once a unit becomes ready or a charge completes,
    /// and leftover budget carries over. Example: a budget of 0.6 with no event near gives jumps of
    /// 0.25 and 0.25, leaving 0.1.
    /// </summary>
    private void UpdateTimeForAllUnits()
    {
        DisarmBaselineForecastCache();
        float deltaTime = MasterSettings.Instance.gameplayOptions.barSpeed;

        // Recompute all rates for this call
        timeAdvanceRates.Clear();
        int readyBefore = readyQueue.Count;
        int chargeBefore = chargeQueue.Count;

        if (deltaTime == 0f)
        {
            // Instant mode: jump straight to the next event.
            AdvanceStep(TimeForecastUtils.GetNextEventTime(allUnits, readyQueue, timeAdvanceRates));
        }
        else
        {
            // Real time → event time through a budget capped at 4, spent in steps of
            // at most ClockStep that never pass the next event.
            clockBudget = Mathf.Min(clockBudget + Time.deltaTime * deltaTime, 4f);

            // At most 32 jumps per call.
            for (int stepsThisFrame = 0; stepsThisFrame < 32; stepsThisFrame++)
            {
                float jump = Mathf.Min(ClockStep, TimeForecastUtils.GetNextEventTime(allUnits, readyQueue, timeAdvanceRates));
                if (jump > clockBudget)
                    break;
                clockBudget -= jump;

                AdvanceStep(jump);

                // Stop as soon as a unit became ready or a charge completed.
                if (readyQueue.Count != readyBefore || chargeQueue.Count != chargeBefore)
                    break;
            }
        }

        // Refresh the forecast when the queues changed.
        if (readyQueue.Count != readyBefore || chargeQueue.Count != chargeBefore)
            UpdateForecast();
    }

    /// One time step: instant enemies are made ready both before and after the advance.
    private void AdvanceStep(float delta)
    {
        if (AreEnemyTurnsInstant())
            MakeEnemiesReadyInstant();

        AdvanceUnits(delta);

        if (AreEnemyTurnsInstant())
            MakeEnemiesReadyInstant();
    }
    /// <summary>
    /// Only positive steps move BattleClock and count as a timeline advance; a zero jump still
    /// calls AdvanceTime.
    /// </summary>
    private void AdvanceUnits(float deltaTime)
    {
        if (deltaTime > 0f)
        {
            timelineAdvanceCount++;
            BattleClock += deltaTime;
        }
        TimeForecastUtils.AdvanceTime(allUnits, deltaTime, readyQueue, chargeQueue, timeAdvanceRates);
    }

    /// <summary>
    /// Fills every eligible enemy to readinessMax and queues it once. Dead, removed,
    /// crowd-controlled and charging enemies are skipped, and nothing is readied while no player is
    /// targetable. A stalling enemy is skipped for one pass, and its flag is cleared.
    /// </summary>
    private void MakeEnemiesReadyInstant()
    {
        float internalMax = MasterSettings.Instance.internalSettings.readinessMax;
        foreach (var e in enemyUnits)
        {
            if (!e.IsAlive() || e.IsRemovedFromBattle)
                continue;

            if (e.IsStalling)
            {
                e.IsStalling = false;
                continue;
            }

            if (IsCrowdControlSkipTurn(e))
                continue;

            if (!e.IsCharging && AnyPlayerTargetable())
            {
                e.Rp = internalMax;
                if (!readyQueue.Contains(e))
                    readyQueue.Enqueue(e);
            }
        }
    }
    private bool AnyPlayerTargetable()
    {
        // A player counts when it is alive, still present and carries no status that sets
        // hide_targeting.
        return playerUnits.Any(p => p.IsAlive() && !p.IsRemovedFromBattle && IsTargetable(p));
    }

    /// <summary>
    /// Runs before an action charges or executes. It plays the intent where shown, drops defending
    /// if the action says so, and clears stalling unless this is the stall ability. It then runs
    /// the BeforeCharge Lua function with an ActionLua context while isActionInProgress holds the
    /// loop.
    /// </summary>
    public IEnumerator PrechargeAction(ActionInstance action)
    {
        DisarmBaselineForecastCache();
        if (ShouldShowIntent(action))
            yield return EnsureIntentShown(action);
        if (action.StopDefend) action.caster.IsDefending = false;
        if (action.Id != "stall" || !action.IsAbility) action.caster.IsStalling = false;
        if (action.BeforeCharge is { } func && func.Type == DataType.Function)
        {
            var script = func.Function.OwnerScript;
            var ctx = DynValue.FromObject(script, new ActionLua(action));
            isActionInProgress = true;
            while (IsPaused)
                yield return null;
            yield return LuaExecutor.Instance.RunLua(func, script, null, null, ctx);
            isActionInProgress = false;
        }
    }

    /// <summary>
    /// Players whose input a status skips get no charge from here. Otherwise setup runs as a
    /// coroutine, and the chargesStarting entry keeps BattleLoop idle until it finishes.
    /// </summary>
    public void StartCharging(BattleUnit unit, ActionInstance action)
    {
        DisarmBaselineForecastCache();
        if (IsPlayerSkipInput(unit))
            return;

        StartCoroutine(StartChargingCoroutine(unit, action));
    }

    /// <summary>
    /// The finally removes the unit even when a step throws, so the loop is not left blocked.
    /// </summary>
    private IEnumerator StartChargingCoroutine(BattleUnit unit, ActionInstance action)
    {
        chargesStarting.Add(unit);
        try
        {
            yield return StartChargingSteps(unit, action);
        }
        finally
        {
            chargesStarting.Remove(unit);
        }
    }

    /// <summary>
    /// Resets Rp and Cp, runs the precharge, repairs targets, starts the intent animation without
    /// waiting, then records the pending charge. Players without a BeforeCharge function get the
    /// ready animation.
    /// </summary>
    private IEnumerator StartChargingSteps(BattleUnit unit, ActionInstance action)
    {
        RemoveFromReadyQueue(unit);
        unit.Rp = 0; //set ready to start charging
        unit.Cp = 0;
        yield return PrechargeAction(action);
        RetargetSingleTarget(action);
        RetargetFrontRow(action);
        RetargetEntireRow(action);
        if (ShouldShowIntent(action))
            StartCoroutine(EnsureIntentShown(action));
        unit.PendingCharge = action;
        BattleLog.ChargeStarted(action);
        DisarmBaselineForecastCache();
        if (!unit.IsEnemy && action.BeforeCharge == null)
            presenter.PlayReadyAnimation(unit);
    }
    #endregion

    #region Turn Start and End
    /// <summary>
    /// Removed units, and units with any active status whose hide_targeting battle variable is
    /// truthy, can't be targeted.
    /// </summary>
    private static bool IsTargetable(BattleUnit unit)
    {
        if (unit.IsRemovedFromBattle)
            return false;

        return !unit.member.GetAllActiveStatuses().Any(s =>
            s.battleVariables.TryGetValue("hide_targeting", out var val) && val.CastToBool()
        );
    }

    private static bool IsIntentShown(ActionInstance action)
    {
        return action != null
            && action.battleVariables.TryGetValue(IntentShownKey, out var val)
            && val.CastToBool();
    }

    private static void MarkIntentShown(ActionInstance action)
    {
        if (action != null)
            action.battleVariables[IntentShownKey] = DynValue.NewBoolean(true);
    }

    // Actions without a targeting rule always count as having targets; the action
    // script resolves its own caster.
    private bool ActionHasTargets(ActionInstance action)
    {
        if (action == null) return false;
        if (action.TargetingRule == TargetingRule.None) return true;
        return action.targets != null && action.targets.Any(t => t != null);
    }


    /// <summary>
    /// Repairs a single-target action whose target is gone. The original side is saved on the
    /// action, so a random living targetable unit from that side can be picked even after the list
    /// empties. Dead-target rules keep or pick dead units too. Lists of two or more, and empty
    /// lists with no saved side, are left alone, and an empty pool clears the list.
    /// </summary>
    private void RetargetSingleTarget(ActionInstance action)
    {
        if (action.targets == null || action.targets.Count > 1)
            return;

        var allowDeadTargets =
            action.TargetingRule == TargetingRule.AlliesIncludingDead ||
            action.TargetingRule == TargetingRule.AllyIncludingDead ||
            action.TargetingRule == TargetingRule.OptionalIncludingDead ||
            action.TargetingRule == TargetingRule.OtherIncludingDeadAllies;
        BattleUnit originalTarget = action.targets.Count == 1 ? action.targets[0] : null;
        bool targetIsEnemy;
        if (originalTarget != null)
        {
            targetIsEnemy = originalTarget.IsEnemy;
            action.battleVariables[OriginalSideKey] = DynValue.NewBoolean(targetIsEnemy);

            // A living targetable target, or a dead targetable one when dead targets are allowed, is kept.
            // Only invalid ones are replaced.
            if (IsTargetable(originalTarget) && (originalTarget.IsAlive() || allowDeadTargets))
                return;
        }
        else
        {
            if (action.battleVariables.TryGetValue(OriginalSideKey, out var saved) && saved.Type == DataType.Boolean)
                targetIsEnemy = saved.Boolean;
            else
                return;
        }

        var pool = (targetIsEnemy ? enemyUnits.Cast<BattleUnit>() : playerUnits.Cast<BattleUnit>())
            .Where(u => (allowDeadTargets || u.IsAlive()) && IsTargetable(u)).ToList();
        if (pool.Count > 0)
            action.targets = new List<BattleUnit> { pool[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, pool.Count)] };
        else
            action.targets.Clear();
    }
    /// <summary>
    /// For AllFrontRow: if no current target is alive, targetable and in front, the list is rebuilt
    /// as every such unit on the original side.
    /// </summary>
    private void RetargetFrontRow(ActionInstance action)
    {
        if (action.TargetingRule != TargetingRule.AllFrontRow || action.targets == null)
            return;

        if (action.targets.Any(t => t.IsAlive() && IsTargetable(t) && IsFrontRow(t))) return;
        var firstTarget = action.targets.FirstOrDefault();
        bool targetIsEnemy;
        if (firstTarget != null)
        {
            targetIsEnemy = firstTarget.IsEnemy;
            action.battleVariables[OriginalSideKey] = DynValue.NewBoolean(targetIsEnemy);
        }
        else
        {
            if (action.battleVariables.TryGetValue(OriginalSideKey, out var saved) && saved.Type == DataType.Boolean)
                targetIsEnemy = saved.Boolean;
            else
                return;
        }

        IEnumerable<BattleUnit> pool = targetIsEnemy
            ? enemyUnits
            : playerUnits.Cast<BattleUnit>();

        action.targets = pool
            .Where(u => u.IsAlive() && IsTargetable(u) && IsFrontRow(u))
            .ToList();
    }

    /// <summary>
    /// For EntireRow: if no target is alive and targetable, the list is rebuilt from the saved side
    /// and Position.Column. Example: once every column-1 enemy has died, the list refills with
    /// whoever now stands in column 1, or ends up empty if no one does.
    /// </summary>
    private void RetargetEntireRow(ActionInstance action)
    {
        if (action.TargetingRule != TargetingRule.EntireRow || action.targets == null)
            return;

        if (action.targets.Any(t => t.IsAlive() && IsTargetable(t))) return;
        const string originalColumnKey = "_originalTargetColumn";
        var firstTarget = action.targets.FirstOrDefault();
        bool targetIsEnemy;
        int column;
        if (firstTarget != null)
        {
            targetIsEnemy = firstTarget.IsEnemy;
            column = firstTarget.Position.Column;
            action.battleVariables[OriginalSideKey] = DynValue.NewBoolean(targetIsEnemy);
            action.battleVariables[originalColumnKey] = DynValue.NewNumber(column);
        }
        else
        {
            if (action.battleVariables.TryGetValue(OriginalSideKey, out var savedSide) && savedSide.Type == DataType.Boolean)
                targetIsEnemy = savedSide.Boolean;
            else
                return;
            if (action.battleVariables.TryGetValue(originalColumnKey, out var savedCol) && savedCol.Type == DataType.Number)
                column = (int)savedCol.Number;
            else
                return;
        }

        IEnumerable<BattleUnit> pool = targetIsEnemy
            ? enemyUnits
            : playerUnits.Cast<BattleUnit>();

        action.targets = pool
            .Where(u => u.IsAlive() && IsTargetable(u) && u.Position.Column == column)
            .ToList();
    }

    /// <summary>
    /// Players are in front at row 0. An enemy is in front unless a living enemy sits in a lower
    /// row of its column, and any other unit type counts as front.
    /// </summary>
    private bool IsFrontRow(BattleUnit unit)
    {
        if (unit is BattlePlayer p) return p.Position.Row == 0;
        if (unit is BattleEnemy e)
        {
            // An enemy is in front unless a living enemy sits ahead of it in the
            // same column.
            foreach (var other in enemyUnits)
            {
                if (ReferenceEquals(other, e) || !other.IsAlive()) continue;
                if (other.Position.Column == e.Position.Column
                    && other.Position.Row < e.Position.Row)
                    return false;
            }
            return true;
        }
        return true;
    }

    /// <summary>
    /// Picks one unit with the combat RNG stream; a null or empty pool gives an empty list.
    /// </summary>
    private List<BattleUnit> PickRandom(List<BattleUnit> pool)
    {
        if (pool == null || pool.Count == 0) return new List<BattleUnit>();
        var pick = pool[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, pool.Count)];
        return new List<BattleUnit> { pick };
    }

    /// <summary>
    /// True when any active status registers onShouldSkipInput.
    /// </summary>
    private bool IsSkipInput(BattleUnit unit)
    {
        var statuses = unit.member.GetAllActiveStatuses()
            .Where(s => s.IsHookRegistered("onShouldSkipInput"));
        foreach (var status in statuses)
            return true;
        return false;
    }
    private bool IsPlayerSkipInput(BattleUnit unit)
    {
        if (unit.IsEnemy)
            return false;
        return IsSkipInput(unit);
    }

    /// <summary>
    /// Like IsSkipInput, but only statuses whose header marks them as crowd control count.
    /// </summary>
    internal static bool IsCrowdControlSkipTurn(BattleUnit unit)
    {
        foreach (var status in unit.member.GetAllActiveStatuses())
            if (status.Header?.Json?.isCrowdControl == true && status.IsHookRegistered("onShouldSkipInput"))
                return true;
        return false;
    }
    #endregion
    /// <summary>
    /// Resets per-battle state and rebuilds the unit lists. IDs restart, and each unit's turn
    /// counter and removal state are reset. Then allUnits and roster are rebuilt, the clock is
    /// zeroed and the log starts. Every enemy is reported as encountered.
    /// </summary>
    public void InitializeUnits(IEnumerable<BattlePlayer> players, IEnumerable<BattleEnemy> enemies)
    {
        ProfileService.BeginBattleDiscoveryWindow();

        allUnits.Clear();
        playerUnits.Clear();
        enemyUnits.Clear();
        crowdControlEndedAt.Clear();
        fellThisBattle.Clear();
        chargesStarting.Clear();
        continuedTurnUnit = null;
        BattleUnit.ResetIDCounter();
        foreach (var p in players)
        {
            p.InitializeID();
            p.ResetTurnNumber();
            p.ResetRemovalState();
            playerUnits.Add(p);
        }
        foreach (var e in enemies)
        {
            e.InitializeID();
            e.ResetTurnNumber();
            e.ResetRemovalState();
            enemyUnits.Add(e);

            // Record each enemy as encountered.
            ProfileService.NotifyEnemyEncountered(e.enemyMember?.EnemyID);
        }
        allUnits.AddRange(playerUnits);
        allUnits.AddRange(enemyUnits);
        BuildRoster();
        BattleClock = 0f;
        BattleLog.Begin(roster);
    }

    /// <summary>
    /// Players go first, then enemies by slot: column 0 before column 1, rows 2 down to 0 in each.
    /// Example: enemies at (row 0, col 0), (row 2, col 0) and (row 1, col 1) come out as (2,0),
    /// (0,0), (1,1). Only columns 0–1 and rows 0–2 are scanned, one enemy per slot.
    /// </summary>
    private void BuildRoster()
    {
        roster.Clear();
        roster.AddRange(playerUnits);
        // Scan field slots back→front, left→right so two-handed enemies
        // (row 0 then 1) always sit adjacent in roster order.
        for (int col = 0; col < 2; col++)
        {
            for (int row = 2; row >= 0; row--)
            {
                var e = enemyUnits.FirstOrDefault(u => u.Position.Row == row && u.Position.Column == col);
                if (e != null) roster.Add(e);
            }
        }
    }

    #region Unit Turns
    /// <summary>
    /// Starts one unit's turn. Dead, removed or missing units, and players still charging, give the
    /// turn back without acting. Otherwise it increments the turn count, ticks cooldowns, runs
    /// onTurnStart (skipped for a crowd-control continuation) and asks Lua whether input is
    /// skipped. Skipped turns stall or zero readiness and end. Players then wait for input with the
    /// baseline cache armed, and enemies run their AI.
    /// </summary>
    private IEnumerator OnTurnStart(BattleUnit unit)
    {
        DisarmBaselineForecastCache();
        if (unit == null || !unit.IsAlive() || unit.IsRemovedFromBattle)
        {
            RemoveFromReadyQueue(unit);
            isTakingTurn = false;
            currentUnit = null;
            UpdateForecast();
            yield break;
        }
        // A player whose charge is still pending gets no fresh turn; the flags are released so the
        // loop resumes.
        if (!unit.IsEnemy && unit.PendingCharge != null)
        {
            currentUnit = null;
            isTakingTurn = false;
            UpdateForecast();
            yield break;
        }
        currentUnit = unit;
        unit.IncrementTurn();

        foreach (var action in unit.ActiveActions.Values)
        {
            if (action.currentCooldown > 0)
                action.currentCooldown--;
        }

        presenter.OnTurnBegin(unit);
        BattleLog.Add(BattleLog.Kind.Turn, $"{BattleLog.Name(unit)}'s turn");

        // When crowd control ended without time advancing since, continue the turn
        // instead of running onTurnStart again.
        bool continueTurn = crowdControlEndedAt.TryGetValue(unit, out var skippedAt)
            && skippedAt == timelineAdvanceCount
            && !IsCrowdControlSkipTurn(unit);
        crowdControlEndedAt.Remove(unit);
        continuedTurnUnit = continueTurn ? unit : null;
        if (!continueTurn)
            yield return LuaHookDispatcher.Run("onTurnStart", unit);
        bool skip = false;
        bool done = false;
        yield return LuaHookDispatcher.ShouldSkipInput(
            unit,
            result =>
            {
                skip = result;
                done = true;
            }
        );

        // The wait covers a ShouldSkipInput that has not called back by the time its coroutine
        // returns.
        if (!done)
            yield return new WaitUntil(() => done);
        if (skip)
        {
            // Crowd-controlled units lose their readiness. Other skipping enemies without a charge
            // stall instead.
            bool crowdControlSkip = IsCrowdControlSkipTurn(unit);
            if (crowdControlSkip)
                BattleLog.Add(BattleLog.Kind.Info, $"{BattleLog.Name(unit)} can't act");
            if (unit.IsEnemy && unit.PendingCharge == null && !crowdControlSkip)
                StallNow(unit);
            else
                unit.Rp = 0f;

            if (unit.PendingCharge != null)
                yield return EnsureIntentShown(unit.PendingCharge);
            yield return EndCurrentTurn();
            // If the crowd control wore off during the end hooks, the timeline count is noted. A
            // next turn that starts before any time passes then continues this one.
            if (crowdControlSkip && !IsCrowdControlSkipTurn(unit))
                crowdControlEndedAt[unit] = timelineAdvanceCount;

            yield break;
        }
        if (!unit.IsEnemy)
        {
            if (unit.PendingCharge != null)
            {
                // Lua start-hook (or passive) queued something via manager:charge
                yield return EndCurrentTurn();
                yield break;
            }
            ArmBaselineForecastCache();
            presenter.OnPlayerTurnBegin((BattlePlayer)unit);
            yield break; // awaiting input
        }

        yield return ExecuteEnemyAI(unit);
    }

    /// <summary>
    /// Runs a completed charge. Instant actions run their precharge now, and slow ones are marked
    /// charged in the log. Targets are then repaired and the sequence runs without ending a turn.
    /// </summary>
    private IEnumerator HandleChargedAction(ActionInstance chargedAction)
    {
        // Instant actions run their precharge here; slow charges ran it when charging began.
        if (LuaCombatRules.IsActionInstant(chargedAction))
        {
            yield return PrechargeAction(chargedAction);
        }
        else
        {
            BattleLog.MarkCharged(chargedAction);
        }

        RetargetSingleTarget(chargedAction);
        RetargetFrontRow(chargedAction);
        RetargetEntireRow(chargedAction);
        yield return ExecuteActionSequence(chargedAction, false);
    }
    #endregion
    #region Win or Loss
    /// <summary>
    /// Empty unit lists never end the battle. A wiped party is checked first, so a simultaneous
    /// wipe is a defeat unless a Phoenix Down is consumed, in which case play continues.
    /// </summary>
    private bool CheckBattleEnd(out bool victory)
    {
        if (playerUnits.Count == 0 || enemyUnits.Count == 0)
        {
            victory = false;
            return false;
        }

        bool partyDead = playerUnits.TrueForAll(u => !u.IsAlive() || u.IsRemovedFromBattle);
        bool enemiesDead = enemyUnits.TrueForAll(u => !u.IsAlive() || u.IsRemovedFromBattle);

        if (partyDead)
        {
            if (TryConsumePhoenixDown())
            {
                victory = false;
                return false;
            }
            victory = false;
            return true;
        }
        if (enemiesDead)
        {
            victory = true;
            return true;
        }

        victory = false;
        return false;
    }

    /// <summary>
    /// Consumes the key item and heals every present player by half max HP, rounded up, at least 1.
    /// Example: MaxHP 75 heals 38.
    /// </summary>
    private bool TryConsumePhoenixDown()
    {
        var state = ExpeditionState.Instance;
        if (state == null || !state.HasKeyItem("phoenix_down"))
            return false;

        state.RemoveKeyItem("phoenix_down");
        BattleLog.Add(BattleLog.Kind.Heal, $"{BattleLog.Passive("Phoenix Down")} revives the party and crumbles");

        foreach (var unit in playerUnits)
        {
            if (unit.IsRemovedFromBattle)
                continue;

            int heal = Mathf.Max(1, Mathf.CeilToInt(unit.MaxHP * 0.5f));
            unit.Heal(heal);
            presenter.PlayReadyAnimation(unit);
        }

        UpdateForecast();
        return true;
    }

    public List<BattlePlayer> GetLivingPlayers()
    {
        return playerUnits.Where(p => p.IsAlive() && !p.IsRemovedFromBattle).ToList();
    }

    public void RemoveUnitFromBattle(BattleUnit unit)
    {
        // A unit already removed is ignored. Its queued turns and charges are dropped.
        if (unit == null || unit.IsRemovedFromBattle) return;

        unit.MarkRemovedFromBattle();
        BattleLog.Add(BattleLog.Kind.Unit, $"{BattleLog.Name(unit)} leaves the battle");
        RemoveFromReadyQueue(unit);
        RemoveFromChargeQueue(unit);
        presenter.RemoveUnit(unit);
        UpdateForecast();
    }
    /// <summary>
    /// Victory rewards. EXP, JP and gold bases sum the non-minion enemies. Expedition overrides
    /// replace EXP and JP and are cleared, formation values replace all three, and balance rates
    /// then scale each, rounded down. Example: base EXP 120 at rate 1.5 gives 180. Then HP and MP
    /// are copied back, fallen players go to Ascension.Wound, EXP and JP are distributed, items are
    /// granted ("keyitem:" entries become key items) and gold is added.
    /// </summary>
    private void HandleVictory()
    {
        // Boss-specific story gating, applied before rewards.
        if (FormationPools.IsBossFormation(ExpeditionState.Instance.currentFormation))
        {
            ExpeditionState.Instance.Act1BossDefeated = true;
            ExpeditionState.Instance.PendingActClear = true;
        }

        // EXP/JP/gold bases: the enemies' own values, replaced by expedition overrides,
        // replaced in turn by formation values.
        int exp = enemyUnits.Where(e => !e.enemyMember.HasStatus("minion")).Sum(e => e.enemyMember.enemyHeader.Json.exp);
        int jp = enemyUnits.Where(e => !e.enemyMember.HasStatus("minion")).Sum(e => e.enemyMember.enemyHeader.Json.jp);

        var expOverride = ExpeditionState.Instance.GetExpeditionVars("battle_exp_override");
        if (expOverride.Type == DataType.Number)
            exp = (int)expOverride.Number;
        ExpeditionState.Instance.ClearExpeditionVar("battle_exp_override");

        var jpOverride = ExpeditionState.Instance.GetExpeditionVars("battle_jp_override");
        if (jpOverride.Type == DataType.Number)
            jp = (int)jpOverride.Number;
        ExpeditionState.Instance.ClearExpeditionVar("battle_jp_override");

        var formation = GameDatabase.Instance.GetFormation(ExpeditionState.Instance.currentFormation);
        if (formation != null)
        {
            if (formation.Json.exp.HasValue) exp = formation.Json.exp.Value;
            if (formation.Json.jp.HasValue) jp = formation.Json.jp.Value;
        }

        float expRateBalance = MasterSettings.Instance.gameBalance.Leveling.expRate;
        float jpRateBalance = MasterSettings.Instance.gameBalance.Leveling.jpRate;

        int goldBase = enemyUnits.Where(e => !e.enemyMember.HasStatus("minion")).Sum(e => e.enemyMember.enemyHeader.Json.gold);
        if (formation != null && formation.Json.gold.HasValue)
            goldBase = formation.Json.gold.Value;

        float goldRateBalance = MasterSettings.Instance.gameBalance.Rewards.gold;

        exp = Mathf.FloorToInt(exp * expRateBalance);
        jp = Mathf.FloorToInt(jp * jpRateBalance);
        goldBase = Mathf.FloorToInt(goldBase * goldRateBalance);

        // Losses are recorded in HandleDefeat.
        ExpeditionState.Instance.RecordBattleRewards(exp, jp);

        // Rewards go to the party members, not the battle units.
        var party = playerUnits.Select(bp => bp.partyMember).ToList(); // source of truth

        foreach (var bp in playerUnits)
        {
            bp.partyMember.CurrHP = bp.CurrHP;
            bp.partyMember.CurrMP = bp.CurrMP;
        }

        foreach (var player in fellThisBattle)
        {
            if (Ascension.Wound(player.partyMember))
                BattleLog.Add(BattleLog.Kind.Status, $"{BattleLog.Name(player)} is {BattleLog.Status("Wounded")}");
        }

        var expResult = LuaLevelingRules.DistributeExp(exp, party);
        var jpResult = LuaLevelingRules.DistributeJp(jp, party);

        // A formation item list replaces the rolled drops entirely; elite formations add bonus
        // drops either way.
        var items = formation != null && formation.Json.items != null
            ? new List<string>(formation.Json.items)
            : LootRoller.RollDrops(enemyUnits.Where(e => !e.enemyMember.HasStatus("minion")));

        if (FormationPools.IsEliteFormation(ExpeditionState.Instance.currentFormation))
            items.AddRange(LootRoller.RollEliteBonusDrops());

        if (FormationPools.IsBossFormation(ExpeditionState.Instance.currentFormation)
            && !ExpeditionState.Instance.IsFinalAct)
            LootRoller.QueueBossRewardChoice();

        foreach (var item in items)
        {
            if (item.StartsWith("keyitem:", StringComparison.OrdinalIgnoreCase))
                ExpeditionState.Instance.AddKeyItem(item.Substring("keyitem:".Length));
            else
                ExpeditionState.Instance.Inventory.Add(item, 1);
        }

        ExpeditionState.Instance.AddGold(goldBase);

        foreach (var (member, xpGain) in expResult)
        {
            ApplyXpAndFireLevelUps(member, xpGain);
        }

        foreach (var (member, jpGain) in jpResult)
        {
            ApplyJpAndFireJobLevelUps(member, jpGain);
        }

        presenter.OnVictory(expResult, jpResult, exp, jp, goldBase, items);

        if (presenter.IsInteractive)
        {
            if (fieldMenu.destinationText != null)
                fieldMenu.destinationText.text = "";
        }
    }
    /// <summary>
    /// The snapshot is taken before the presenter's defeat handling. An interactive presenter then
    /// stops this controller's coroutines.
    /// </summary>
    private void HandleDefeat()
    {
        // Capture the end state before the loss screen touches the UI.
        DefeatSnapshot.Capture(playerUnits, enemyUnits);

        presenter.OnDefeat();

        if (presenter.IsInteractive)
        {
            StopAllCoroutines();
        }
    }
    /// <summary>
    /// Advances the post-victory screens one per call: job level-ups first, then level-ups. When
    /// none remain, the field menu closes and the battle ends through GameFlowController. The
    /// running flag blocks overlapping calls until the transition coroutine clears it.
    /// </summary>
    public void PostVictoryFlow()
    {
        if (_isPostVictoryFlowRunning)
            return;

        _isPostVictoryFlowRunning = true;

        presenter.ClearLevelUpHighlight();
        presenter.OnVictoryContinueClicked();

        if (TryHandleNextLevel())
            return;

        fieldMenu.Close();
        GameFlowController.Instance.EndBattle();

        _isPostVictoryFlowRunning = false;
    }

    private void EnsureFieldMenuOpen()
    {
        if (!fieldMenu.isActiveAndEnabled)
            fieldMenu.Open();
    }
    private bool TryHandleNextLevel()
    {
        // loop through level ups until you hit all peoples
        if (JobLeveledMembers.Count > 0)
        {
            EnsureFieldMenuOpen();
            StartCoroutine(PerformJobLevelUpTransitionNextFrame());
            return true;
        }
        if (LeveledMembers.Count > 0)
        {
            EnsureFieldMenuOpen();
            StartCoroutine(PerformLevelUpTransitionNextFrame());
            return true;
        }
        return false;
    }

    /// <summary>
    /// Hides the party list canvas, waits a frame, then opens the status view on the member and
    /// flags whether stat points remain. Without an explicit member it shows the first entry and
    /// removes it.
    /// </summary>
    private IEnumerator PerformLevelUpTransitionNextFrame(PartyMember member = null)
    {
        if (fieldMenu.partyList != null && fieldMenu.partyList.rootCanvas != null)
            fieldMenu.partyList.rootCanvas.enabled = false;
        
        yield return null; // ensures the canvas is actually rendered once
        
        fieldMenu.partyList?.ShowAllEntries();
        PartyMember theMemberWhoLeveledUp = member ?? LeveledMembers[0];
        presenter.HighlightMemberForLevelUp(theMemberWhoLeveledUp);

        if (fieldMenu.currentState != FieldMenu.FieldMenuState.Status)
        {
            fieldMenu.EmulateClickPartyMember(theMemberWhoLeveledUp);
            fieldMenu.OnMenuStateRequested(FieldMenu.FieldMenuState.Status, isStart: false);
        }
        else
        {
            fieldMenu.ShowUnitInstantly(theMemberWhoLeveledUp);
        }

        if (theMemberWhoLeveledUp.UnspentStatPoints > 0)
            fieldMenu.OnNotAllStatsPutIn();
        else
            fieldMenu.OnAllStatsPutIn();

        if (member == null)
        {
            _leveledMembers.RemoveAt(0);
        }
        else
        {
            _leveledMembers.Remove(theMemberWhoLeveledUp);
        }
        _isPostVictoryFlowRunning = false;
    }

    /// <summary>
    /// After the same one-frame wait, removes one entry for the member and offers up to three
    /// random job sigils. With none available it clears the running flag and calls PostVictoryFlow
    /// again to move on.
    /// </summary>
    private IEnumerator PerformJobLevelUpTransitionNextFrame(PartyMember member = null)
    {
        if (fieldMenu.partyList != null && fieldMenu.partyList.rootCanvas != null)
            fieldMenu.partyList.rootCanvas.enabled = false;
        
        yield return null; // ensures the canvas is actually rendered once
        
        PartyMember theMemberWhoLeveledUp = member ?? JobLeveledMembers[0];
        presenter.HighlightMemberForLevelUp(theMemberWhoLeveledUp);

        _jobLeveledMembers.Remove(theMemberWhoLeveledUp);
        if (fieldMenu.GetSelectedEntry()?.partyMember != theMemberWhoLeveledUp)
        {
            fieldMenu.ShowUnitInstantly(theMemberWhoLeveledUp);
        }

        var randomJobSigils = theMemberWhoLeveledUp.currentJob.GetHeader()?.GetRandomSigils(theMemberWhoLeveledUp, 3) 
                              ?? new List<string>();
        if (randomJobSigils.Count == 0)
        {
            // Nothing to pick: move on with the rest of the flow.
            Debug.LogWarning($"No available sigils for {theMemberWhoLeveledUp.Name} on job level-up; continuing without a pick.");
            _isPostVictoryFlowRunning = false;
            PostVictoryFlow();
            yield break;
        }
        
        fieldMenu.ShowSigilPick(theMemberWhoLeveledUp, randomJobSigils);
        _isPostVictoryFlowRunning = false;
    }

    // Applies xpGain to `m` (passive modifier included), fires onLevelUp
    // lifecycle hooks for each crossover, and adds the member to LeveledMembers
    // once.
    private void ApplyXpAndFireLevelUps(PartyMember m, int xpGain)
    {
        xpGain = LuaPassiveHooks.ModifyXpGain(m, xpGain);

        int startingLevel = m.Level;
        m.Exp += xpGain;
        // Loops while the next level's threshold is met, so one gain can cross several levels.
        // Example: level 3 with 130 EXP against thresholds of 100 for level 4 and 150 for level 5
        // ends at level 4 with one OnLevelUp.
        while (LuaLevelingRules.GetExpForLevel(m, startingLevel + 1) <= m.Exp)
        {
            startingLevel++;
            LuaLevelingRules.OnLevelUp(m, startingLevel);
            LuaPassiveHooks.RunOnLevelUpHooks(m, startingLevel);
            if (!_leveledMembers.Contains(m))
                _leveledMembers.Add(m);
        }
        m.Level = startingLevel;
    }

    // Same shape as ApplyXpAndFireLevelUps but for the active job. Loops on
    // level crossovers against the job's JP table; pushes JobLeveledMembers
    // once per crossover for the sigil-pick sequence.
    private void ApplyJpAndFireJobLevelUps(PartyMember m, int jpGain)
    {
        jpGain = LuaPassiveHooks.ModifyJpGain(m, jpGain);

        int startingLevel = m.currentJob.jobLevel;
        m.currentJob.jobPoints += jpGain;
        // Each crossover adds another entry, so two job levels give two sigil picks.
        while (LuaLevelingRules.GetJpForLevel(m, startingLevel + 1) <= m.currentJob.jobPoints)
        {
            startingLevel++;
            LuaLevelingRules.OnJobLevelUp(m, startingLevel);
            _jobLeveledMembers.Add(m);
        }
        m.currentJob.jobLevel = startingLevel;
    }

    /// <summary>
    /// After the death animation an enemy is taken off stage, and the survivors in its column move
    /// up to close the gap.
    /// </summary>
    public IEnumerator HandleDeathAndContinue(BattleUnit unit)
    {
        yield return presenter.PlayDeathSequence(unit);

        if (unit.IsEnemy)
        {
            unit.MarkOffStage();
            yield return AdvanceEnemyColumn(unit.Position.Column);
            UpdateForecast();
        }
    }
    /// <summary>
    /// Zeroes HP, barrier, charge and readiness and marks the unit dead. It drops the unit from
    /// both queues and from players' remembered targets, then starts status removal in the
    /// background. Fallen players are remembered for wounding on victory.
    /// </summary>
    public void KillUnit(BattleUnit unit)
    {
        DisarmBaselineForecastCache();
        BattleLog.Add(BattleLog.Kind.Death, unit.IsEnemy ? $"{BattleLog.Name(unit)} is defeated" : $"{BattleLog.Name(unit)} is knocked out");
        unit.CurrHP = 0;
        unit.barrier = 0;
        unit.HasDied = true;

        if (unit is BattlePlayer playerUnit) fellThisBattle.Add(playerUnit);

        unit.PendingCharge = null;
        unit.Cp = 0;
        unit.Rp = 0;

        readyQueue = new Queue<BattleUnit>(readyQueue.Where(u => u != unit));
        chargeQueue = new Queue<ActionInstance>(chargeQueue.Where(ai => ai.caster != unit));

        ClearLastTarget(unit);

        StartCoroutine(RemoveStatusesOnDeath(unit));
    }
    private void ClearLastTarget(BattleUnit unit)
    {
        if (unit == null) return;
        foreach (var player in playerUnits)
        {
            if (player.partyMember.LastTargetId == unit.UnitID)
            {
                player.partyMember.LastTargetName = null;
                player.partyMember.LastTargetId = -1;
            }
        }
    }

    /// <summary>
    /// Removes every status on the unit, then the statuses it applied that end on their applier's
    /// death, iterating over copies of both collections. The baseline cache is dropped after each
    /// removal.
    /// </summary>
    private IEnumerator RemoveStatusesOnDeath(BattleUnit unit)
    {
        if (unit == null) yield break;

        // 1) Remove every status on the dead unit.
        foreach (var status in new List<StatusInstance>(unit.member.AllStatuses.Values))
        {
            yield return unit.member.BattleRemoveStatus(status, unit);
            DisarmBaselineForecastCache();
        }

        // 2) Remove statuses this unit applied that end on their applier's death.
        foreach (var status in new List<StatusInstance>(unit.SentStatuses))
        {
            if (status?.Header?.Json == null) continue;
            if (!status.Header.Json.removalOnApplierDeath) continue;
            var victim = status.Target;
            if (victim == null) continue;
            yield return victim.member.BattleRemoveStatus(status, victim);
            DisarmBaselineForecastCache();
        }
    }
    /// <summary>
    /// Only living enemies occupy a slot.
    /// </summary>
    public bool IsEnemyPositionEmpty(int row, int column)
    {
        return !enemyUnits.Any(e => e.IsAlive() && e.Position.Row == row && e.Position.Column == column);
    }

    /// <summary>
    /// Creates an enemy in an empty slot and registers it in every list. It logs and shows the
    /// enemy, redraws the forecast and runs its load script. The summon is appended at the end of
    /// roster rather than placed in BuildRoster's order. Returns null for an occupied slot or an
    /// unknown id.
    /// </summary>
    private BattleEnemy SpawnEnemyInternal(string enemyId, int row, int column, bool animateIntro)
    {
        if (!IsEnemyPositionEmpty(row, column))
        {
            Debug.LogWarning($"[BattleController] Cannot summon '{enemyId}' to occupied slot ({row},{column}).");
            return null;
        }

        var header = GameDatabase.Instance.GetEnemy(enemyId);
        if (header == null)
        {
            Debug.LogError($"[BattleController] Enemy '{enemyId}' not found.");
            return null;
        }

        var enemy = new EnemyMember();
        enemy.InitializeFromHeader(header);

        var newEnemy = new BattleEnemy(enemy);

        newEnemy.SetPosition(Side.Enemy, row, column, float.MinValue, float.MinValue);
        newEnemy.InitializeID();

        enemyUnits.Add(newEnemy);
        allUnits.Add(newEnemy);
        roster.Add(newEnemy);
        // Summons count as encountered too.
        ProfileService.NotifyEnemyEncountered(enemy.EnemyID);
        BattleLog.Add(BattleLog.Kind.Unit, $"{BattleLog.Name(newEnemy)} joins the battle");

        presenter.AddUnit(newEnemy);
        if (animateIntro)
            presenter.PlayUnitIntroAsync(newEnemy);
        else
            presenter.SnapActorToPosition(newEnemy);

        UpdateForecast();

        if (LuaEnemyBehaviorExecutor.Instance != null)
            LuaEnemyBehaviorExecutor.Instance.Run(LuaEnemyBehaviorExecutor.Instance.RunOnLoad(newEnemy));

        return newEnemy;
    }

    public BattleEnemy SummonEnemy(string enemyId, int row, int column)
    {
        return SpawnEnemyInternal(enemyId, row, column, true);
    }

    // Placement without the intro animation.
    public BattleEnemy SpawnEnemyImmediate(string enemyId, int row, int column)
    {
        return SpawnEnemyInternal(enemyId, row, column, false);
    }

    /// <summary>
    /// Closes gaps in one column: the remaining on-stage enemies, in row order, move to rows 0, 1,
    /// 2 and so on. Example: enemies in rows 1 and 2 move to rows 0 and 1.
    /// </summary>
    private IEnumerator AdvanceEnemyColumn(int column)
    {
        int targetRow = 0;
        var enemiesToMove = enemyUnits
            .Where(e => roster.Contains(e) && !e.IsOffStage && e.Position.Column == column)
            .OrderBy(e => e.Position.Row)
            .ToList();

        foreach (var e in enemiesToMove)
        {
            if (e.Position.Row != targetRow)
            {
                BattleLog.Add(BattleLog.Kind.Unit, $"{BattleLog.Name(e)} moves up to the {BattleLog.Row(e, targetRow)}");
                e.ChangeRow(targetRow);
                yield return presenter.MoveEnemyToRow(e, targetRow);
            }
            targetRow++;
        }
    }
    #endregion
    /// <summary>
    /// Ids found in the action data become active sigils and ids in the passive data become passive
    /// ones. An id in both counts as active, and unknown ids are logged and skipped.
    /// </summary>
    public static List<Sigil> BuildSigilsFromIds(IEnumerable<string> ids)
    {
        var sigils = new List<Sigil>();
        foreach (var id in ids)
        {
            if (GameDatabase.Instance.GetAction(id) != null)
                sigils.Add(new Sigil { Type = Sigil.SigilType.Active, SigilId = id });
            else if (GameDatabase.Instance.GetPassive(id) != null)
                sigils.Add(new Sigil { Type = Sigil.SigilType.Passive, SigilId = id });
            else
                Debug.LogWarning($"Sigil '{id}' not found in ActionDb or PassiveDb");
        }
        return sigils;
    }

    /// <summary>
    /// End-of-battle cleanup for both outcomes. It runs Lua onBattleEnd, awaits each OnBattleEnd
    /// callback in order and removes all party statuses. It then copies persistent action variables
    /// back to the members' known actions, deactivating temporary ones, and clears remembered
    /// targets.
    /// </summary>
    private IEnumerator HandleBattleEnd(bool victory)
    {
        // Hook: battle end
        yield return LuaHookDispatcher.Run("onBattleEnd", victory);
        if (OnBattleEnd != null)
        {
            foreach (Func<bool, IEnumerator> callback in OnBattleEnd.GetInvocationList())
                yield return callback(victory);
        }

        // 1) Remove all statuses from the party.
        foreach (var player in playerUnits)
        {
            var statuses = new List<StatusInstance>(player.member.AllStatuses.Values);
            foreach (var s in statuses)
                yield return player.member.BattleRemoveStatus(s, player);
        }

        foreach (var player in playerUnits)
            presenter.PlayReadyAnimation(player);

        // 2) Serialize back
        foreach (var p in playerUnits)
        {
            foreach (var kvp in p.ActiveActions)
            {
                var inst = kvp.Value;
                if (p.member.AllKnownActions.TryGetValue(kvp.Key, out var orig))
                {
                    foreach (var pv in inst.persistentVariables)
                        orig.persistentVariables[pv.Key] = pv.Value;
                    if (orig.isTemporary)
                        orig.isActive = false;
                }
            }
        }

        // 3) Clear out last target
        ClearAllLastTargets();
    }

    private void ClearAllLastTargets()
    {
        foreach (var player in playerUnits)
        {
            player.partyMember.LastTargetName = null;
            player.partyMember.LastTargetId = -1;
        }
    }

    /// <summary>
    /// Battle variable key prefix for each unit's last action, completed with its UnitID.
    /// </summary>
    const string LastActionPrefix = "unit_last_action_";
}
