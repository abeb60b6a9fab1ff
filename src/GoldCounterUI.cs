using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Shows the run's gold in the TMP text on this object. Every change of gold goes through
/// <see cref="UpdateAllDisplays"/>, which updates each counter on screen at once.
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public class GoldCounterUI : MonoBehaviour
{
    private static readonly List<GoldCounterUI> Active = new List<GoldCounterUI>();

    private void OnEnable()
    {
        Active.Add(this);
        Show(ExpeditionState.Instance != null ? ExpeditionState.Instance.Gold : 0);
    }

    private void OnDisable() => Active.Remove(this);

    public static void UpdateAllDisplays(int gold)
    {
        foreach (GoldCounterUI counter in Active) counter.Show(gold);
    }

    private void Show(int gold) => GetComponent<TMP_Text>().text = gold + " G";
}
