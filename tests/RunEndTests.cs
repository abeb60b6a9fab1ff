using System.IO;
using System.Linq;
using Map;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// How a run ends and what the title offers, from the start as the program joins it: a party
/// knocked out ends the run on its summary, whose MAIN MENU goes back to the title, and the title's
/// COLLECTION opens the collection log over it.
/// </summary>
public class RunEndTests
{
    private static void StartOnTitle()
    {
        TestStart.Fresh("end");
        SceneManager.LoadScene(GameScenes.First);
        Assert.True(Engine.RunUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 60));
    }

    private static GameObject Named(string name) =>
        Object.FindObjectsOfType<CodeUIButton>().Select(b => b.gameObject).FirstOrDefault(g => g.name == name);

    /// <summary>Enters a first-layer fight on the map, as Confirm on its node does.</summary>
    private static BattleController EnterAFight()
    {
        Assert.True(Engine.RunUntil(HarnessFlows.MapReady, 3000), "the map did not come up");
        Assert.True(Engine.RunUntil(() => !MapPlayerTracker.Instance.Locked, 600));
        MapPlayerTracker.Instance.SelectNode(MapView.Instance.MapNodes.First(n =>
            n.Node.point.y == 0 && n.Node.nodeType == NodeType.MinorEnemy));
        Assert.True(Engine.RunUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 3000),
            "the fight never started");
        return BattleController.Instance;
    }

    /// <summary>A run begun from the title whose first fight is lost, up to its summary's buttons.</summary>
    private static void LoseAFight()
    {
        StartOnTitle();
        RunLauncher.BeginRun(true, "run-end");
        BattleController bc = EnterAFight();
        foreach (BattlePlayer player in bc.playerUnits) player.CurrHP = 1;
        // The party only guards until it is knocked out.
        for (int frame = 0; frame < 20000 && !GameOverWindow.IsShowing; frame++)
        {
            if (bc.isTakingTurn && bc.currentUnit is BattlePlayer && !bc.isActionInProgress && !bc.IsTargetSelecting)
            {
                bc.BeginActionSelection("defend");
                if (bc.targetSelectorUI.IsSelecting) bc.ConfirmSelectedTarget(bc.currentUnit);
            }
            Engine.Step();
        }

        Assert.True(GameOverWindow.IsShowing, "no game over");
        // The summary takes presses once it has faded in.
        Engine.RunFrames(60);
    }

    private static void ClickOnSummary(string button) =>
        HarnessFlows.Click(Object.FindAnyObjectByType<RunSummaryScreen>().GetComponentsInChildren<CodeUIButton>(false)
            .Single(b => b.name == button).gameObject);

    [Fact]
    public void ADefeatEndsTheRunOnItsSummaryAndMainMenuGoesBackToTheTitle()
    {
        LoseAFight();
        Assert.False(RunSaveService.HasSave());
        ClickOnSummary("MainMenuButton");
        Assert.True(Engine.RunUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 600), "no title screen");
        Assert.False(GameOverWindow.IsShowing);
    }

    [Fact]
    public void AfterADefeatRetrySeedLeadsToAFightThatPlays()
    {
        LoseAFight();
        ClickOnSummary("RetrySeedButton");
        Engine.RunFrames(60);
        for (int i = 0; i < 6 && HarnessFlows.FieldMenuOpen(); i++) TestKeys.Tap(KeyCode.Escape);
        BattleController bc = EnterAFight();
        Assert.True(Engine.RunUntil(() => bc.isTakingTurn, 3000), "no turn came");
    }

    [Fact]
    public void CollectionOpensTheLogOverTheTitleAndARunBegunAfterItTakesKeys()
    {
        StartOnTitle();
        HarnessFlows.Click(Named("CollectionButton"));
        Assert.True(Engine.RunUntil(() => Named("CloseButton") != null && GameDatabase.Instance != null, 600));
        HarnessFlows.Click(Named("CloseButton"));
        Engine.RunFrames(2);
        Assert.Null(Named("CloseButton"));
        Assert.NotNull(Object.FindAnyObjectByType<StartScreen>());

        // NEW RUN: the run-start menu opens, Escape closes it and Confirm takes a first-layer fight.
        HarnessFlows.Click(Named("NewRunButton"));
        Assert.True(Engine.RunUntil(HarnessFlows.MapReady, 3000), "the map did not come up");
        Assert.True(Engine.RunUntil(HarnessFlows.FieldMenuOpen, 600), "no run-start menu");
        for (int i = 0; i < 6 && HarnessFlows.FieldMenuOpen(); i++) TestKeys.Tap(KeyCode.Escape);
        Assert.False(HarnessFlows.FieldMenuOpen());
        TestKeys.Tap(KeyCode.Return, 1);
        Assert.True(Engine.RunUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 3000));
    }
}
