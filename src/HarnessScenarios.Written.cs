using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The scenarios that HarnessScenarios.All names and no other file holds, written from their names.</summary>
public static partial class HarnessScenarios
{
    /// <summary>
    /// A formation whose attacks burn: the party defends and the burn damage the fight writes, tick
    /// by tick, must read <paramref name="expected"/>.
    /// </summary>
    static IEnumerator BurnText(HarnessContext ctx, string formation, int[] expected)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        yield return HarnessFlows.EnterFormation(ctx, formation);
        if (!ctx.Passed) yield break;

        var burns = new List<int>();
        bool screenshot = false;
        IEnumerator watch = InterceptFightMessages(text =>
        {
            Match amount = Regex.Match(text, @"(\d+) damage from Burn");
            if (amount.Success) burns.Add(int.Parse(amount.Groups[1].Value));
        });
        BattleController.Instance.StartCoroutine(watch);

        float deadline = Time.realtimeSinceStartup + 120f;
        while (burns.Count < expected.Length && !BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (burns.Count > 0 && !screenshot)
            {
                screenshot = true;
                yield return ctx.Screenshot("burn");
            }
            if (!HarnessFlows.IsPlayerTurn())
            {
                yield return null;
                continue;
            }
            yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || BattleController.Instance.IsTargetSelecting,
                5f, "DEF takes the turn");
            if (BattleController.Instance.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        }
        ctx.Check(burns.Take(expected.Length).SequenceEqual(expected),
            $"{formation}'s burn reads {string.Join(", ", expected)}", string.Join(", ", burns));
    }

    /// <summary>
    /// A party member that starts casting something with a cast time gets an entry for the cast in
    /// the turn order: the next thing the forecast holds for the caster is the cast completing.
    /// </summary>
    static IEnumerator CastTimeEntries(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        BattleUnit caster = bc.currentUnit;
        ActionInstance cast = caster.member.GetAllActiveActions()
            .Select(a => caster.GetOrCreateActionInstance(a.actionId))
            .FirstOrDefault(a => a != null && !LuaCombatRules.IsActionInstant(a));
        if (!ctx.Check(cast != null, $"{caster.UnitName} knows something with a cast time")) yield break;

        bc.BeginActionSelection(cast);
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting || caster.IsCharging, 5f, $"{cast.Id} is being aimed");
        if (!ctx.Passed) yield break;
        if (!caster.IsCharging) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => caster.IsCharging, 5f, $"{cast.Id} starts charging");
        if (!ctx.Passed) yield break;

        ForecastEvent next = bc.GetNextForecastForUnit(caster);
        ctx.Check(next != null && next.IsChargeCompletion && next.Action == caster.PendingCharge,
            $"the turn order holds {caster.UnitName}'s {cast.Id} completing",
            next == null ? "no entry" : $"{(next.IsChargeCompletion ? "cast" : "turn")} of {next.Action?.Id ?? "nothing"} in {next.TicksUntilEvent} ticks");
        yield return ctx.Screenshot("cast_time_entry");
    }

    /// <summary>
    /// Hands every line the fight writes to its log, tags stripped, to <paramref name="onMessage"/>
    /// until the fight ends. Lines are handed over once a frame, those there when the frame began,
    /// so lines a reaction writes reach it on the next frame rather than in a loop.
    /// </summary>
    static IEnumerator InterceptFightMessages(Action<string> onMessage)
    {
        int seen = BattleLog.Entries.Count;
        while (BattleController.Instance != null && BattleController.Instance.battleInProgress)
        {
            // A log restarted by a new fight is read from its start.
            if (seen > BattleLog.Entries.Count) seen = 0;
            int end = BattleLog.Entries.Count;
            for (; seen < end; seen++) onMessage(Strip(BattleLog.Entries[seen].Text));
            yield return null;
        }
    }
}
