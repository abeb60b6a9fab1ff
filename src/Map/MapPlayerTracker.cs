/*
 * Moves the player across the generated map and starts whatever each chosen node holds. While the
 * tracker is unlocked, Update reads keyboard and gamepad input each frame. It pans the map, moves
 * a pointer sprite among the nodes that CanSelectNode accepts, and selects a node on Confirm. A
 * selection saves the run, appends the node's point to the map path, refreshes the view and raises
 * the floor number. It then waits for a camera glide before EnterNode opens a battle, event
 * screen, shop or recruit scene by node type. Locked is the shared gate: each step sets it while
 * it runs and its close callback clears it, and each unlock schedules an autosave one frame later.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using Coroutine = UnityEngine.Coroutine;
using UnityEngine.SceneManagement;

namespace Map
{
    public class MapPlayerTracker : MonoBehaviour
    {
        public bool lockAfterSelecting;
        public MapManager mapManager;
        public MapView view;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so a
        /// newer tracker's registration is not wiped. The static Enter methods reach the live
        /// tracker through it.
        /// </summary>
        public static MapPlayerTracker Instance;
        /// <summary>
        /// Backing flag for Locked. While it is true, Update ignores input and CanSelectNode
        /// rejects every node.
        /// </summary>
        private bool _locked;

        /// <summary>True once the view has laid out the nodes of the map this tracker walks.</summary>
        public bool LayoutBuilt => view != null && mapManager?.CurrentMap != null && view.Map == mapManager.CurrentMap
                                   && view.MapNodes.Count > 0;

        /// <summary>
        /// Only a change from true to false schedules an autosave. Setting true, or setting false
        /// when already false, just stores the value.
        /// </summary>
        public bool Locked
        {
            get => _locked;
            set
            {
                var wasLocked = _locked;
                _locked = value;
                if (wasLocked && !value)
                {
                    // Defer to the next frame: handlers unlock BEFORE the rest of their own
                    // body runs, so saving right at the transition would snapshot step-N
                    // state while the expedition actions that follow (equip, gold, upgrade)
                    // mutate ExpeditionState. Restart on repeated unlocks so the save always
                    // lands after the current step's state changes have settled.
                    if (pendingAutosave != null)
                        StopCoroutine(pendingAutosave);
                    pendingAutosave = StartCoroutine(AutosaveNextFrameIfStillUnlocked());
                }
            }
        }

        /// <summary>
        /// Waits one frame, then saves the run and flushes the profile, but only if nothing has
        /// locked the tracker again in the meantime.
        /// </summary>
        private IEnumerator AutosaveNextFrameIfStillUnlocked()
        {
            yield return null; // everything triggered by this step has run by now
            // Cleared first so the Locked setter never tries to stop a coroutine that has already
            // finished.
            pendingAutosave = null;
            if (_locked)
                yield break; // already heading into its next step; that step's save covers this
            // Quit-and-continue must resume on the map, not in the step that just finished.
            RunSaveService.Save();
            ProfileService.SyncRunProgress(); // quit-continue must survive a hard exit
            ProfileService.FlushIfDirty();
        }

        /// <summary>
        /// Offset, scale and wiggle of the pointer sprite that LateUpdate keeps beside the
        /// highlighted node.
        /// </summary>
        [Header("Keyboard Navigation")]
        [SerializeField]
        private Vector3 keyboardFingerOffset = new Vector3(0.7f, 0f, -0.1f);

        [SerializeField] private float keyboardFingerScale = 5f;
        [SerializeField] private float keyboardFingerWiggleAmplitude = 0.05f;
        [SerializeField] private float keyboardFingerWiggleSpeed = 10f;

        [Header("Map Panning")]
        [Tooltip("World units/sec the map pans at full arrow-key hold or full right-stick deflection.")]
        [SerializeField] private float mapPanSpeed = 8f;
        [Tooltip("Seconds for the map to glide onto the current node after a selection, before the transition plays.")]
        [SerializeField] private float centerOnNodeDuration = 0.5f;

        /// <summary>
        /// Handle of the scheduled autosave, so a repeated unlock can cancel it before starting a
        /// new one.
        /// </summary>
        private Coroutine pendingAutosave;
        /// <summary>
        /// Node the keyboard pointer rests on. It is set only through SetKeyboardHighlight, which
        /// requires the node to be selectable.
        /// </summary>
        private MapNode keyboardHighlightedNode;
        private Transform keyboardFinger;
        /// <summary>
        /// Latches after a Confirm press and clears only once the Confirm keys are released, so
        /// holding Confirm selects one node instead of one per frame.
        /// </summary>
        private bool confirmConsumed;
        /// <summary>
        /// Navigation repeat state, kept on the tracker and passed by reference to
        /// NavigationInputHelper every frame, whether input is blocked or read.
        /// </summary>
        private bool navigationConsumed;
        private Vector2? lastNavigationDirection;
        private float nextNavigationRepeatTime;
        /// <summary>
        /// Cached in Awake and fetched again on demand if Camera.main was null at that time.
        /// </summary>
        private Camera mapCamera;
        /// <summary>
        /// Name of the ExpeditionState counter that holds the remaining Winged Boots hops.
        /// </summary>
        private const string WingedBootsChargeKey = "winged_boots_charges";
        private const string ReturningHeroEventId = "returning_hero";
        private const string RestSiteEventId = "rest_site";
        private const string StoreEventId = "store";
        private const string TreasureEventId = "treasure_chest";
        // Every map floor uses the same adventure-shop stock pool now.
        private const string SlayMapShopPoolId = "act1_shop";

        private void Awake()
        {
            Instance = this;
            mapCamera = Camera.main;
            // Paired with the unsubscribe in OnDestroy, so a destroyed tracker is not called by
            // the static event.
            CursorModeService.MouseModeActivated += HandleMouseModeActivated;
        }

        private void OnDestroy()
        {
            CursorModeService.MouseModeActivated -= HandleMouseModeActivated;
            // The pointer is a standalone GameObject, not a child of this one, so it has to be
            // destroyed here by hand.
            if (keyboardFinger != null)
                Destroy(keyboardFinger.gameObject);
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Input is read only when the tracker is unlocked, no field menu is open, a map and view
        /// exist and tutorial tips allow input. Otherwise the highlight is dropped and the
        /// navigation state is still synced, so a held direction is not replayed on unlock.
        /// </summary>
        private void Update()
        {
            var fieldMenuOpen = FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy;
            if (Locked || fieldMenuOpen || mapManager?.CurrentMap == null || view == null || TutorialTips.BlocksInput)
            {
                ClearKeyboardHighlight();
                NavigationInputHelper.SyncNavigationState(
                    ref navigationConsumed, ref lastNavigationDirection, ref nextNavigationRepeatTime);
                return;
            }

            TutorialTips.OnMapReady();

            // Hold-to-pan: arrow/WASD keys (the same navigate keys the keyboard cursor uses) plus
            // right-stick deflection. Pans the map's parent view — nodes aren't selectable until
            // Locked, so panning can't collide with node input.
            if (view.Scroll != null)
            {
                Vector2 panIntent = GetPanIntent();
                // Ignores deflections shorter than 0.01 (0.0001 squared). Unscaled delta time
                // keeps panning working while the time scale is zero.
                if (panIntent.sqrMagnitude > 0.0001f)
                    view.Scroll.Pan(panIntent * mapPanSpeed * Time.unscaledDeltaTime);
            }

            // Recomputed every frame, because unlocks, path changes and Winged Boots charges all
            // change which nodes pass CanSelectNode.
            var selectableNodes = GetSelectableNodes();
            // Drops a highlight that is no longer valid, for example the old row after a move.
            if (keyboardHighlightedNode != null && !selectableNodes.Contains(keyboardHighlightedNode))
                ClearKeyboardHighlight();

            // Auto-highlights only in keyboard mode. A navigate press below switches to keyboard
            // mode first.
            if (keyboardHighlightedNode == null && CursorModeService.IsKeyboardMode && selectableNodes.Count > 0)
                SetKeyboardHighlight(GetInitialKeyboardNode(selectableNodes));

            Vector2? navigationDirection = NavigationInputHelper.GetNavigationDirection(
                ref navigationConsumed, ref lastNavigationDirection, ref nextNavigationRepeatTime);
            if (navigationDirection.HasValue && selectableNodes.Count > 0)
            {
                CursorModeService.RequestKeyboardMode();
                // With nothing highlighted yet, the first press picks the node nearest screen
                // center instead of moving in the pressed direction.
                var nextNode = keyboardHighlightedNode == null
                    ? GetInitialKeyboardNode(selectableNodes)
                    : FindDirectionalNode(keyboardHighlightedNode, selectableNodes, navigationDirection.Value);
                if (nextNode != null)
                    SetKeyboardHighlight(nextNode);
            }

            var bindings = KeyBindingManager.Instance;
            if (bindings != null && !confirmConsumed && bindings.IsPressed(KeyBindingManager.GameAction.Confirm))
            {
                confirmConsumed = true;
                // Confirm with nothing highlighted first highlights the node nearest center and,
                // on the same press, selects it.
                if (keyboardHighlightedNode == null && selectableNodes.Count > 0)
                {
                    CursorModeService.RequestKeyboardMode();
                    SetKeyboardHighlight(GetInitialKeyboardNode(selectableNodes));
                }

                if (keyboardHighlightedNode != null && CanSelectNode(keyboardHighlightedNode))
                    SelectNode(keyboardHighlightedNode);
            }

            if (confirmConsumed && NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Confirm))
                confirmConsumed = false;
        }

        /// <summary>
        /// Runs after Update so the pointer follows the node's position for this frame. With the
        /// defaults the wiggle is sin(time × 10) × 0.05, a sway of ±0.05 units along x.
        /// </summary>
        private void LateUpdate()
        {
            if (keyboardFinger == null || keyboardHighlightedNode == null)
                return;

            var wiggle = Mathf.Sin(Time.unscaledTime * keyboardFingerWiggleSpeed) * keyboardFingerWiggleAmplitude;
            keyboardFinger.position = keyboardHighlightedNode.transform.position
                                      + keyboardFingerOffset
                                      + Vector3.right * wiggle;
        }

        /// <summary>
        /// Entry point for Confirm in Update and for outside callers. Choosing the store the player
        /// stands on reopens the shop without advancing.
        /// </summary>
        public void SelectNode(MapNode mapNode)
        {
            if (TutorialTips.BlocksInput)
                return;

            if (!CanSelectNode(mapNode))
                return;

            if (IsCurrentStore(mapNode))
            {
                ReopenStore();
                return;
            }

            SendPlayerToNode(mapNode);
        }

        /// <summary>
        /// True only for a Store node whose point equals the last path entry, which is where the
        /// player is standing.
        /// </summary>
        private bool IsCurrentStore(MapNode mapNode)
        {
            var path = mapManager?.CurrentMap?.path;
            return mapNode?.Node != null && path is { Count: > 0 } && mapNode.Node.nodeType == NodeType.Store
                                         && mapNode.Node.point.Equals(path[path.Count - 1]);
        }

        /// <summary>Player selects the Store they're already standing
        /// at: reopen the shop directly, without advancing along the path.</summary>
        private void ReopenStore()
        {
            EnterStoreNode();
        }

        // Sends the player to the node at the given point without the usual
        // selection checks. Returns false when the map isn't ready or there
        // is no node at that point.
        public bool ReenterNode(Vector2Int point)
        {
            if (Locked || mapManager?.CurrentMap == null || view == null) return false;
            var node = view.GetNode(point);
            if (node == null) return false;
            SendPlayerToNode(node);
            return true;
        }

        /// <summary>
        /// Each held key adds or subtracts 1 per axis, stick values are added on top, and the sum
        /// is clamped to length 1. For example, Right plus Up gives (1,1), clamped to about
        /// (0.707,0.707), so diagonals pan no faster than straight moves.
        /// </summary>
        private Vector2 GetPanIntent()
        {
            float horizontal = 0f;
            float vertical = 0f;

            // Same four remappable navigate actions the keyboard cursor uses — rebinding
            // them moves panning too, and arrows + WASD keep working by default.
            var bindings = KeyBindingManager.Instance;
            if (bindings != null)
            {
                if (bindings.IsHeld(KeyBindingManager.GameAction.NavigateRight)) horizontal++;
                if (bindings.IsHeld(KeyBindingManager.GameAction.NavigateLeft)) horizontal--;
                if (bindings.IsHeld(KeyBindingManager.GameAction.NavigateUp)) vertical++;
                if (bindings.IsHeld(KeyBindingManager.GameAction.NavigateDown)) vertical--;
            }

            horizontal += NavigationInputHelper.GetRightStickHorizontal();
            vertical += NavigationInputHelper.GetRightStickVertical();

            return Vector2.ClampMagnitude(new Vector2(horizontal, vertical), 1f);
        }

        /// <summary>
        /// Glides the map so the player's current node sits at viewport center, either
        /// animated or immediately.
        /// </summary>
        public void CenterOnCurrentNode(bool animate = true, bool instant = false)
        {
            MapNode currentNode = GetCurrentMapNode();
            if (currentNode == null || view?.Scroll == null)
                return;

            if (animate && !instant)
                view.Scroll.CenterOnAnimated(currentNode.transform.position, centerOnNodeDuration);
            else
                view.Scroll.CenterOnImmediate(currentNode.transform.position);
        }

        private MapNode GetCurrentMapNode()
        {
            // The current node is the last point on the path, so this returns null before the
            // first move.
            if (mapManager?.CurrentMap?.path == null || mapManager.CurrentMap.path.Count == 0 || view == null)
                return null;

            var currentPoint = mapManager.CurrentMap.path[mapManager.CurrentMap.path.Count - 1];
            return view.GetNode(currentPoint);
        }

        /// <summary>
        /// Checks run in order: lock or missing data rejects, an empty path allows the starting
        /// row, the current store is always allowed, then outgoing edges, then Winged Boots.
        /// </summary>
        public bool CanSelectNode(MapNode mapNode)
        {
            if (Locked || mapNode?.Node == null || mapManager?.CurrentMap?.path == null)
                return false;

            if (mapManager.CurrentMap.path.Count == 0)
                return mapNode.Node.point.y == 0;
            if (IsCurrentStore(mapNode))
                return true;

            var currentPoint = mapManager.CurrentMap.path.Last();
            var currentNode = mapManager.CurrentMap.GetNode(currentPoint);
            if (currentNode == null)
                return false;

            // Regular path move: the destination is already in the current
            // Node's outgoing edges.
            if (currentNode.outgoing.Any(point => point.Equals(mapNode.Node.point)))
                return true;

            // Winged Boots override: while a charge remains, the player can
            // hop one floor forward to any node in the next floor's row,
            // even without a graph edge. Charge is consumed on the actual
            // selection (see ConsumeWingedBootsChargeIfOffPath), not here — so
            // an aborted click doesn't burn it.
            return mapNode.Node.point.y == currentNode.point.y + 1
                   && ExpeditionState.Instance != null
                   && ExpeditionState.Instance.HasKeyItem("winged_boots")
                   && ExpeditionState.Instance.GetCounter(WingedBootsChargeKey) > 0;
        }

        private List<MapNode> GetSelectableNodes()
        {
            return view.MapNodes.Where(CanSelectNode).ToList();
        }

        /// <summary>
        /// Picks the selectable node closest to screen center by squared distance. OrderBy is
        /// stable, so ties go to the node that comes first in view order.
        /// </summary>
        private MapNode GetInitialKeyboardNode(List<MapNode> selectableNodes)
        {
            if (selectableNodes == null || selectableNodes.Count == 0)
                return null;

            // Prefer any node other than the store the player is standing on,
            // when there is one.
            var forwardNodes = selectableNodes.Where(node => !IsCurrentStore(node)).ToList();
            // If the current store is the only option, it stays eligible.
            if (forwardNodes.Count > 0)
                selectableNodes = forwardNodes;

            if (mapCamera == null)
                mapCamera = Camera.main;

            var screenCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            return selectableNodes
                .OrderBy(node => (GetScreenPosition(node) - screenCenter).sqrMagnitude)
                .FirstOrDefault();
        }

        /// <summary>
        /// Scores each candidate as its distance along the pressed direction plus four times its
        /// sideways distance, and the lowest score wins. Pressing right from (0,0), a node at
        /// (100,10) scores 100 + 40 = 140 and one at (60,50) scores 60 + 200 = 260, so the farther,
        /// straighter node wins.
        /// </summary>
        private MapNode FindDirectionalNode(MapNode current, List<MapNode> selectableNodes, Vector2 direction)
        {
            if (current == null || selectableNodes == null || selectableNodes.Count == 0)
                return null;

            var currentScreen = GetScreenPosition(current);
            var normalizedDirection = direction.normalized;
            // Rotates the direction by 90° to measure sideways offset.
            var perpendicular = new Vector2(-normalizedDirection.y, normalizedDirection.x);
            MapNode bestNode = null;
            var bestScore = float.PositiveInfinity;

            foreach (var node in selectableNodes)
            {
                if (node == null || node == current)
                    continue;

                var offset = GetScreenPosition(node) - currentScreen;
                var alongDirection = Vector2.Dot(normalizedDirection, offset);
                // Nodes level with or behind the current one are skipped. If nothing lies ahead
                // the method returns null and the highlight stays put.
                if (alongDirection <= 0f)
                    continue;

                var offAxis = Mathf.Abs(Vector2.Dot(perpendicular, offset));
                var score = alongDirection + offAxis * 4f;
                if (score >= bestScore)
                    continue;

                bestScore = score;
                bestNode = node;
            }

            return bestNode;
        }

        private Vector2 GetScreenPosition(MapNode node)
        {
            if (node == null)
                return Vector2.zero;

            if (mapCamera == null)
                mapCamera = Camera.main;

            // Without a camera it falls back to world position, so comparisons still work but in
            // world units.
            if (mapCamera == null)
                return node.transform.position;

            return mapCamera.WorldToScreenPoint(node.transform.position);
        }

        /// <summary>
        /// Ignores unselectable nodes without warning, so the highlight can only rest on nodes
        /// CanSelectNode accepts.
        /// </summary>
        private void SetKeyboardHighlight(MapNode node)
        {
            if (!CanSelectNode(node))
                return;

            keyboardHighlightedNode = node;
            EnsureKeyboardFinger();
            if (keyboardFinger != null)
                keyboardFinger.gameObject.SetActive(true);
        }

        /// <summary>
        /// Creates the pointer once from Resources. If the sprite fails to load it logs and
        /// returns, keyboardFinger stays null, and every later highlight retries the load and warns
        /// again; highlighting still works without a visible pointer.
        /// </summary>
        private void EnsureKeyboardFinger()
        {
            if (keyboardFinger != null)
                return;

            var sprite = Resources.Load<Sprite>("Sprites/RockOn");
            if (sprite == null)
            {
                Debug.LogWarning("[MapPlayerTracker] Could not load the battle finger sprite.");
                return;
            }

            var fingerObject = new GameObject("Map Keyboard Battle Finger");
            var spriteRenderer = fingerObject.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = sprite;
            // Sorting order 1000 draws the pointer above sprites with lower orders.
            spriteRenderer.sortingOrder = 1000;
            fingerObject.transform.localScale = Vector3.one * keyboardFingerScale;
            keyboardFinger = fingerObject.transform;
        }

        private void ClearKeyboardHighlight()
        {
            keyboardHighlightedNode = null;
            if (keyboardFinger != null)
                keyboardFinger.gameObject.SetActive(false);
        }

        private void HandleMouseModeActivated()
        {
            ClearKeyboardHighlight();
        }

        /// <summary>
        /// Order matters: save the pre-move state, spend a boots charge, lock, append the point and
        /// save the map, refresh the view, raise the floor, and only then glide and enter.
        /// </summary>
        private void SendPlayerToNode(MapNode mapNode)
        {
            RunSaveService.Save();
            ProfileService.SyncRunProgress(); // quit-continue must survive a hard exit
            ProfileService.FlushIfDirty();

            // Must run before the path is extended, because it compares against the last path
            // point, which would otherwise already be the destination.
            ConsumeWingedBootsChargeIfOffPath(mapNode);

            // Blocks input during the glide. Setting true does not schedule an autosave.
            Locked = true;
            ClearKeyboardHighlight();
            mapManager.CurrentMap.path.Add(mapNode.Node.point);
            mapManager.SaveMap();

            view.SetAttainableNodes();
            view.SetLineColors();

            mapNode.ShowSwirlAnimation();

            if (ExpeditionState.Instance != null)
            {
                ExpeditionState.Instance.currentFloorNumber++;
                FloorCounterUI.Instance?.UpdateDisplay(ExpeditionState.Instance.currentFloorNumber);
            }

            StartCoroutine(CenterThenEnterNode(mapNode));
        }

        private IEnumerator CenterThenEnterNode(MapNode mapNode)
        {
            // Glide first so the next menu/dialogue/battle/scene enters on a centered map
            // rather than teleporting when the player selects a distant node.
            if (view?.Scroll != null)
                yield return view.Scroll.CenterOnAnimated(mapNode.transform.position, centerOnNodeDuration);

            // Sets Locked to lockAfterSelecting. If that is false, this unlock schedules an
            // autosave for the next frame. Most Enter methods lock again in this same frame, so
            // that autosave then skips itself.
            Locked = lockAfterSelecting;
            EnterNode(mapNode);
        }

        /// <summary>
        /// Winged Boots user selected a node that isn't a real edge from the
        /// current node — burn one charge. The selection has already been
        /// validated by <see cref="CanSelectNode"/>, so by this point we
        /// know a charge is available.
        /// </summary>
        private void ConsumeWingedBootsChargeIfOffPath(MapNode mapNode)
        {
            if (mapManager?.CurrentMap?.path == null || mapManager.CurrentMap.path.Count == 0) return;
            var currentPoint = mapManager.CurrentMap.path.Last();
            var currentNode = mapManager.CurrentMap.GetNode(currentPoint);
            if (currentNode == null) return;
            if (currentNode.outgoing.Any(point => point.Equals(mapNode.Node.point))) return;
            // Skips when the destination is the current point, as when ReenterNode resends the
            // player to where they stand.
            if (currentPoint.Equals(mapNode.Node.point)) return;
            ExpeditionState.Instance?.TryConsumeCounter(WingedBootsChargeKey);
        }

        /// <summary>
        /// Node types not listed do nothing, which leaves the lock as CenterThenEnterNode set it.
        /// </summary>
        private static void EnterNode(MapNode mapNode)
        {
            switch (mapNode.Node.nodeType)
            {
                case NodeType.MinorEnemy:
                    EnterMinorEnemyNode(); break;
                case NodeType.EliteEnemy:
                    EnterEliteEnemyNode(); break;
                case NodeType.Boss:
                    EnterBossNode(); break;
                case NodeType.Recruit:
                    EnterRecruitNode(); break;
                case NodeType.Mystery:
                    EnterMysteryNode(); break;
                case NodeType.RestSite:
                    EnterRestSiteNode(); break;
                case NodeType.Store:
                    EnterStoreNode(); break;
                case NodeType.Treasure:
                    EnterTreasureNode(); break;
            }
        }

        /// <summary>
        /// Locks while the event screen is up. The callback given to Show unlocks, which also
        /// triggers the deferred autosave.
        /// </summary>
        private static void EnterRestSiteNode()
        {
            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }
            EventScreenController.Show(RestSiteEventId, () =>
            {
                if (Instance != null) Instance.Locked = false;
            });
        }

        private static void EnterStoreNode()
        {
            // Locked stays set while the shop is open, and Hidden fires when it closes.
            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }

            // Without a shop menu, fall back to the store event.
            var shop = ShopMenu.Instance;
            if (shop != null)
            {
                // Unsubscribes itself on the first Hidden, so each visit releases the lock exactly
                // once and handlers don't pile up across visits.
                void ReleaseAfterShop()
                {
                    shop.Hidden -= ReleaseAfterShop;
                    if (Instance != null) Instance.Locked = false;
                }

                shop.Hidden += ReleaseAfterShop;
                shop.ShowForPool(SlayMapShopPoolId);
                return;
            }

            EventScreenController.Show(StoreEventId, () =>
            {
                if (Instance != null) Instance.Locked = false;
            });
        }

        /// <summary>
        /// Same lock-and-release pattern as the rest site, using the treasure event.
        /// </summary>
        private static void EnterTreasureNode()
        {
            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }
            EventScreenController.Show(TreasureEventId, () =>
            {
                if (Instance != null) Instance.Locked = false;
            });
        }

        /// <summary>
        /// Only pool-rolled events go into UsedEventIds; the returning hero event does not. An
        /// empty event id falls back to a minor enemy battle.
        /// </summary>
        private static void EnterMysteryNode()
        {
            // A pending returning hero preempts the pool roll.
            var pendingReturn = ExpeditionState.Instance != null &&
                                ExpeditionState.Instance.PendingReturningMembers.Count > 0;
            var eventId = pendingReturn
                ? ReturningHeroEventId
                : EventPools.GetRandomEvent(MysteryEventPoolId);
            if (string.IsNullOrEmpty(eventId))
            {
                EnterMinorEnemyNode();
                return;
            }
            if (!pendingReturn)
                ExpeditionState.Instance?.UsedEventIds.Add(eventId);

            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }
            EventScreenController.Show(eventId, () =>
            {
                if (Instance != null)
                    Instance.Locked = false;
            });
        }

        /// <summary>
        /// Gives a zero-based floor: currentFloorNumber minus one, never below 0. For example, a
        /// floor number of 3 gives floor 2, and without ExpeditionState the result is 0.
        /// </summary>
        private static int GetCurrentSlayMapFloorNumber()
        {
            return Mathf.Max(0, (ExpeditionState.Instance?.currentFloorNumber ?? 1) - 1);
        }

        /// <summary>
        /// Builds act{N}_mystery from CurrentAct, raised to at least 1, so act 2 gives
        /// act2_mystery. If that pool has no events it falls back to act1_mystery.
        /// </summary>
        private static string MysteryEventPoolId
        {
            get
            {
                int act = ExpeditionState.Instance != null ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct) : 1;
                string actPool = $"act{act}_mystery";
                return EventPools.GetPoolEvents(actPool).Count > 0 ? actPool : "act1_mystery";
            }
        }

        private static void EnterMinorEnemyNode()
        {
            EnterBattleNode(FormationPools.GetRandomSlayMapFormation(GetCurrentSlayMapFloorNumber()));
        }

        private static void EnterEliteEnemyNode()
        {
            EnterBattleNode(FormationPools.GetRandomEliteFormationForSlayMap(GetCurrentSlayMapFloorNumber()));
        }

        /// <summary>Starts the Twin Finale boss battle derived from the map's
        /// remembered boss. Returns false when there is no such boss.</summary>
        public static bool EnterTwinFinaleBoss()
        {
            var twin = Ascension.TwinFinaleBossId(MapView.Instance?.Map?.bossFormationId);
            if (string.IsNullOrEmpty(twin))
                return false;

            EnterBattleNode(FormationPools.GetBossPoolChoiceForSlayMap(twin, GetCurrentSlayMapFloorNumber()));
            return true;
        }

        /// <summary>
        /// Uses the boss remembered on the map when one is set, and otherwise rolls a random boss
        /// for the floor.
        /// </summary>
        private static void EnterBossNode()
        {
            var boss = MapView.Instance?.Map?.bossFormationId;
            EnterBattleNode(string.IsNullOrEmpty(boss)
                ? FormationPools.GetRandomBossFormationForSlayMap(GetCurrentSlayMapFloorNumber())
                : FormationPools.GetBossPoolChoiceForSlayMap(boss, GetCurrentSlayMapFloorNumber()));
        }

        /// <summary>
        /// An empty formation id returns without starting a battle and without locking, so the map
        /// stays usable.
        /// </summary>
        private static void EnterBattleNode(FormationPools.PoolChoice choice)
        {
            if (string.IsNullOrEmpty(choice.formationId))
                return;
            StartBattle(choice.formationId);
        }

        /// <summary>Launch a specific encounter formation as a map battle.
        /// Returns false if no formation is given or no map is loaded.</summary>
        public static bool EnterBattle(string formationId)
        {
            if (string.IsNullOrEmpty(formationId) || Instance == null
                || Instance.mapManager?.CurrentMap == null || Instance.view == null)
                return false;

            StartBattle(formationId);
            return true;
        }

        /// <summary>
        /// Stores the formation and the scene to return to in ExpeditionState before leaving. It
        /// plays a transition when both TransitionManager and GameFlowController exist, and
        /// otherwise loads the Battle scene directly.
        /// </summary>
        private static void StartBattle(string formationId)
        {
            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }
            BootstrapSettings.DisableBootstraps = true;
            ExpeditionState.Instance.currentFormation = formationId;
            // Record where to come back after the battle.
            ExpeditionState.Instance.SetExpeditionVars("battle_return_scene",
                DynValue.NewString("SlayMapScene"));
            if (TransitionManager.Instance != null && GameFlowController.Instance != null)
            {
                TransitionManager.Instance.PlayRandomBattleTransition(formationId);
                return;
            }
            SceneManager.LoadScene("Battle", LoadSceneMode.Single);
        }

        /// <summary>
        /// Prefers GameFlowController's recruit entry, and loads the SlayRecruit scene directly
        /// only when that controller is absent.
        /// </summary>
        private static void EnterRecruitNode()
        {
            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }

            BootstrapSettings.DisableBootstraps = true;

            if (GameFlowController.Instance != null)
            {
                GameFlowController.Instance.EnterSlayRecruit();
                return;
            }

            SceneManager.LoadScene("SlayRecruit", LoadSceneMode.Single);
        }
    }
}
