/// <summary>
/// The commands the battle HUD gives on the acting party member's behalf.
/// </summary>
public interface IBattleCommands
{
}
