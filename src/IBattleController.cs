using System.Collections;

/// <summary>
/// The battle's running side: starting it, running actions and handling deaths.
/// </summary>
public interface IBattleController
{
    IBattlePresenter Presenter { get; }
    void BattleStart();
    IEnumerator ExecuteAction(ActionInstance action, bool endTurn);
    void StartCharging(BattleUnit unit, ActionInstance action);
    void KillUnit(BattleUnit unit);
    IEnumerator HandleDeathAndContinue(BattleUnit unit);
}
