using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The title screen as the start loads it, before any run has brought the persistent data: its
/// ascension picker follows the keys.
/// </summary>
public class TitleScreenTests
{
    [Fact]
    public void PickerTakesKeysBeforeAnyRun()
    {
        Engine.Reset();
        ProfileService.Folder = Path.Combine(Path.GetTempPath(), "rj-title-" + Path.GetRandomFileName());
        GameScenes.RegisterAll();
        SceneManager.LoadScene(GameScenes.First);
        Engine.RunFrames(2);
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
}
