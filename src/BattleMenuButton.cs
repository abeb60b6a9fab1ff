using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The battle HUD's corner plate that opens the pause menu with a click; the menu key does the
/// same from the keyboard.
/// </summary>
public class BattleMenuButton : MonoBehaviour, IPointerClickHandler
{
    private void Awake()
    {
        var rect = (RectTransform)transform;
        if (rect.sizeDelta == Vector2.zero) rect.sizeDelta = new Vector2(120f, 40f);
        if (GetComponent<Image>() == null) gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
        var label = CodeUIBuilder.CreateText(transform, "Label", "MENU", 22f, Color.white, TextAlignmentOptions.Center);
        CodeUIBuilder.Stretch(label.rectTransform);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
            BattlePauseMenu.Instance?.Open("Main");
    }
}
