using UnityEngine;

/// <summary>
/// Status icons shown over battle actors, read from StreamingAssets/Sprites/Icons/Statuses by
/// status id.
/// </summary>
public static class SigilIconLibrary
{
    public static Sprite GetStatusIcon(string statusId) => ItemIconLibrary.Load("Statuses", statusId);
}
