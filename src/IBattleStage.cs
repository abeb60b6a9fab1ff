using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scene-side half of the presenter: owns the camera, environment and one view per unit.
/// </summary>
public interface IBattleStage
{
    /// <summary>Camera the stage currently renders through.</summary>
    Camera StageCamera { get; }

    /// <summary>Builds the environment and spawns a view for each unit
    /// of the roster.</summary>
    void Build(IReadOnlyList<BattleUnit> roster);

    /// <summary>Spawns a view for a unit that joins the battle mid-fight.</summary>
    void AddUnit(BattleUnit unit);

    /// <summary>Tears down a unit's view when it leaves the battle.</summary>
    void RemoveUnit(BattleUnit unit);

    /// <summary>
    /// Units added after Build need AddUnit first, or they have no view to return.
    /// </summary>
    IBattleUnitView GetView(BattleUnit unit);
    IEnumerable<IBattleUnitView> Views { get; }

    /// <summary>Swaps to the battleground for the given background id.</summary>
    void SetBackground(string backgroundId);

    /// <summary>
    /// The spot SnapHome and MoveHome return a unit to.
    /// </summary>
    Vector3 GetHomePosition(BattleUnit unit);

    IEnumerator PlayIntro();
    IEnumerator PlayUnitIntro(BattleUnit unit);
    void SnapAllHome();
    void SnapHome(BattleUnit unit);

    /// <summary>Death sequence for a dying unit.</summary>
    IEnumerator PlayDeath(BattleUnit unit);
    void PlayVictoryPoses();

    /// <summary>Returns the unit at the screen point that the predicate
    /// accepts, or null when there is none.</summary>
    BattleUnit PickUnit(Vector2 screenPoint, System.Predicate<BattleUnit> accept);

    /// <summary>Disables the stage while superseded; re-enables it when false.</summary>
    void SetSuperseded(bool superseded);
}
