using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The CONTINUE prompt at the end of the after-victory screens: a click or Confirm moves the
/// victory flow on (the next level-up, or back out of the battle).
/// </summary>
public class PostVictoryContinueButton : MonoBehaviour, IPointerClickHandler
{
    private void Awake()
    {
        if (GetComponent<Image>() == null) gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        var label = CodeUIBuilder.CreateText(transform, "Label", "CONTINUE", 28f, Color.white, TextAlignmentOptions.Center);
        CodeUIBuilder.Stretch(label.rectTransform);
    }

    private void Update()
    {
        if (BattlePauseMenu.BlocksBattleInput) return;
        if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm))
            Continue();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) Continue();
    }

    private void Continue()
    {
        BattleController.Instance?.PostVictoryFlow();
    }
}
