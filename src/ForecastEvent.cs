using System;

/// <summary>
/// A simulated combat event that appears in the forecast. Either a unit action
/// firing (<see cref="Action"/>) or a charging action reaching 100% and casting
/// (<see cref="IsChargeCompletion"/>).
/// </summary>
public class ForecastEvent
{
    public BattleUnit Unit;
    /// <summary>
    /// Can be the charging action itself when IsChargeCompletion is set.
    /// </summary>
    public ActionInstance Action;
    public bool IsChargeCompletion;
    /// <summary>Set when this slot was caused by an incoming crowd-control effect.</summary>
    public StatusInstance CrowdControlStatus;
    /// <summary>0-indexed simulated tick at which this slot fires.</summary>
    public int TicksUntilEvent;
}
