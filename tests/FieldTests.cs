using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static TestKeys;

/// <summary>
/// The field rooms from the start's Bootstrap scene, played by keys on the stand-in keyboard: the
/// hero walks the generated floor a cell a step, walls stop them, room objects' hooks run, the
/// formations step toward the hero by their field movement, and the exit leads into the floor's next room.
/// </summary>
public class FieldTests
{
    private static readonly List<string> Log = new List<string>();

    static FieldTests()
    {
        Debug.Logged += (kind, text) => Log.Add(text);
    }

    /// <summary>A run begun on the Bootstrap scene, its run-start menu closed by the field menu key.</summary>
    private static RoomPlayerController StartField()
    {
        Engine.Reset();
        ProfileService.Folder = Path.Combine(Path.GetTempPath(), "rj-field-" + Path.GetRandomFileName());
        TutorialTips.ForceEnabled = false;
        BootstrapSettings.DisableBootstraps = BootstrapSettings.LaunchSlayMap = false;
        GameScenes.RegisterAll();
        SceneManager.LoadScene("Bootstrap");
        Assert.True(Engine.RunUntil(() => FieldMenu.Instance != null && FieldMenu.Instance.isActiveAndEnabled, 600));
        Tap(KeyCode.Tab);
        Log.Clear();
        return Object.FindAnyObjectByType<RoomPlayerController>();
    }


    private static Vector2Int Cell()
    {
        Vector3 at = Object.FindAnyObjectByType<RoomPlayerController>().transform.position;
        return new Vector2Int(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y));
    }

    [Fact]
    public void TheExitLeadsIntoTheFloorsNextRoom()
    {
        StartField();
        ExpeditionState state = ExpeditionState.Instance;
        Floor floor = state.currentFloor;
        Assert.Equal(state.generatedMap.entry, Cell());

        // Along the entry row, the bunnies coming along, onto the exit cell and out.
        for (int x = state.generatedMap.entry.x; x < state.generatedMap.exit.x; x++)
            Tap(KeyCode.RightArrow);
        Assert.Equal(state.generatedMap.exit, Cell());
        Tap(KeyCode.RightArrow);
        Assert.True(Engine.RunUntil(() => !TransitionManager.Instance.InTransition, 300));

        Assert.Equal(1, floor.currentRoomIndex);
        Assert.Equal(floor.roomIds[1], state.currentRoom);
        Assert.Equal(state.generatedMap.entry, Cell());
    }

    [Fact]
    public void AFormationStepsTowardTheHeroAfterTheirStepAndMeetsThem()
    {
        StartField();
        RoomObjectInstance bunnies = FloorController.Instance.roomObjects.Single(o => o.isFormation);
        Assert.Equal((3, 8), (bunnies.x, bunnies.y));

        Tap(KeyCode.RightArrow);
        Assert.Equal((2, 8), (bunnies.x, bunnies.y));
        Assert.Equal(new[] { "[Lua] The bunnies at (2,8) squeak and scatter." }, Log);

        // Another object blocks them: the chest stands between them and the hero, who steps back.
        (bunnies.x, bunnies.y) = (1, 10);
        Tap(KeyCode.LeftArrow);
        Assert.Equal((1, 10), (bunnies.x, bunnies.y));
    }

    [Fact]
    public void AWallOrAnObjectStopsTheStepAndConfirmOpensWhatTheHeroFaces()
    {
        StartField();
        Vector2Int entry = ExpeditionState.Instance.generatedMap.entry;

        Tap(KeyCode.LeftArrow);
        Assert.Equal(entry, Cell());
        Tap(KeyCode.UpArrow);
        Assert.Equal(entry, Cell());
        Assert.Equal(0, FloorController.Instance.stepCount);

        Tap(KeyCode.Return);
        Assert.Contains("[Lua] The chest at (1,9) creaks open: it is empty.", Log);
    }
}
