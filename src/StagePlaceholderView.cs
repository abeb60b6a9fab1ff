using UnityEngine;

/// <summary>
/// The ground box of the placeholder 3D stage: the floor the stage's figures stand on. It is shown
/// while its stage draws and hidden with it.
/// </summary>
public class StagePlaceholderView : MonoBehaviour
{
    /// <summary>Which backdrop the ground stands in for.</summary>
    public string BackgroundId { get; private set; }

    public void SetBackground(string backgroundId)
    {
        BackgroundId = backgroundId;
        name = string.IsNullOrEmpty(backgroundId) ? "StageGround" : "StageGround " + backgroundId;
    }
}
