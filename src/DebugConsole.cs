using UnityEngine;

/// <summary>
/// The developer console: the backquote key opens and closes it when dev tools are on. While it is
/// open, stick and movement input stay out of the game, so typing does not walk the party.
/// </summary>
public class DebugConsole : MonoBehaviour
{
    public static DebugConsole Instance { get; private set; }

    public bool isOpen;

    void Awake()
    {
        // As with the other persistent managers, only the first instance stays.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        if (DevTools.Enabled && Input.GetKeyDown(KeyCode.BackQuote)) isOpen = !isOpen;
    }
}
