/// Tutorial tip popups.
///
/// A popup appears once, the first time its event happens in a run. Most tips are request-based:
/// the game component that notices the event asks for its tip, and the queue shows it once the
/// player can use it. Battle tips are offered each turn instead, each behind a live condition, such
/// as an encounter with rule text or a control effect one of our units has landed.
/// Some relate to more specific sites (boss vs. elite fights, shops, rest sites).
/// 
/// Adding a tip: write the page text in Assets/StreamingAssets/Data/tutorial_tips.json under a new id,
/// then call TutorialTips.Request("the id", ...) where the event happens. A tip never shows twice
/// for the same profile; ProfileService remembers which ones have been seen.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public static class TutorialTips
{
    private const string TipsFile = "Data/tutorial_tips.json";
    
    // A beat after the event so the screen has settled before the popup arrives.
    private const float SettleDelay = 0.4f;
    
    /// How many tips may be waiting at once when a battle turn offers more.
    private const int MaxTipsPerBattleTurn = 2;
    
    /// OnMapReady is polled; it rechecks at most this often.
    private const float MapCheckInterval = 0.5f;
    private static float nextMapCheck;
    
    /// Someone on our side has caught an enemy with a control effect this battle.
    private static bool crowdControlLanded;

    // Loaded lazily from Data/tutorial_tips.json.
    private static Dictionary<string, Tip> tips;

    #region Public API

    /// Overrides the profile setting when set.
    public static bool? ForceEnabled = null;

    /// True when tip popups should appear at all.
    public static bool Enabled =>
        BattleController.PresenterOverride == null &&
        (ForceEnabled ?? (!Application.isBatchMode && ProfileService.TutorialTipsEnabled));
    
    /// True while a popup on screen owns what comes next, so nothing else appears over it.
    public static bool BlocksInput => TutorialTipPopup.BlocksInput;

    /// True while a popup is on screen.
    public static bool IsShowing => TutorialTipPopup.IsOpen;

    /// The tip on screen, or null.
    public static string CurrentTipId => TutorialTipPopup.CurrentTipId;

    /// True while one is waiting its turn to appear.
    public static bool HasPending => pending.Count > 0;

    /// True when the popup holding focus belongs to this owner.
    public static bool IsTipFocusOwner(object owner) =>
        TutorialTipPopup.IsFocusOwner(owner);

    /// Whether this player has already been shown the tip.
    public static bool HasSeen(string id) {
        // A tip still waiting in line counts as seen here, so it cannot be queued a second time
        // before it appears.
        if (requested.Contains(id)) {
            return true;
        }
        if (!ProfileService.HasSeenTutorialTip(id)) {
            return false;
        }
        // Caches the profile answer so later checks skip the profile lookup.
        requested.Add(id);
        return true;
    }

    /// The setting switch.
    public static void SetEnabled(bool enabled) {
        // An override that is already set follows the switch, so the change takes effect even when
        // the profile setting would be ignored.
        if (ForceEnabled.HasValue) {
            ForceEnabled = enabled;
        }
        ProfileService.SetTutorialTipsEnabled(enabled);
        // Turning tips off also empties the queue, so nothing already waiting appears afterwards.
        if (!enabled) {
            DropPending();
        }
    }

    /// Forget all tips.
    public static void ResetSeen() {
        requested.Clear();
        DropPending();
        ProfileService.ResetTutorialTips();
    }

    /// Ask for a tip. Does nothing when disabled, already seen, or its text is missing.
    ///
    /// The request waits in line and shows once its delay has passed, if its condition still holds.
    public static bool Request(string id, Func<bool> relevant = null, float delay = SettleDelay) {
        // The seen check also covers ids waiting in the queue, so repeated events never stack the
        // same tip.
        if (string.IsNullOrEmpty(id) || !Enabled || HasSeen(id)) {
            return false;
        }
        var tip = Get(id);
        // A tip with no pages has nothing to show and is refused before it is marked as requested.
        if (tip == null || tip.pages == null || tip.pages.Count == 0) {
            return false;
        }
        // Marked before it appears; the id is taken back if the tip is later dropped unshown.
        requested.Add(id);
        pending.Add(new Pending {
            id = id,
            tip = tip,
            relevant = relevant,
            showAt = Time.realtimeSinceStartup + delay,
        });
        TutorialTipPopup.EnsureExists();
        return true;
    }

    /// The next tip to show, once its settle time has passed. Also drops any whose moment is over
    /// (the player never opened the relevant menu in time), so nothing pops up late and out of
    /// context at some unrelated moment.
    internal static Pending TakeNext() {
        // The queue is in request order and only its head is checked, so a later tip with a
        // shorter delay waits behind an earlier one.
        while (pending.Count > 0) {
            var next = pending[0];
            // The head is not yet due; nothing behind it is considered this call.
            if (Time.realtimeSinceStartup < next.showAt) {
                return null;
            }
            pending.RemoveAt(0);
            if (Enabled && StillRelevant(next)) {
                return next;
            }
            // A dropped tip is forgotten, so its event can ask for it again later in the run.
            requested.Remove(next.id);
        }
        return null;
    }

    /// Mark a tip seen once it has actually appeared.
    internal static void MarkShown(string id) {
        // Written to the profile only here, after the popup appeared; a request alone is kept only
        // in memory.
        ProfileService.MarkTutorialTipSeen(id);
    }

    /// Put a tip on screen regardless of seen status or settings.
    internal static void ForceShow(string id) {
        var tip = Get(id);
        if (tip == null) {
            return;
        }
        requested.Add(id);
        // No condition and no delay, so it is due at once and only a disabled setting can drop it.
        pending.Add(new Pending { id = id, tip = tip, showAt = Time.realtimeSinceStartup });
        TutorialTipPopup.EnsureExists();
    }

    #endregion

    #region Pending tips

    /// True while the tip's moment is still open, or when it has no condition. A tip whose
    /// condition throws is dropped along with ones whose condition has passed.
    private static bool StillRelevant(Pending tip) {
        if (tip.relevant == null) {
            return true;
        }
        try {
            return tip.relevant();
        } catch (Exception e) {
            Debug.LogError($"[TutorialTips] Relevance check for '{tip.id}' threw: {e.Message}");
            // Treated as no longer relevant so one faulty condition cannot stall the queue.
            return false;
        }
    }

    /// For when tips have stopped being wanted (setting off, a reset). The ids are taken back so
    /// they are not treated as seen without ever having appeared.
    private static void DropPending() {
        // Ids go back before the list is cleared; clearing first would leave them counted as seen.
        foreach (var tip in pending) {
            requested.Remove(tip.id);
        }
        pending.Clear();
    }
    #endregion
    

    #region JSON
    
    /// Look up a tip by id.
    public static Tip Get(string id) {
        EnsureLoaded();
        // Keys were trimmed and lowered on load while lookups use the id as given, so a mixed-case
        // id never matches.
        return tips.TryGetValue(id, out var tip) ? tip : null;
    }

    /// Every id the file defines.
    public static IEnumerable<string> AllIds {
        get {
            EnsureLoaded();
            return tips.Keys;
        }
    }

    private static void EnsureLoaded() {
        if (tips != null) {
            return;
        }
        // Created before the file is read, so a missing or broken file leaves an empty set and is
        // not retried.
        tips = new Dictionary<string, Tip>(StringComparer.Ordinal);
        string path = Path.Combine(Application.streamingAssetsPath, TipsFile);
        try {
            if (!File.Exists(path)) {
                Debug.LogWarning($"[TutorialTips] No tips file at {path}.");
                return;
            }
            // The file is one JSON object mapping each id to its tip.
            var loaded = JsonConvert.DeserializeObject<Dictionary<string, Tip>>(File.ReadAllText(path));
            if (loaded == null) {
                return;
            }
            foreach (var pair in loaded) {
                // Blank ids and null entries are skipped; on duplicate keys after trimming and
                // lowering, the last one wins.
                if (!string.IsNullOrWhiteSpace(pair.Key) && pair.Value != null) {
                    tips[pair.Key.Trim().ToLowerInvariant()] = pair.Value;
                }
            }
        } catch (Exception e) {
            Debug.LogError($"[TutorialTips] Could not read {TipsFile}: {e.Message}");
        }
    }

    public sealed class Tip {
        public string title;
        public List<string> pages = new List<string>();

        /// The UI elements the tip talks about, so the popup can point at them.
        public List<string> arrows = new List<string>();

        /// Screen placement for the popup box.
        public string position;
    }

    internal sealed class Pending {
        public string id;
        public Tip tip;
        public Func<bool> relevant;
        public float showAt;

    }
    #endregion

    #region Map
    
    private static readonly HashSet<string> requested = new HashSet<string>(StringComparer.Ordinal);
    private static readonly List<Pending> pending = new List<Pending>();

    #endregion

    #region Triggers

    /// Opened from a run's start, once the field menu is on screen.
    public static void OnRunStartMenu() => Request("party", FieldMenuOpen, delay: 1f);
    public static void OnPartyMenuMain(FieldMenu menu) {
        if (!Enabled ||
            menu == null ||
            menu.IsInspectCopy ||
            menu.IsVictoryFlowActive ||
            menu.IsJobSwitchSession ||
            menu.IsStatAllocationSession) {
            return;
        }
        Request("party_menu", () => menu != null && menu.isActiveAndEnabled && menu.currentState == FieldMenu.FieldMenuState.Main, delay: 0.6f);
        if ((ExpeditionState.Instance?.party?.PartyMembers?.Count ?? 0) >= 2) {
            Request("formation", () => menu != null && menu.isActiveAndEnabled && menu.currentState == FieldMenu.FieldMenuState.Main, delay: 0.6f);
        }
    }

    /// On the map and free to move.
    public static void OnMapReady() {
        // Called every frame; the interval keeps the checks to about two per second.
        if (Time.realtimeSinceStartup < nextMapCheck) {
            return;
        }
        nextMapCheck = Time.realtimeSinceStartup + MapCheckInterval;
        if (!Enabled) {
            return;
        }
        Request("map", MapTakesInput);
        // Checked before scanning owned items, so the scan stops once the tip is seen or queued.
        if (!HasSeen("key_items") && OwnsKeyItem()) {
            Request("key_items", MapTakesInput);
        }
    }

    /// The player can act in battle. Offers the battle tips whose conditions hold, no more than
    /// the per-turn budget allows.
    public static void OnBattleInputWindow() {
        var battle = BattleController.Instance;
        if (!Enabled || battle == null) {
            return;
        }
        string formation = ExpeditionState.Instance?.currentFormation;
        // Tips already waiting use up the turn's budget; with two waiting, no new battle tip is
        // offered.
        int budget = MaxTipsPerBattleTurn - pending.Count;

        // Tips are offered in this order, so earlier ones take the budget first when several
        // apply.
        Offer("battle", () => true, ref budget);
        Offer("rows", () => AnyEnemyBehindAnother(battle), ref budget);
        Offer("boss", () => FormationPools.IsBossFormation(formation), ref budget);
        Offer("elite", () => FormationPools.IsEliteFormation(formation), ref budget);
        Offer("enemy_rules", () => AnyEnemyRule(battle), ref budget);
        // The flag clears only when its tip is actually queued, so a full budget keeps it for a
        // later turn.
        if (Offer("diminishing_returns", () => crowdControlLanded, ref budget)) {
            crowdControlLanded = false;
        }
        Offer("interrupts", () => PartyKnowsAnInterrupt(battle), ref budget);
        Offer("statuses", () => AnyVisibleStatus(battle), ref budget);
        Offer("knocked_out", () => AnyPartyMemberDown(battle), ref budget);
    }

    private static bool Offer(string id, Func<bool> condition, ref int budget) {
        // Budget and seen status are checked before the condition, so the scans run only when the
        // tip can still be offered.
        if (budget <= 0 || HasSeen(id) || !condition()) {
            return false;
        }
        // Every battle tip waits for the player's own command input, whatever the condition that
        // offered it.
        if (!Request(id, BattleInputOpen)) {
            return false;
        }
        // Counts only tips that were actually queued.
        budget--;
        return true;
    }

    /// Someone on our side has just caught an enemy with a control effect. Remembered here, and
    /// shown a moment later through the same battle input window as every other in-battle tip.
    public static void OnCrowdControlLanded() {
        // Nothing is recorded once the tip is seen, so the flag cannot linger with no tip to show.
        if (Enabled && !HasSeen("diminishing_returns")) {
            crowdControlLanded = true;
        }
    }

    /// The player has chosen a battle command that shows the actions its unit actually knows.
    public static void OnAbilityListOpened() => Request("abilities", BattleInputOpen);

    #endregion

    #region Non-battle triggers
    public static void OnVictoryScreen() =>
        Request("victory",
            () => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            delay: 1.5f);

    /// A sigil is to be picked; shown while the field menu is open.
    public static void OnSigilPick() => Request("sigil_pick", FieldMenuOpen, delay: 0.8f);

    /// A level-up has stat points to spend; shown while the field menu is open.
    public static void OnStatPointsToSpend() => Request("level_up", FieldMenuOpen, delay: 0.8f);

    public static void OnEventShown(string eventId) {
        if (!Enabled) {
            return;
        }
        string tip;
        switch (eventId) {
            case "rest_site":
                tip = "inn";
                break;
            case "treasure_chest":
                tip = "treasure";
                break;
            default:
                // Any other event counts only when it sits on a mystery node; otherwise no tip is
                // asked for.
                tip = IsOnMysteryNode() ? "event" : null;
                break;
        }
        if (tip != null) {
            Request(tip, EventTakesInput);
        }
    }

    public static void OnShopOpened() =>
        Request("shop", () => ShopMenu.Instance != null && ShopMenu.Instance.IsShowing);

    public static void OnRecruitShown() =>
        Request("recruit", () => SlayRecruitSceneTransition.Instance == null ||
                                 !SlayRecruitSceneTransition.Instance.InTransition);

    #endregion

    #region Conditions

    // Below are the functions used by tips gated by conditions

    private static bool FieldMenuOpen() =>
        FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy;

    /// The player can move, and no menu is layered on top of the map.
    private static bool MapTakesInput() {
        var player = Map.MapPlayerTracker.Instance;
        return player != null && player.isActiveAndEnabled && !player.Locked && !FieldMenuOpen();
    }

    // The command menu for our unit, which is when battle actions can be picked.
    private static bool BattleInputOpen() {
        var battle = BattleController.Instance;
        var view = BattleView.Instance;
        // False once the victory screen is up, so a battle tip left waiting is dropped instead of
        // showing over it.
        if (battle == null || view == null || !battle.battleInProgress || view.IsVictoryScreenShowing) {
            return false;
        }
        // Only on our unit's turn and between actions; an enemy turn or an action playing out
        // blocks the tip.
        if (!battle.isTakingTurn || battle.isActionInProgress || battle.currentUnit == null || battle.currentUnit.IsEnemy) {
            return false;
        }
        // Battle targeting, or a command list or the command menu is showing.
        return view.IsCommandListMenuShowing
            || battle.IsTargetSelecting
            || view.CommandMenuRoot.gameObject.activeInHierarchy && view.IsCommandMenuShowing;
    }

    private static bool EventTakesInput() =>
        EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput;

    private static bool OwnsKeyItem() =>
        ExpeditionState.Instance != null && ExpeditionState.Instance.GetOwnedKeyItems().Any();

    /// The player stands on a "?" node, the last one on the map's path.
    private static bool IsOnMysteryNode() {
        var map = ExpeditionState.Instance?.currentSlayMap;
        // A missing or empty path means no current node.
        if (map?.path == null || map.path.Count == 0) {
            return false;
        }
        // The current node is the last entry in the path.
        var node = map.GetNode(map.path[map.path.Count - 1]);
        return node != null && node.nodeType == Map.NodeType.Mystery;
    }

    // Per-turn scans for battle tips

    /// A living enemy carries a shown status of the "generic" category.
    private static bool AnyEnemyRule(BattleController battle) {
        foreach (var enemy in battle.enemyUnits) {
            if (enemy != null && enemy.IsAlive()) {
                foreach (var status in enemy.member.GetAllActiveStatuses()) {
                    // Only statuses that are displayed count, so hidden rule statuses never
                    // trigger the tip.
                    if (IsShown(status) && status.Header.Json.category == "generic") {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// A shown buff or debuff, so the first-buff tip only appears when one actually exists.
    private static bool AnyVisibleStatus(BattleController battle) {
        foreach (var unit in battle.Roster) {
            // Statuses on fallen units do not count.
            if (unit == null || !unit.IsAlive()) {
                continue;
            }
            foreach (var status in unit.member.GetAllActiveStatuses()) {
                if (!IsShown(status)) {
                    continue;
                }
                string category = status.Header.Json.category;
                if (category == "buff" || category == "debuff") {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool AnyEnemyBehindAnother(BattleController battle) {
        foreach (var enemy in battle.enemyUnits) {
            // Units removed from battle are skipped even while still alive.
            if (enemy != null && enemy.IsAlive() && !enemy.IsRemovedFromBattle 
                && BattleTargeting.IsEnemyBackRow(enemy, battle.enemyUnits)) {
                return true;
            }
        }
        return false;
    }

    // Actions that interrupt a cast.
    private static readonly string[] InterruptActions = { "bash", "pummel", "breath_taker" };

    private static bool PartyKnowsAnInterrupt(BattleController battle) {
        foreach (var player in battle.playerUnits) {
            if (player == null) {
                continue;
            }
            foreach (string action in InterruptActions) {
                // Looks up each unit's active actions by key; one known interrupt on any unit is
                // enough.
                if (player.ActiveActions.ContainsKey(action)) {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool AnyPartyMemberDown(BattleController battle) {
        foreach (var player in battle.playerUnits) {
            // A null slot is not treated as a downed member.
            if (player != null && !player.IsAlive()) {
                return true;
            }
        }
        return false;
    }

    private static bool IsShown(StatusInstance status) =>
        status?.Header?.Json != null && !status.Header.Json.hidden;

    #endregion
}
