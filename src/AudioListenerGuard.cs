using UnityEngine;

/// <summary>
/// Keeps the game to one listening camera when scenes stack (the battle loads over the map). There
/// is no audio device here: what it keeps is the one listener, the active camera, that cues would
/// be heard from.
/// </summary>
public static class AudioListenerGuard
{
    /// <summary>The camera the game listens from, chosen at the last <see cref="Refresh"/>.</summary>
    public static Camera Listener { get; private set; }

    /// <summary>Picks the listener again after a scene change: the main camera when there is one.</summary>
    public static void Refresh()
    {
        Listener = Camera.main;
    }
}
