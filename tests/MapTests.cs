using System.Collections.Generic;
using System.IO;
using System.Linq;
using Map;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The map, its seeds and the way into what a node holds, through the game's own classes on the
/// shipped map config and formation pools; a node is entered on the map of a run begun as the
/// title screen begins one, in the scenes the start puts in place.
/// </summary>
public class MapTests
{
    private static MapConfig ShippedConfig()
    {
        FormationPools.Initialize();
        MapConfig config = MapConfigJsonLoader.LoadFromStreamingAssets("Settings/slaymap_config.json");
        Assert.NotNull(config);
        return config;
    }

    private static string Describe(Map.Map map)
    {
        return map.bossFormationId + ";" + string.Join(";", map.nodes.Select(n =>
            $"{n.point}:{n.nodeType}:{n.blueprintName}:{n.position}:{string.Join(",", n.outgoing)}"));
    }

    /// <summary>A new run on the seed, begun as the title screen begins it, up to its map.</summary>
    private static MapPlayerTracker StartMap(string seed)
    {
        TestStart.Fresh("map");
        RunLauncher.BeginRun(true, seed);
        Assert.True(Engine.RunUntil(() => HarnessFlows.MapReady() && MapPlayerTracker.Instance.LayoutBuilt, 3000));
        return MapPlayerTracker.Instance;
    }

