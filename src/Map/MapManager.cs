/*
 * Sets up the map screen for an expedition run. On start it picks a map config: an act-specific
 * JSON from streaming assets if one loads, otherwise a built-in in-memory default. It then reuses
 * the map stored in ExpeditionState or generates a seeded one, and saves run and profile progress
 * unless a battle retry is underway. Each frame, Update reads the shared ExpeditionState and opens
 * at most one screen: boss reward, act clear, twin finale or victory. The presentingPending flag
 * and the tracker's Locked flag are set together while a screen is open, and awaitingBattle holds
 * everything until a battle scene returns and unlocks the map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map
{
    public class MapManager : MonoBehaviour
    {
        /// <summary>
        /// May be replaced at runtime. EnsureConfig fills it when it is null or when a reload is
        /// forced.
        /// </summary>
        public MapConfig config;
        public MapView view;

        /// <summary>
        /// SaveMap copies this into ExpeditionState, so the next Start shows that map instead of
        /// generating a new one.
        /// </summary>
        public Map CurrentMap { get; private set; }

        [Header("Config Loading")]
        [SerializeField] private bool preferJsonConfig = true;
        /// <summary>
        /// Base path for act 1. For later acts, ResolveConfigPath inserts the act number before the
        /// extension, e.g. act 3 gives "Settings/slaymap_config_act3.json".
        /// </summary>
        [SerializeField] private string jsonConfigPath = "Settings/slaymap_config.json";

        private const string BossRewardEventId = "boss_reward";
        private const string ActClearEventId = "act_clear";
        /// <summary>
        /// Also checked with Ascension.Has to decide whether the finale is offered when the final
        /// act is cleared.
        /// </summary>
        private const string TwinFinaleEventId = "twin_finale";

        /// <summary>
        /// True while a reward, clear, finale or victory screen is open. It stops Update from
        /// opening a second screen on top.
        /// </summary>
        private bool presentingPending;

        // 전투 진입 후 대기 중. 전투에서 돌아와 맵 잠금이 풀리면 다시 진행한다.
        private bool awaitingBattle;

        private void Start()
        {
            // The config has to exist and be registered with the view before LoadOrGenerateMap,
            // because GenerateNewMap hands it to the generator.
            EnsureConfig();
            LoadOrGenerateMap();

            // 전투 재도전 중이면 저장하지 않고 대기한다(Update의 awaitingBattle이 다시 연다)
            if (RunLauncher.IsRetryingBattle)
            {
                // Returning before RunSaveService.Save leaves the stored run untouched during the
                // retry.
                awaitingBattle = true;
                return;
            }

            // 다음 런 재개를 위해 런 상태 저장
            RunSaveService.Save();

            // 현재 층/캐릭터 상태를 계정 프로필에 즉시 반영 (맵을 열지 않은 채 종료해도 유지되도록)
            ProfileService.SyncRunProgress();
            ProfileService.FlushIfDirty();
        }

        private void Update()
        {
            // 전투를 치르고 돌아온 경우 대기를 풀고 다시 진행한다
            if (awaitingBattle)
            {
                // Keeps waiting while the retry flag is on or the tracker is still locked. A
                // missing tracker counts as unlocked.
                if (RunLauncher.IsRetryingBattle
                    || (MapPlayerTracker.Instance != null && MapPlayerTracker.Instance.Locked))
                {
                    return;
                }
                awaitingBattle = false;
                // This is the only place presentingPending is reset after PresentTwinFinale
                // succeeds in entering the boss battle.
                presentingPending = false;
            }

            if (presentingPending)
            {
                return;
            }

            ExpeditionState state = ExpeditionState.Instance;
            if (state == null)
            {
                return;
            }

            // The branch order sets priority: boss rewards, then the finale (final act cleared,
            // stage 0, enabled by ascension), then victory, then an ordinary act clear, then
            // re-showing an unfinished finale. Example: final act cleared with stage 0 and the
            // finale not enabled falls to victory.
            if (state.PendingBossRewardIds.Count > 0)
            {
                PresentPendingBossReward();
            }
            else if (state.PendingActClear && state.IsFinalAct
                     && state.TwinFinaleStage == 0 && Ascension.Has(TwinFinaleEventId))
            {
                // 최종 막 클리어 시 재대면 이벤트가 열려 있으면 승리보다 먼저 표시한다.
                PresentTwinFinale();
            }
            else if (state.PendingActClear && state.IsFinalAct)
            {
                PresentRunVictory();
            }
            else if (state.PendingActClear)
            {
                PresentPendingActClear();
            }
            else if (IsTwinFinaleUnfinished(state))
            {
                // 재대면 예약 후 보스 노드에 도달한 채 돌아오면 finale 이벤트를 다시 표시
                PresentTwinFinale();
            }
        }

        /// <summary>
        /// 최종 막에서 재대면(1)이 예약된 채 경로의 마지막 지점이 보스 노드인가.
        /// </summary>
        private bool IsTwinFinaleUnfinished(ExpeditionState state)
        {
            // Stage 1 is set only by PresentTwinFinale. A last path point equal to the boss node's
            // point means the player reached the boss after the finale was scheduled.
            if (state.TwinFinaleStage != 1 || !state.IsFinalAct
                || CurrentMap?.path == null || CurrentMap.path.Count == 0)
            {
                return false;
            }
            Node boss = CurrentMap.GetBossNode();
            return boss != null && CurrentMap.path[CurrentMap.path.Count - 1] == boss.point;
        }

        private void PresentTwinFinale()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null)
            {
                MapPlayerTracker.Instance.Locked = true;
            }
            ExpeditionState state = ExpeditionState.Instance;
            // Stage and PendingActClear are changed before saving, so a reload reaches the finale
            // through IsTwinFinaleUnfinished rather than the act-clear branches.
            state.TwinFinaleStage = 1;
            state.PendingActClear = false;
            RunSaveService.Save();
            EventScreenController.Show(TwinFinaleEventId, () =>
            {
                // On success, the lock and presentingPending stay set until Update sees the battle
                // finished.
                if (MapPlayerTracker.EnterTwinFinaleBoss())
                {
                    awaitingBattle = true; // 전투에서 돌아오면 다시 진행한다
                    return;
                }
                // 보스 씬 진입 실패 시 막 클리어 대기 상태로 되돌린다
                state.PendingActClear = true;
                presentingPending = false;
                if (MapPlayerTracker.Instance != null)
                {
                    MapPlayerTracker.Instance.Locked = false;
                }
            });
        }

        private void PresentRunVictory()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null)
            {
                MapPlayerTracker.Instance.Locked = true;
            }
            // The map stays locked, and presentingPending stays true after this call.
            GameOverWindow.ShowVictory();
        }

        private void PresentPendingBossReward()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null)
            {
                MapPlayerTracker.Instance.Locked = true;
            }

            // 보스 보상은 이벤트 화면에서 처리하고, 화면이 닫히면 맵 잠금을 푼다.
            EventScreenController.Show(BossRewardEventId, () =>
            {
                // Update checks again on the next frame, so any ids still left in
                // PendingBossRewardIds open the reward screen again.
                presentingPending = false;
                if (MapPlayerTracker.Instance != null)
                {
                    MapPlayerTracker.Instance.Locked = false;
                }
            });
        }

        private void PresentPendingActClear()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null)
            {
                MapPlayerTracker.Instance.Locked = true;
            }

            EventScreenController.Show(ActClearEventId, () =>
            {
                // 다음 막(act_clear 모드)으로 넘어간 경우 맵을 새로 만든다.
                ExpeditionState state = ExpeditionState.Instance;
                // A null stored map after the event means the state moved to a new act. The forced
                // reload lets ResolveConfigPath pick that act's file before a new map is
                // generated.
                if (state != null && state.currentSlayMap == null)
                {
                    EnsureConfig(forceReload: true);
                    LoadOrGenerateMap();
                    MapPlayerTracker.Instance?.CenterOnCurrentNode(instant: false);
                }

                presentingPending = false;
                if (MapPlayerTracker.Instance != null)
                {
                    MapPlayerTracker.Instance.Locked = false;
                }

                // Saving comes after any regeneration, so the new map stored by SaveMap is
                // included.
                RunSaveService.Save();
                // 막 클리어를 계정 프로필에 즉시 반영
                ProfileService.NotifyActCleared();
                ProfileService.SyncRunProgress();
                ProfileService.FlushIfDirty();
            });
        }

        /// <summary>
        /// 현재 막에 맞는 맵 설정 경로. 막별 설정 파일이 있으면
        /// 그것을 쓰고, 없으면 기본 설정 경로로 폴백한다.
        /// </summary>
        private string ResolveConfigPath()
        {
            // Act is clamped to at least 1, and a missing state counts as act 1, which always uses
            // the base path.
            int act = ExpeditionState.Instance != null ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct) : 1;
            if (act <= 1)
            {
                return jsonConfigPath;
            }
            // Replace acts on every ".json" occurrence in the path, not only the extension.
            string actPath = jsonConfigPath.Replace(".json", $"_act{act}.json");
            // Falls back to the base file when no act-specific file exists.
            return MapConfigJsonLoader.Exists(actPath) ? actPath : jsonConfigPath;
        }

        private void EnsureConfig(bool forceReload = false)
        {
            // Without forceReload, an existing config (for example one assigned in the inspector)
            // is kept but still registered with the view.
            if (config != null && !forceReload)
            {
                EnsureViewConfigRegistration(config);
                return;
            }

            if (preferJsonConfig)
            {
                // A null result, or preferJsonConfig being off, falls through to the in-memory
                // default below.
                config = MapConfigJsonLoader.LoadFromStreamingAssets(ResolveConfigPath());
                if (config != null)
                {
                    EnsureViewConfigRegistration(config);
                    return;
                }
            }

            // config is not required for map generation. Build a safe in-memory config if assets are unavailable.
            config = ScriptableObject.CreateInstance<MapConfig>();
            config.name = "RuntimeDefaultMapConfig";
            config.nodeBlueprints = BuildRuntimeBlueprints();
            config.randomNodes = new List<NodeType>
            {
                NodeType.MinorEnemy,
                NodeType.RestSite,
                NodeType.Treasure,
                NodeType.Store,
                NodeType.Mystery
            };
            config.numOfStartingNodes = new IntMinMax { min = 3, max = 4 };
            config.numOfPreBossNodes = new IntMinMax { min = 2, max = 3 };
            config.extraPaths = 2;
            config.layers = BuildRuntimeLayers();
            EnsureViewConfigRegistration(config);
        }

        private void EnsureViewConfigRegistration(MapConfig cfg)
        {
            // Does nothing without a view or config. The Contains check keeps repeated calls, such
            // as forced reloads, from adding the same config twice.
            if (view == null || cfg == null)
            {
                return;
            }

            if (view.allMapConfigs == null)
            {
                view.allMapConfigs = new List<MapConfig>();
            }

            if (!view.allMapConfigs.Contains(cfg))
            {
                view.allMapConfigs.Add(cfg);
            }
        }

        private static List<NodeBlueprint> BuildRuntimeBlueprints()
        {
            var runtimeBlueprints = new List<NodeBlueprint>();
            // Makes one blueprint per NodeType value, named after the value and with no sprite.
            foreach (NodeType nodeType in System.Enum.GetValues(typeof(NodeType)))
            {
                NodeBlueprint blueprint = ScriptableObject.CreateInstance<NodeBlueprint>();
                blueprint.name = nodeType.ToString();
                blueprint.nodeType = nodeType;
                blueprint.sprite = null;
                runtimeBlueprints.Add(blueprint);
            }
            return runtimeBlueprints;
        }

        private static List<MapLayer> BuildRuntimeLayers()
        {
            // Four minor-enemy layers whose randomizeNodes rises from 0 to 0.6, then a boss layer
            // with no randomization, placed 5–6 units after the previous layer.
            return new List<MapLayer>
            {
                new MapLayer { nodeType = NodeType.MinorEnemy, distanceFromPreviousLayer = new FloatMinMax { min = 4f, max = 5f }, nodesApartDistance = 2.2f, randomizePosition = 0.15f, randomizeNodes = 0f },
                new MapLayer { nodeType = NodeType.MinorEnemy, distanceFromPreviousLayer = new FloatMinMax { min = 4f, max = 5f }, nodesApartDistance = 2.2f, randomizePosition = 0.2f, randomizeNodes = 0.5f },
                new MapLayer { nodeType = NodeType.MinorEnemy, distanceFromPreviousLayer = new FloatMinMax { min = 4f, max = 5f }, nodesApartDistance = 2.2f, randomizePosition = 0.2f, randomizeNodes = 0.55f },
                new MapLayer { nodeType = NodeType.MinorEnemy, distanceFromPreviousLayer = new FloatMinMax { min = 4f, max = 5f }, nodesApartDistance = 2.2f, randomizePosition = 0.2f, randomizeNodes = 0.6f },
                new MapLayer { nodeType = NodeType.Boss, distanceFromPreviousLayer = new FloatMinMax { min = 5f, max = 6f }, nodesApartDistance = 2f, randomizePosition = 0f, randomizeNodes = 0f }
            };
        }

        private void LoadOrGenerateMap()
        {
            // A stored map takes priority and is shown without regenerating, so the layout
            // survives scene reloads.
            Map savedMap = ExpeditionState.Instance?.currentSlayMap;
            if (savedMap != null)
            {
                CurrentMap = savedMap;
                view.ShowMap(CurrentMap);
                MapPlayerTracker.Instance?.CenterOnCurrentNode(instant: false);
            }
            else
            {
                GenerateNewMap();
            }
        }

        public void GenerateNewMap()
        {
            // 막마다 같은 생성기·설정으로 새 맵을 만든다.
            int act = ExpeditionState.Instance != null ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct) : 1;
            // The act is part of the seed derivation, so each act gets its own seed from the
            // single run seed.
            Map map = GenerateForRun(config, ExpeditionState.Instance?.seed, act);

            CurrentMap = map;
            // Stored in ExpeditionState before it is shown, so a save made afterwards includes it.
            SaveMap();
            view.ShowMap(map);
            MapPlayerTracker.Instance?.CenterOnCurrentNode(instant: false);
        }

        /// <summary>
        /// 런 시드에서 파생한 맵을 만든다 — 전역 UnityEngine.Random 상태를 보존해
        /// 맵 생성이 다른 RNG 스트림에 영향을 주지 않게 한다.
        /// 런 시드가 없으면 시드 없이(현행 무작위) 생성한다.
        /// </summary>
        public static Map GenerateForRun(MapConfig config, string runSeed, int act)
        {
            // With a null or empty seed, generation draws from the current global Random state and
            // advances it.
            if (string.IsNullOrEmpty(runSeed))
            {
                return MapGenerator.GetMap(config);
            }
            // Restoring the state in finally keeps the global Random sequence unchanged even if
            // generation throws.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            try
            {
                // The label passed in is, for example, "SlayMap|act2" for act 2.
                UnityEngine.Random.InitState(
                    ExpeditionRNG.DeriveSeed(runSeed, $"SlayMap|act{act}"));
                return MapGenerator.GetMap(config);
            }
            finally
            {
                UnityEngine.Random.state = saved;
            }
        }

        public void SaveMap()
        {
            // Without a state, nothing is stored, and the map lives only in CurrentMap.
            if (ExpeditionState.Instance != null)
            {
                ExpeditionState.Instance.currentSlayMap = CurrentMap;
            }
        }

    }
}
