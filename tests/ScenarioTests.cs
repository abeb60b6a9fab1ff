using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// Each job of the game run from the start as the program joins it: the host's scenes, the title
/// screen, and the harness scenario that drives the job with keys, every check passing.
/// </summary>
public class ScenarioTests
{
    [Theory]
    [InlineData("smoke")]                    // title screen, new run (hero, map), the first battle
    [InlineData("command_menu_nav")]         // the battle's commands and lists by direction keys
    [InlineData("battle_replay")]            // a fight by keys, RETRY and MAIN MENU from its pause menu, CONTINUE
    [InlineData("victory_pause")]            // the rewards and level-ups paused, PARTY looked at over them
    [InlineData("replay_sweep")]             // every formation fought headless, each fight repeating exactly
    [InlineData("field_menu_exit")]          // field menu, return to the title, continue the saved run
    [InlineData("field_menu_subscreen_to_items")] // the field menu's party, equipment and items pages
    [InlineData("config_menu")]              // the config page and its options
    [InlineData("controls_rebind")]          // key bindings rebound from the controls page
    [InlineData("shop_reentry")]             // the shop on the map
    [InlineData("recruit_job_preference")]   // a recruit offering jobs the party lacks
    [InlineData("elite_stats")]              // ascension's elite territory on generated maps
    public void JobRunsFromTheStart(string scenario)
    {
        Engine.Reset();
        ProfileService.Folder = Path.Combine(Path.GetTempPath(), "rj-scenario-" + Path.GetRandomFileName());
        GameScenes.RegisterAll();
        // Other tests leave the headless presenter in place; the start runs with the game's own.
        BattleController.PresenterOverride = null;
        Assert.Equal(0, Program.RunScenario(scenario, 100000));
    }
}
