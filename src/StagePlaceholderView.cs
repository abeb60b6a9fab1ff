using UnityEngine;

/// <summary>
/// The ground box of the placeholder 3D stage: the floor the stage's figures stand on. It is shown
/// while its stage draws and hidden with it.
/// </summary>
public class StagePlaceholderView : MonoBehaviour
{
    /// <summary>Names the ground after the backdrop it stands in for.</summary>
    public void SetBackground(string backgroundId)
    {
        name = string.IsNullOrEmpty(backgroundId) ? "StageGround" : "StageGround " + backgroundId;
    }
}
