using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The run save through the game's own classes on the shipped data: a saved run continued by
/// RunLauncher, a battle retried from its start snapshot, and saves that are missing or damaged.
/// Runs begin as the title screen begins them, in the scenes the start puts in place; the save
/// folder is a temporary one.
/// </summary>
public class SaveTests
{
    /// <summary>A new run up to its map, the player standing on a first-layer node.</summary>
    private static ExpeditionState StartRun()
    {
        TestStart.Fresh("save");
        RunLauncher.BeginRun(true, "save-tests");
        Assert.True(Engine.RunUntil(HarnessFlows.MapReady, 3000), "the map did not come up");
        ExpeditionState run = ExpeditionState.Instance;
        run.currentSlayMap.path.Add(run.currentSlayMap.nodes.First(n => n.point.y == 0).point);
        return run;
    }

    /// <summary>Steps frames until the launcher's load has finished and its host is gone.</summary>
    private static void FinishLoad(int maxFrames)
    {
        Engine.Step();
        Assert.True(Engine.RunUntil(() => Object.FindAnyObjectByType<RunLauncherHost>() == null, maxFrames), "the load did not finish");
    }

    [Fact]
    public void ASavedRunContinuesWhereItStood()
    {
        ExpeditionState run = StartRun();
        PartyMember hero = run.party.PartyMembers[0];
        hero.CurrHP = 3;
        run.Gold = 321;
        run.currentFloorNumber = 4;
        run.Inventory.Add("potion", 2);
        RunSaveService.Save();

        // The run is lost, then continued.
        run.ResetRunState();
        RunLauncher.ContinueRun(RunSaveService.Load());
        FinishLoad(300);

        run = ExpeditionState.Instance;
        Assert.Equal("SlayMapScene", SceneManager.GetActiveScene().name);
        Assert.Equal(321, run.Gold);
        Assert.Equal(4, run.currentFloorNumber);
        Assert.Equal(2, run.Inventory.GetAll().Single(s => s.itemId == "potion").count);
        PartyMember back = run.party.PartyMembers.Single();
        Assert.Equal(hero.Name, back.Name);
        Assert.Equal(hero.currentJob.jobId, back.currentJob.jobId);
        Assert.Equal(3f, back.CurrHP);
        Assert.Equal(hero.GetFinalStat("maxhp"), back.GetFinalStat("maxhp"));
        Assert.Single(run.currentSlayMap.path);
    }

    [Fact]
    public void ARetryRestoresTheBattleStartAndLeavesTheSaveAlone()
    {
        ExpeditionState run = StartRun();
        RunSaveService.Save();
        string onDisk = File.ReadAllText(RunSaveService.SavePath);
        run.Gold = 200;
        float hp = run.party.PartyMembers[0].CurrHP;
        RunLauncher.RecordBattleStart("soldier_butterfly_bunny");
        Assert.True(RunLauncher.CanRetryBattle);

        // The fight goes badly, and is retried.
        run.Gold = 5;
        run.party.PartyMembers[0].CurrHP = 1;
        RunLauncher.RetryBattle();
        Assert.True(RunLauncher.IsRetryingBattle);
        FinishLoad(300);
        // The launcher sends the restored run back into the recorded fight.
        Assert.True(Engine.RunUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 3000));

        run = ExpeditionState.Instance;
        Assert.False(RunLauncher.IsRetryingBattle);
        Assert.Equal("soldier_butterfly_bunny", run.currentFormation);
        Assert.Equal(200, run.Gold);
        Assert.Equal(hp, run.party.PartyMembers[0].CurrHP);
        Assert.Equal(onDisk, File.ReadAllText(RunSaveService.SavePath));
    }

    [Fact]
    public void AMissingOrDamagedSaveIsNoSave()
    {
        Engine.Reset();
        ProfileService.Folder = Path.Combine(Path.GetTempPath(), "rj-save-" + Path.GetRandomFileName());
        Assert.False(RunSaveService.HasSave());
        Assert.Null(RunSaveService.Load());

        Directory.CreateDirectory(ProfileService.Folder);
        File.WriteAllText(RunSaveService.SavePath, "{ \"Gold\": 12, \"PartyMembers\": [");
        Assert.False(RunSaveService.HasSave());
        Assert.Null(RunSaveService.Load());

        // Whole JSON that holds no run (no party, no map) is no save either.
        File.WriteAllText(RunSaveService.SavePath, "{ \"Gold\": 12 }");
        Assert.False(RunSaveService.HasSave());
    }
}