    /// <summary>Waits until the fight the map asked for is under way, and names its formation.</summary>
    private static string FightStarts()
    {
        Assert.True(Engine.RunUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 3000),
            "the fight did not start");
        Assert.False(string.IsNullOrEmpty(ExpeditionState.Instance.currentFormation));
        return ExpeditionState.Instance.currentFormation;
    }

    [Fact]
    public void TheSameSeedGivesTheSameMap()
    {
        Engine.Reset();
        MapConfig config = ShippedConfig();
        string first = Describe(MapManager.GenerateForRun(config, "seed-a", 1));

        Assert.Equal(first, Describe(MapManager.GenerateForRun(config, "seed-a", 1)));
        Assert.NotEqual(first, Describe(MapManager.GenerateForRun(config, "seed-b", 1)));
        Assert.NotEqual(first, Describe(MapManager.GenerateForRun(config, "seed-a", 2)));
    }

    [Fact]
    public void TheSameSeedGivesTheSameDrawsStreamsStayApartAndASavedCountResumes()
    {
        var draws = new List<string>();
        void OnDrawn(ExpeditionRNG.RNGType type, long index) => draws.Add($"{type}#{index}");
        string Play(bool extraVisualDraw)
        {
            ExpeditionRNG.Initialize("replay");
            int a = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, 1000);
            if (extraVisualDraw)
                ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Visual, 0, 10);
            return $"{a},{ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, 1000)},{ExpeditionRNG.NextFloat()}";
        }

        ExpeditionRNG.Drawn += OnDrawn;
        try
        {
            string first = Play(false);
            Assert.Equal(new[] { "Combat#0", "Combat#1", "General#0" }, draws);
            draws.Clear();
            Assert.Equal(first, Play(false));
            Assert.Equal(new[] { "Combat#0", "Combat#1", "General#0" }, draws);
            // A visual flourish in between must not change what the fight draws.
            Assert.Equal(first, Play(true));
        }
        finally
        {
            ExpeditionRNG.Drawn -= OnDrawn;
        }

        // The draw counts a save keeps put a new session back on the same sequence.
        Dictionary<string, long> saved = ExpeditionRNG.GetCallIndices();
        int next = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, 1000000);
        ExpeditionRNG.Initialize("replay");
        ExpeditionRNG.RestoreCallIndices(saved);
        Assert.Equal(next, ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, 1000000));
    }

    [Fact]
    public void EveryNodeLiesOnARouteFromTheFirstLayerToTheBoss()
    {
        Engine.Reset();
        MapConfig config = ShippedConfig();
        for (int i = 0; i < 20; i++)
        {
            Map.Map map = MapManager.GenerateForRun(config, "route-" + i, 1);
            Node boss = map.GetBossNode();
            Assert.NotNull(boss);
            Assert.Single(map.nodes, n => n.nodeType == NodeType.Boss);
            Assert.Contains(map.nodes, n => n.point.y == 0);
            var byPoint = map.nodes.ToDictionary(n => n.point);
            foreach (Node node in map.nodes)
            {
                // Each node is entered from the layer below (or is on the first layer) and leads to the boss.
                Assert.True(node.point.y == 0 || node.incoming.Count > 0, $"{node.point} has no way in");
                var seen = new HashSet<Vector2Int>();
                var open = new Stack<Vector2Int>(new[] { node.point });
                while (open.Count > 0)
                {
                    Vector2Int point = open.Pop();
                    if (!seen.Add(point)) continue;
                    foreach (Vector2Int next in byPoint[point].outgoing)
                        open.Push(next);
                }
                Assert.True(seen.Contains(boss.point), $"{node.point} does not lead to the boss");
            }
        }
    }

    [Fact]
    public void SelectingAFirstLayerFightMovesThePlayerAndStartsThatFight()
    {
        MapPlayerTracker tracker = StartMap("select");
        ExpeditionState state = ExpeditionState.Instance;
        MapNode node = MapView.Instance.MapNodes.First(n => n.Node.point.y == 0 && n.Node.nodeType == NodeType.MinorEnemy);
        MapNode elsewhere = MapView.Instance.MapNodes.First(n => n.Node.point.y == 2);
        Assert.False(tracker.CanSelectNode(elsewhere));

        tracker.SelectNode(node);

        Assert.Equal(new[] { node.Node.point }, state.currentSlayMap.path);
        Assert.Equal(1, state.currentFloorNumber);
        Assert.True(tracker.Locked);
        Assert.Equal(NodeStates.Visited, node.State);
        string formation = FightStarts();
        Assert.False(FormationPools.IsEliteFormation(formation));
        Assert.False(FormationPools.IsBossFormation(formation));
    }

    [Theory]
    [InlineData(NodeType.EliteEnemy)]
    [InlineData(NodeType.Boss)]
    public void AnEliteOrBossNodeStartsAFightOfItsKind(NodeType type)
    {
        MapPlayerTracker tracker = StartMap("kind-" + type);
        ExpeditionState state = ExpeditionState.Instance;
        Node node = type == NodeType.Boss ? tracker.mapManager.CurrentMap.GetBossNode()
            : tracker.mapManager.CurrentMap.nodes.First(n => n.point.y == 3);
        node.nodeType = type;
        string boss = tracker.mapManager.CurrentMap.bossFormationId;
        // The floor counter stands on the layer below, as if the player had walked up to the node.
        state.currentFloorNumber = node.point.y;

        Assert.True(tracker.ReenterNode(node.point));
        string formation = FightStarts();

        if (type == NodeType.Boss)
            Assert.Equal(boss, formation);
        else
            Assert.True(FormationPools.IsEliteFormation(formation), formation);
    }

    /// <summary>
    /// Confirm while the recruit page slides in does nothing, as its page is out of reach until the
    /// slide ends; the next Confirm after it takes the recruit and goes back to the map.
    /// </summary>
    [Fact]
    public void RecruitIsTakenOnlyOnceThePageHasSlidIn()
    {
        MapPlayerTracker tracker = StartMap("recruit-slide");
        for (int i = 0; i < 6 && HarnessFlows.FieldMenuOpen(); i++) TestKeys.Tap(KeyCode.Escape);
        Node node = tracker.mapManager.CurrentMap.nodes.First(n => n.point.y == 1);
        node.nodeType = NodeType.Recruit;
        ExpeditionState.Instance.currentFloorNumber = node.point.y;
        Assert.True(tracker.ReenterNode(node.point));
        Assert.True(Engine.RunUntil(() => Object.FindAnyObjectByType<SlayRecruitSceneController>() is { IsInitialized: true }, 600));
        Assert.True(SlayRecruitSceneTransition.Instance.InTransition);

        TestKeys.Tap(KeyCode.Return, 1);
        Assert.True(SlayRecruitSceneTransition.Instance.InTransition);
        Assert.True(Engine.RunUntil(() => !SlayRecruitSceneTransition.Instance.InTransition, 600));
        Assert.Single(ExpeditionState.Instance.party.PartyMembers);

        TestKeys.Tap(KeyCode.Return);
        Assert.Equal(2, ExpeditionState.Instance.party.PartyMembers.Count);
        Assert.True(Engine.RunUntil(() => !SceneManager.GetSceneByName("SlayRecruit").isLoaded && !tracker.Locked, 600), "not back on the map");
    }

    /// <summary>
    /// A right-mouse drag draws one stroke through the points passed, in the map's own space, so it
    /// scrolls with the map; the left button, and moving after letting go, draw nothing.
    /// </summary>
    [Fact]
    public void ARightMouseDragOnTheMapDrawsAStroke()
    {
        StartMap("doodle");
        MapDoodleDrawer drawer = MapView.Instance.MapRoot.GetComponentInChildren<MapDoodleDrawer>();
        MapView.Instance.Scroll.Pan(new Vector2(1f, 0f));
        // The screen's middle is the camera's centre; a world unit is 108 pixels.
        void Drag(int button, params float[] xs)
        {
            Input.MoveMouse(new Vector3(xs[0], 540f, 0f));
            Input.PressMouse(button);
            foreach (float x in xs)
            {
                Input.MoveMouse(new Vector3(x, 540f, 0f));
                Engine.Step();
            }
            Input.ReleaseMouse(button);
            Engine.Step();
            Input.MoveMouse(new Vector3(1500f, 540f, 0f));
            Engine.Step();
        }

        Drag(1, 960f, 1068f, 1070f, 1176f);
        Drag(0, 960f, 1068f);
        LineRenderer stroke = drawer.GetComponentsInChildren<LineRenderer>(false).Single();
        Assert.Equal(new[] { 1f, 2f, 3f }, Enumerable.Range(0, stroke.positionCount).Select(i => System.MathF.Round(stroke.GetPosition(i).x, 2)));
    }

    [Fact]
    public void ABattleHidesTheMapAndHandsItBackUnlocked()
    {
        MapPlayerTracker tracker = StartMap("round-trip");
        GameFlowController flow = GameFlowController.Instance;
        GameObject mapRoot = MapView.Instance.MapRoot;
        tracker.Locked = true;
        string formation = FormationPools.GetRandomSlayMapFormation(0).formationId;

        flow.StartBattle(formation);
        Assert.False(mapRoot.activeSelf);
        Assert.False(tracker.isActiveAndEnabled);
        Assert.Equal(formation, ExpeditionState.Instance.currentFormation);
        Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "Battle", 600));

        flow.EndBattle();
        Assert.True(mapRoot.activeSelf);
        Assert.False(tracker.Locked);
        Assert.Equal("SlayMapScene", SceneManager.GetActiveScene().name);
        Assert.True(Engine.RunUntil(() => !SceneManager.GetSceneByName("Battle").isLoaded, 10));
    }
}
