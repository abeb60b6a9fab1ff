using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The hint under the battle HUD while a unit is hovered: which key inspects it (locks its status
/// panel). Hidden when nothing is hovered or the pause menu is up.
/// </summary>
public class BattleHoverPrompts : MonoBehaviour
{
    private RectTransform inspectPrompt;
    private Image inspectIcon;

    private void Awake()
    {
        inspectPrompt = CodeUIBuilder.CreateRect(transform, "InspectPrompt");
        CodeUIBuilder.Place(inspectPrompt, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 24f), new Vector2(220f, 40f));
        inspectIcon = CodeUIBuilder.CreatePanel(inspectPrompt, "Icon", Color.white, false);
        CodeUIBuilder.Place(inspectIcon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(36f, 36f));
        var label = CodeUIBuilder.CreateText(inspectPrompt, "Label", "INSPECT", 22f, Color.white, TextAlignmentOptions.Right);
        CodeUIBuilder.Stretch(label.rectTransform);
    }

    private void Update()
    {
        bool show = BattleUnitHover.Current != null && !BattlePauseMenu.BlocksBattleInput;
        if (inspectPrompt.gameObject.activeSelf != show) inspectPrompt.gameObject.SetActive(show);
        if (show) InputIconLibrary.Apply(inspectIcon, KeyBindingManager.GameAction.ToggleStatusLock);
    }
}
