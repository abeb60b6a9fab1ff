/*
 * Shows the current floor in a text label, prefixed with the ascension level when it is above
 * zero, with both values read from ExpeditionState when it exists and 0 otherwise.
 */
using UnityEngine;
using UnityEngine.Serialization;
using TMPro;

/// <summary>
/// Floor counter display.
/// Shows current floor number with ascension level if applicable.
/// </summary>
public class FloorCounterUI : MonoBehaviour
{
    public static FloorCounterUI Instance { get; private set; }

    [SerializeField]
    [FormerlySerializedAs("roomText")]
    private TextMeshProUGUI floorText;

    private void Awake()
    {
        // Only the first instance registers, and later copies still set their own text at startup.
        if (Instance == null)
        {
            Instance = this;
        }

        UpdateDisplay(ExpeditionState.Instance != null ? ExpeditionState.Instance.currentFloorNumber : 0);
    }

    private void OnDestroy()
    {
        // Only the registered instance clears the reference, so destroying a duplicate leaves it
        // in place.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void UpdateDisplay(int floorNumber)
    {
        if (floorText == null)
        {
            return;
        }

        int ascension = ExpeditionState.Instance != null ? ExpeditionState.Instance.AscensionLevel : 0;
        // Ascension 2 on floor 5 gives "A2 - Floor 5", and ascension 0 gives "Floor 5".
        floorText.text = ascension > 0
            ? $"A{ascension} - Floor {floorNumber}"
            : $"Floor {floorNumber}";
    }
}
