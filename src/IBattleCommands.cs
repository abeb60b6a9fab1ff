/// <summary>
/// The commands the battle HUD gives on the acting party member's behalf.
/// </summary>
public interface IBattleCommands
{
    void BeginActionSelection(string actionId);
    void BeginActionSelection(ActionInstance action);
    void BeginItemTargeting(InventorySlot slot);
    void StallNow(BattleUnit unit);
    void ConfirmSelectedTarget(BattleUnit unit);
}
