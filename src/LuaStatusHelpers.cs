using System.Collections;

/// <summary>
/// Status application for C# callers that hold only a status id, such as a hit's on-hit status
/// infusions.
/// </summary>
public static class LuaStatusHelpers
{
    /// <summary>
    /// Applies the status through the battle path on the executor and waits for it. turns replaces
    /// the status's own duration unless it is 0 (fractions are dropped); an unknown id does nothing.
    /// </summary>
    public static IEnumerator ApplyStatus(LuaExecutor executor, string statusId, BattleUnit target, BattleUnit applier, float turns)
    {
        StatusHeader header = GameDatabase.Instance.GetStatus(statusId);
        if (header == null || target == null) yield break;

        var status = new StatusInstance(header);
        if ((int)turns != 0)
            status.RemainingTurns = (int)turns;
        yield return executor.RunAwaited(target.member.BattleApplyStatus(status, target, applier));
    }
}
