using System.IO;
using Map;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static TestKeys;

/// <summary>
/// The title screen as the start loads it: its ascension picker follows the keys before any run,
/// and a run is played from it by keys alone, through a won fight and back to the title to go on.
/// </summary>
public class TitleScreenTests
{
    private static void StartOnTitle()
    {
        TestStart.Fresh("title");
        SceneManager.LoadScene(GameScenes.First);
        Engine.RunFrames(3);
    }

    [Fact]
    public void PickerTakesKeysBeforeAnyRun()
    {
        StartOnTitle();
        AscensionPicker.ForceSelectableMax = 2;
        try
        {
            Object.FindAnyObjectByType<StartScreen>().StartSlayMapRun();
            Engine.RunFrames(2);
            Assert.True(AscensionPicker.IsOpen);
            KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.NavigateUp);
            Engine.Step();
            KeyBindingManager.Instance.InjectRelease(KeyBindingManager.GameAction.NavigateUp);
            Engine.RunFrames(2);
            Assert.Equal("Level1", ((Component)FieldCursorNavigator.Instance.CurrentHover).name);
        }
        finally
        {
            AscensionPicker.ForceSelectableMax = null;
        }
    }


    private static string BattleHover() =>
        (BattleCursorNavigator.Instance.CurrentHover as MonoBehaviour)?.GetComponentInChildren<TMP_Text>()?.text;

    private static string FieldHover() => (FieldCursorNavigator.Instance.CurrentHover as MonoBehaviour)?.name;

    /// <summary>Down until the battle cursor rests on the label (a command or a list entry), then Confirm.</summary>
    private static void Pick(string label)
    {
        Assert.True(Engine.RunUntil(() => HarnessFlows.IsPlayerTurn() || BattleView.Instance.IsCommandListMenuShowing, 6000));
        Engine.RunFrames(30);
        for (int i = 0; i < 8 && BattleHover() != label; i++) Tap(KeyCode.DownArrow);
        Assert.Equal(label, BattleHover());
        Tap(KeyCode.Return);
    }

    [Fact]
    public void ARunIsPlayedFromTheTitleByKeys()
    {
        StartOnTitle();
        Tap(KeyCode.Return, 1);
        Assert.True(Engine.RunUntil(HarnessFlows.MapReady, 3000), "NEW RUN did not reach the map");
        Engine.RunFrames(60);
        for (int i = 0; i < 6 && HarnessFlows.FieldMenuOpen(); i++) Tap(KeyCode.Escape);
        Assert.True(Engine.RunUntil(() => !MapPlayerTracker.Instance.Locked, 600));
        ExpeditionState run = ExpeditionState.Instance;
        run.Inventory.Add("potion", 1);
        run.party.PartyMembers[0].LearnActive("power_strike");

        // The first layer is all fights; Confirm takes the one the cursor lands on.
        Tap(KeyCode.Return, 1);
        Assert.True(Engine.RunUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 3000));
        BattleController bc = BattleController.Instance;
        BattlePlayer hero = bc.playerUnits[0];
        // The foes outlast the ability, then fall to ATTACK.
        foreach (BattleEnemy enemy in bc.enemyUnits)
        {
            enemy.AddBattleModifier("maxhp", 1000f, StatModifierType.Flat, "test");
            enemy.CurrHP = enemy.MaxHP;
        }
        float mp = hero.CurrMP;
        Pick("ABILITY");
        Pick("Power Strike");
        Tap(KeyCode.Return);
        Pick("ITEM");
        Assert.True(hero.CurrMP < mp, "the ability was not used");
        Pick("Potion");
        Tap(KeyCode.Return);
        // Checked before the win, which may drop another potion.
        Assert.True(Engine.RunUntil(() => run.Inventory.GetBattleItems().Count == 0, 600), "the potion was not used");
        foreach (BattleEnemy enemy in bc.enemyUnits) enemy.CurrHP = 1;
        for (int i = 0; i < 8 && bc.battleInProgress; i++)
        {
            Pick("ATTACK");
            Tap(KeyCode.Return);
            Engine.RunUntil(() => !bc.battleInProgress || HarnessFlows.IsPlayerTurn(), 6000);
        }
        Assert.True(Engine.RunUntil(() => BattleView.Instance.IsVictoryScreenShowing, 3000), "the fight was not won");

        // The rewards' continue, then whatever level-ups and sigil picks the win brought.
        Engine.RunFrames(120);
        for (int i = 0; i < 10 && BattleController.Instance != null; i++) Tap(KeyCode.Return, 120);
        Assert.True(Engine.RunUntil(() => BattleController.Instance == null && HarnessFlows.MapReady(), 3000), "not back on the map");
        Assert.True(Engine.RunUntil(() => !MapPlayerTracker.Instance.Locked, 600));

        Tap(KeyCode.Tab);
        for (int i = 0; i < 10 && FieldHover() != "Exit"; i++) Tap(KeyCode.DownArrow);
        Tap(KeyCode.Return);
        Tap(KeyCode.Return);
        Assert.True(Engine.RunUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 600), "Exit did not reach the title");
        Tap(KeyCode.DownArrow);
        Assert.Equal("ContinueButton", FieldHover());
        Tap(KeyCode.Return, 1);
        Assert.True(Engine.RunUntil(HarnessFlows.MapReady, 3000), "CONTINUE did not reach the map");
        Assert.Single(ExpeditionState.Instance.currentSlayMap.path);
    }
}
