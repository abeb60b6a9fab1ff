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

    [Fact]
    public void ADefeatEndsTheRunOnItsSummaryAndMainMenuGoesBackToTheTitle()
    {
        StartOnTitle();
        RunLauncher.BeginRun(true, "run-end");
        Assert.True(Engine.RunUntil(HarnessFlows.MapReady, 3000), "the map did not come up");
        Assert.True(Engine.RunUntil(() => !MapPlayerTracker.Instance.Locked, 600));
        MapPlayerTracker.Instance.SelectNode(MapView.Instance.MapNodes.First(n =>
            n.Node.point.y == 0 && n.Node.nodeType == NodeType.MinorEnemy));
        Assert.True(Engine.RunUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 3000));

        BattleController bc = BattleController.Instance;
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
        Assert.False(RunSaveService.HasSave());
        // The summary takes presses once it has faded in.
        Engine.RunFrames(60);
        HarnessFlows.Click(Object.FindAnyObjectByType<RunSummaryScreen>().GetComponentsInChildren<CodeUIButton>(false)
            .Single(b => b.name == "MainMenuButton").gameObject);
        Assert.True(Engine.RunUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 600), "no title screen");
        Assert.False(GameOverWindow.IsShowing);
    }

    [Fact]
    public void CollectionOpensTheLogOverTheTitle()
    {
        StartOnTitle();
        HarnessFlows.Click(Named("CollectionButton"));
        Assert.True(Engine.RunUntil(() => Named("CloseButton") != null && GameDatabase.Instance != null, 600));
        HarnessFlows.Click(Named("CloseButton"));
        Engine.RunFrames(2);
        Assert.Null(Named("CloseButton"));
        Assert.NotNull(Object.FindAnyObjectByType<StartScreen>());
    }
}
