using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The battle clock's rules. Idle units fill readiness at their speed until readinessMax, when they
/// join the ready queue; charging units fill charge at their charge speed until the action's charge
/// time, when the action joins the charge queue. Readiness stands still while a unit charges. With
/// instant enemy turns, enemy readiness is not on the clock (the controller hands enemies their
/// turns) unless crowd control holds them, which the controller leaves to the clock; their charges
/// still are.
/// </summary>
public class TimeForecastUtils
{
    /// <summary>Values within this of a threshold count as having reached it.</summary>
    private const float Epsilon = 0.0001f;

    /// <summary>
    /// Speeds and charge times can run Lua, so one clock update reads each once. The controller
    /// clears the cache at the start of every update.
    /// </summary>
    public class RateCache
    {
        private readonly Dictionary<BattleUnit, float> speeds = new Dictionary<BattleUnit, float>();
        private readonly Dictionary<ActionInstance, float> chargeSpeeds = new Dictionary<ActionInstance, float>();
        private readonly Dictionary<ActionInstance, float> chargeTimes = new Dictionary<ActionInstance, float>();

        public void Clear()
        {
            speeds.Clear();
            chargeSpeeds.Clear();
            chargeTimes.Clear();
        }

        public float Speed(BattleUnit unit)
        {
            if (!speeds.TryGetValue(unit, out var speed))
                speeds[unit] = speed = LuaCombatRules.GetSpeedForUnit(unit);
            return speed;
        }

        public float ChargeSpeed(BattleUnit unit, ActionInstance action)
        {
            if (!chargeSpeeds.TryGetValue(action, out var speed))
                chargeSpeeds[action] = speed = LuaCombatRules.GetChargeSpeedForUnit(unit, action);
            return speed;
        }

        public float ChargeTime(ActionInstance action)
        {
            if (!chargeTimes.TryGetValue(action, out var time))
                chargeTimes[action] = time = LuaCombatRules.GetChargeTime(action);
            return time;
        }
    }

    public static float ReadinessMax => MasterSettings.Instance.internalSettings.readinessMax;

    private static bool EnemyTurnsInstant =>
        MasterSettings.Instance != null && MasterSettings.Instance.gameplayOptions.instantEnemyTurns;

    /// <summary>Units on the clock: alive, still in the fight and on stage.</summary>
    public static bool IsOnClock(BattleUnit unit)
    {
        return unit != null && unit.IsAlive() && !unit.IsRemovedFromBattle && !unit.IsOffStage;
    }

    /// <summary>Whether the unit's readiness fills with time (see the class summary).</summary>
    public static bool FillsReadiness(BattleUnit unit, bool enemyTurnsInstant)
    {
        return !unit.IsCharging
            && !(unit.IsEnemy && enemyTurnsInstant && !BattleController.IsCrowdControlSkipTurn(unit));
    }

    public static float GetNextEventTime(List<BattleUnit> units, Queue<BattleUnit> readyQueue)
    {
        return GetNextEventTime(units, readyQueue, new RateCache());
    }

    /// <summary>
    /// Time until the next unit becomes ready or the next charge completes; units already in the
    /// ready queue and charges already complete are past their event. Infinity when nothing on
    /// the clock will ever happen.
    /// </summary>
    public static float GetNextEventTime(List<BattleUnit> units, Queue<BattleUnit> readyQueue, RateCache rates)
    {
        bool instant = EnemyTurnsInstant;
        float max = ReadinessMax;
        float next = float.PositiveInfinity;
        foreach (var unit in units)
        {
            if (!IsOnClock(unit) || readyQueue.Contains(unit)) continue;
            float time;
            if (unit.IsCharging)
            {
                float remaining = rates.ChargeTime(unit.PendingCharge) - unit.Cp;
                if (remaining <= Epsilon) continue;
                time = TimeToFill(remaining, rates.ChargeSpeed(unit, unit.PendingCharge));
            }
            else if (FillsReadiness(unit, instant))
            {
                time = TimeToFill(Mathf.Max(0f, max - unit.Rp), rates.Speed(unit));
            }
            else continue;
            if (time < next) next = time;
        }
        return next;
    }

    private static float TimeToFill(float remaining, float rate)
    {
        if (remaining <= Epsilon) return 0f;
        return rate > 0f ? remaining / rate : float.PositiveInfinity;
    }

    /// <summary>
    /// Runs the clock forward by delta: readiness and charge fill, units reaching readinessMax join
    /// the ready queue and completed charges join the charge queue (each once).
    /// </summary>
    public static void AdvanceTime(List<BattleUnit> units, float delta, Queue<BattleUnit> readyQueue,
        Queue<ActionInstance> chargeQueue, RateCache rates)
    {
        bool instant = EnemyTurnsInstant;
        float max = ReadinessMax;
        foreach (var unit in units)
        {
            if (!IsOnClock(unit)) continue;
            if (unit.IsCharging)
            {
                var charge = unit.PendingCharge;
                float chargeTime = rates.ChargeTime(charge);
                if (unit.Cp < chargeTime)
                {
                    unit.Cp += rates.ChargeSpeed(unit, charge) * delta;
                    if (unit.Cp >= chargeTime - Epsilon) unit.Cp = chargeTime;
                }
                if (unit.Cp >= chargeTime && !chargeQueue.Contains(charge))
                    chargeQueue.Enqueue(charge);
            }
            else if (FillsReadiness(unit, instant) && !readyQueue.Contains(unit))
            {
                unit.Rp += rates.Speed(unit) * delta;
                if (unit.Rp >= max - Epsilon)
                {
                    unit.Rp = Mathf.Max(unit.Rp, max);
                    readyQueue.Enqueue(unit);
                }
            }
        }
    }
}
