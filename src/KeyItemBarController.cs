using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of the key items the run owns, one icon each, laid left to right. Owning or losing a key
/// item calls <see cref="UpdateAllDisplays"/>, which rebuilds every bar on screen.
/// </summary>
public class KeyItemBarController : MonoBehaviour
{
    private const float IconSize = 48f;
    private const float Gap = 8f;

    private static readonly List<KeyItemBarController> Active = new List<KeyItemBarController>();

    private void OnEnable()
    {
        Active.Add(this);
        Refresh();
    }

    private void OnDisable() => Active.Remove(this);

    public static void UpdateAllDisplays()
    {
        foreach (KeyItemBarController bar in Active) bar.Refresh();
    }

    private void Refresh()
    {
        foreach (Transform child in transform) Destroy(child.gameObject);
        if (ExpeditionState.Instance == null) return;

        int index = 0;
        foreach (KeyItemJson item in ExpeditionState.Instance.GetOwnedKeyItems())
        {
            Image icon = CodeUIBuilder.CreatePanel(transform, item.id, Color.white, false, true);
            CodeUIBuilder.Place(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(index * (IconSize + Gap), 0f), new Vector2(IconSize, IconSize));
            ItemIconLibrary.Apply(icon, item.iconId);
            icon.gameObject.AddComponent<FieldMenuTooltipTarget>().tooltipDescription = item.displayName + "\n" + item.description;
            index++;
        }
    }
}
