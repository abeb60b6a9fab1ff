using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Shows the steps taken on the current floor. Every counter on screen is updated together, and all
/// are hidden when the player turns the step counter off in the options.
/// </summary>
public class StepCounterUI : MonoBehaviour
{
    private static readonly List<StepCounterUI> Counters = new List<StepCounterUI>();

    [SerializeField] private TextMeshProUGUI stepText;

    /// <summary>On unless the gameplay options turn it off.</summary>
    public static bool AreCountersEnabled => MasterSettings.Instance?.gameplayOptions?.showStepCounter ?? true;

    private void Awake()
    {
        Counters.Add(this);
        gameObject.SetActive(AreCountersEnabled);
        Show(ExpeditionState.Instance != null ? ExpeditionState.Instance.floorStepCount : 0);
    }

    private void OnDestroy()
    {
        Counters.Remove(this);
    }

    public static void RefreshAllVisibility()
    {
        foreach (StepCounterUI counter in Counters)
            counter.gameObject.SetActive(AreCountersEnabled);
    }

    public static void UpdateAllDisplays(int steps)
    {
        foreach (StepCounterUI counter in Counters)
            counter.Show(steps);
    }

    private void Show(int steps)
    {
        if (stepText != null)
            stepText.text = $"Steps {steps}";
    }
}
