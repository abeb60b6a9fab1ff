using System.IO;
using System.Linq;
using Map;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The run save through the game's own classes on the shipped data: a saved run continued by
/// RunLauncher, a battle retried from its start snapshot, and saves that are missing or damaged.
/// The save folder is a temporary one; the Bootstrap and map scenes are registered empty, since the
/// launcher only needs them to load.
/// </summary>
public class SaveTests
{
    /// <summary>A run on the first map with one fighter, as Bootstrap and the map leave it.</summary>
    private static ExpeditionState StartRun()
    {
        Engine.Reset();
        ProfileService.Folder = Path.Combine(Path.GetTempPath(), "rj-save-" + Path.GetRandomFileName());
        TutorialTips.ForceEnabled = false;
        SceneManager.Register("Bootstrap", () => { });
        SceneManager.Register("SlayMapScene", () => { });
        var persistent = new GameObject("PersistentData");
        persistent.AddComponent<LuaExecutor>();
        persistent.AddComponent<GameDatabase>();
        ExpeditionState run = persistent.AddComponent<ExpeditionState>();
        run.ResetRunState();
        run.AddPartyMember(PartyMemberGenerator.CreatePartyMemberWithDefaultStats("fighter"));
        MapConfig config = MapConfigJsonLoader.LoadFromStreamingAssets("Settings/slaymap_config.json");
        run.currentSlayMap = MapManager.GenerateForRun(config, run.seed, 1);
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
        // A job unlocked for the run that nobody in the party knows does not come back.
        run.GloballyUnlockedJobs = new System.Collections.Generic.List<string> { "fighter", "mage" };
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
        Assert.Equal("fighter", back.currentJob.jobId);
        Assert.Equal(3f, back.CurrHP);
        Assert.Equal(hero.GetFinalStat("maxhp"), back.GetFinalStat("maxhp"));
        Assert.Single(run.currentSlayMap.path);
        Assert.Equal(new[] { "fighter" }, run.GloballyUnlockedJobs);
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
        // The test map scene has no tracker, so the launcher gives up on entering the fight after
        // its ten seconds and leaves the run on the map.
        FinishLoad(1200);

        run = ExpeditionState.Instance;
        Assert.False(RunLauncher.IsRetryingBattle);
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
