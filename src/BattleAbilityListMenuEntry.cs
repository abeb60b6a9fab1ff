using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the ability list: the ability's name, its cost and, when tick values are shown,
/// its charge time. Rows that cannot be cast are dimmed; hovering a row describes the ability
/// and previews its place in the turn order.
/// </summary>
public class BattleAbilityListMenuEntry : MonoBehaviour, IHoverTarget
{
    private static readonly Color Usable = Color.white;
    private static readonly Color Unusable = new Color(1f, 1f, 1f, 0.4f);

    private BattlePlayer player;
    private TextMeshProUGUI nameText;
    private TextMeshProUGUI costText;

    public ActionInstance actionInstance { get; private set; }

    /// <summary>The cast rule passes, the cost can be paid, and no cooldown or once-per-battle use blocks it.</summary>
    public bool CanCast { get; private set; }

    public void SetData(BattlePlayer player, ActionInstance action)
    {
        this.player = player;
        actionInstance = action;
        if (nameText == null)
        {
            nameText = CodeUIBuilder.CreateText(transform, "Name", "", 28f, Usable, TextAlignmentOptions.Left);
            CodeUIBuilder.Stretch(nameText.rectTransform);
            costText = CodeUIBuilder.CreateText(transform, "Cost", "", 28f, Usable, TextAlignmentOptions.Right);
            CodeUIBuilder.Stretch(costText.rectTransform);
        }
        // The list wires its click to a Button on the row.
        if (GetComponent<Button>() == null) gameObject.AddComponent<Button>();
        RefreshDisplay();
    }

    public void RefreshDisplay()
    {
        if (actionInstance == null) return;
        float cost = actionInstance.ModifiedCost();
        ResourceType type = actionInstance.CostType();
        CanCast = LuaCombatRules.EvaluateCanCast(player, actionInstance)
            && LuaPassiveHooks.CanPayCost(player, actionInstance, type, cost)
            && actionInstance.currentCooldown <= 0
            && !(actionInstance.OncePerBattle && actionInstance.usedThisBattle);

        nameText.text = actionInstance.GetDisplayName();
        string costLabel = cost > 0f ? $"{Mathf.RoundToInt(cost)} {type}" : "";
        if (MasterSettings.Instance != null && MasterSettings.Instance.gameplayOptions.showTickValues)
        {
            float charge = LuaCombatRules.GetChargeTime(actionInstance);
            costLabel = (costLabel + (charge > 0f ? $"  {Mathf.CeilToInt(charge)}t" : "  instant")).Trim();
        }
        if (actionInstance.currentCooldown > 0) costLabel = $"CD {actionInstance.currentCooldown}";
        costText.text = costLabel;
        nameText.color = costText.color = CanCast ? Usable : Unusable;
    }

    public void OnHovered()
    {
        if (actionInstance == null) return;
        InfoBoxController.Instance?.SetHoverMessage(actionInstance.GetDescription());
        BattleController.Instance?.PreviewForecastWithAction(actionInstance);
    }

    public void OnUnhovered()
    {
        InfoBoxController.Instance?.ClearHoverMessage();
        BattleController.Instance?.RestoreNormalForecast();
    }
}
