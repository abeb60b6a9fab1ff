using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Plays the battle clock forward on copies of the units' readiness and charge to list who acts
/// next, without touching the units. The turn list shows this, and the controller reads wait
/// lengths from it. Clock rules are those of <see cref="TimeForecastUtils"/>; after a simulated
/// turn a unit spends a full bar, and after a simulated charge it starts again from empty.
/// </summary>
public class TurnForecaster
{
    private const float Epsilon = 0.0001f;

    private class Sim
    {
        public BattleUnit Unit;
        public float Rp, Cp, Speed;
        public bool Stalling;
        public ActionInstance Charge;
        public float ChargeTime, ChargeSpeed;
        public int Turns;
        public bool FillsReadiness;
    }

    public List<ForecastEvent> GetForecast(List<BattleUnit> units, int count, bool hideStarts, bool filter)
    {
        return Run(Build(units, hideStarts, filter), count);
    }

    /// <summary>The forecast as it would be if the caster used the action now.</summary>
    public IReadOnlyList<ForecastEvent> GetPreviewForecast(List<BattleUnit> units, BattleUnit caster, ActionInstance action,
        int count, bool hideStarts, bool filter)
    {
        var sims = Build(units, hideStarts, filter);
        var sim = sims.FirstOrDefault(s => s.Unit == caster);
        if (sim != null)
        {
            sim.Stalling = false;
            if (LuaCombatRules.IsActionInstant(action))
                sim.Rp = Mathf.Max(0f, sim.Rp - action.Rpcost);
            else
                StartCharge(sim, action);
        }
        return Run(sims, count);
    }

    /// <summary>The forecast as it would be if the unit stalled now (see BattleController.StallNow).</summary>
    public IReadOnlyList<ForecastEvent> GetPreviewForStall(List<BattleUnit> units, BattleUnit stallUnit, int count,
        bool hideStarts, bool filter)
    {
        var sims = Build(units, hideStarts, filter);
        var sim = sims.FirstOrDefault(s => s.Unit == stallUnit);
        if (sim != null)
        {
            float max = TimeForecastUtils.ReadinessMax;
            float wait = NextEventTime(sims.Where(s => s != sim));
            if (wait <= 0f) wait = 0.1f;
            sim.Rp = float.IsInfinity(wait) ? 0f : Mathf.Clamp(max - sim.Speed * wait, 0f, max);
            sim.Stalling = true;
        }
        return Run(sims, count);
    }

    private static List<Sim> Build(List<BattleUnit> units, bool hideStarts, bool filter)
    {
        var sims = new List<Sim>();
        foreach (var unit in units)
        {
            if (filter && !TimeForecastUtils.IsOnClock(unit)) continue;
            var sim = new Sim
            {
                Unit = unit,
                Rp = unit.Rp,
                Cp = unit.Cp,
                Speed = LuaCombatRules.GetSpeedForUnit(unit),
                Stalling = unit.IsStalling,
                FillsReadiness = !(unit.IsEnemy && hideStarts)
            };
            if (unit.PendingCharge != null)
            {
                StartCharge(sim, unit.PendingCharge);
                sim.Cp = unit.Cp;
                sim.Rp = unit.Rp;
            }
            sims.Add(sim);
        }
        return sims;
    }

    private static void StartCharge(Sim sim, ActionInstance action)
    {
        sim.Charge = action;
        sim.ChargeTime = LuaCombatRules.GetChargeTime(action);
        sim.ChargeSpeed = LuaCombatRules.GetChargeSpeedForUnit(sim.Unit, action);
        sim.Rp = 0f;
        sim.Cp = 0f;
    }

    private static float TimeToEvent(Sim sim)
    {
        float remaining, rate;
        if (sim.Charge != null)
        {
            remaining = sim.ChargeTime - sim.Cp;
            rate = sim.ChargeSpeed;
        }
        else if (sim.FillsReadiness)
        {
            remaining = TimeForecastUtils.ReadinessMax - sim.Rp;
            rate = sim.Speed;
        }
        else return float.PositiveInfinity;
        if (remaining <= Epsilon) return 0f;
        return rate > 0f ? remaining / rate : float.PositiveInfinity;
    }

    private static float NextEventTime(IEnumerable<Sim> sims)
    {
        float next = float.PositiveInfinity;
        foreach (var sim in sims) next = Mathf.Min(next, TimeToEvent(sim));
        return next;
    }

    private static List<ForecastEvent> Run(List<Sim> sims, int count)
    {
        var events = new List<ForecastEvent>();
        float clock = 0f;
        float max = TimeForecastUtils.ReadinessMax;
        // Enough passes for every unit to show up a few times; a unit that never fills stops it.
        for (int pass = 0; pass < count * 4 + 16 && events.Count < count; pass++)
        {
            float step = NextEventTime(sims);
            if (float.IsInfinity(step)) break;
            clock += step;
            foreach (var sim in sims)
            {
                if (sim.Charge != null) sim.Cp = Mathf.Min(sim.ChargeTime, sim.Cp + sim.ChargeSpeed * step);
                else if (sim.FillsReadiness) sim.Rp += sim.Speed * step;
            }

            int ticks = Mathf.Max(0, Mathf.CeilToInt(clock - Epsilon));
            // Completed charges go before ready turns, as in the battle loop.
            foreach (var sim in sims.Where(s => s.Charge != null && TimeToEvent(s) == 0f)
                         .OrderBy(s => s.Unit.IsEnemy ? 0 : 1)
                         .ThenByDescending(s => s.Unit.Position?.Column ?? 0)
                         .ThenBy(s => s.Unit.UnitID).ToList())
            {
                events.Add(new ForecastEvent { Unit = sim.Unit, Action = sim.Charge, IsChargeCompletion = true, TicksUntilEvent = ticks });
                sim.Charge = null;
                sim.Cp = 0f;
                sim.Rp = 0f;
            }
            foreach (var sim in sims.Where(s => s.Charge == null && s.FillsReadiness && TimeToEvent(s) == 0f)
                         .OrderByDescending(s => s.Rp)
                         .ThenBy(s => s.Stalling ? 0 : 1)
                         .ThenBy(s => s.Unit.IsEnemy ? 0 : 1)
                         .ThenByDescending(s => s.Unit.Position?.Column ?? 0)
                         .ThenBy(s => s.Unit.UnitID).ToList())
            {
                events.Add(new ForecastEvent
                {
                    Unit = sim.Unit,
                    TicksUntilEvent = ticks,
                    CrowdControlStatus = CrowdControlFor(sim.Unit, sim.Turns)
                });
                sim.Turns++;
                sim.Stalling = false;
                sim.Rp = Mathf.Max(0f, sim.Rp - max);
            }
        }
        if (events.Count > count) events.RemoveRange(count, events.Count - count);
        return events;
    }

    /// <summary>
    /// The crowd-control status that will make the unit skip its turn, counting turns ahead: a
    /// status with two turns left covers the next two.
    /// </summary>
    private static StatusInstance CrowdControlFor(BattleUnit unit, int turnsAhead)
    {
        foreach (var status in unit.member.GetAllActiveStatuses())
        {
            if (status.Header?.Json?.isCrowdControl != true || !status.IsHookRegistered("onShouldSkipInput")) continue;
            if (!status.RemainingTurns.HasValue || status.RemainingTurns.Value > turnsAhead) return status;
        }
        return null;
    }
}
