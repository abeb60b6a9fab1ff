using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The battle HUD's LOG plate: a click opens the combat log straight away, and its prompt shows
/// the key that does the same.
/// </summary>
public class BattleLogButton : MonoBehaviour, IPointerClickHandler
{
    private Image prompt;

    private void Awake()
    {
        var rect = (RectTransform)transform;
        if (rect.sizeDelta == Vector2.zero) rect.sizeDelta = new Vector2(120f, 40f);
        if (GetComponent<Image>() == null) gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
        var label = CodeUIBuilder.CreateText(transform, "Label", "LOG", 22f, Color.white, TextAlignmentOptions.Center);
        CodeUIBuilder.Stretch(label.rectTransform);
        prompt = CodeUIBuilder.CreatePanel(transform, "Prompt", Color.white, false);
        CodeUIBuilder.Place(prompt.rectTransform, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(18f, 0f), new Vector2(28f, 28f));
    }

    /// <summary>Redrawn every frame, so a rebind or a switch of device shows at once.</summary>
    private void Update() => InputIconLibrary.Apply(prompt, KeyBindingManager.GameAction.OpenCombatLog);

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
            BattlePauseMenu.Instance?.Open("Log");
    }
}
