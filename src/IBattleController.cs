/// <summary>
/// The battle's running side: starting it, running actions and handling deaths.
/// </summary>
public interface IBattleController
{
}
