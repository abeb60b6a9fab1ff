using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A job: the sigils (actives and passives) its members can learn and the gear categories it may
/// wear.
/// </summary>
[Serializable]
public class JobJson : BaseJson
{
    public List<string> actives = new();
    public List<string> passives = new();
    /// <summary>Equipment categories this job may wear.</summary>
    public List<string> equippable = new();

    public bool CanEquip(EquipmentJson equipment)
    {
        return equipment != null && equippable.Contains(equipment.category, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Draws up to count distinct sigils of this job that the member has not learned yet (and that
    /// pass the filter, when one is given), on the job RNG stream. Fewer come back when fewer are
    /// left.
    /// </summary>
    public List<string> GetRandomSigils(PartyMember member, int count, Func<string, bool> filter = null)
    {
        List<string> pool = actives.Concat(passives)
            .Distinct()
            .Where(id => !IsLearned(member, id) && (filter == null || filter(id)))
            .ToList();

        var picks = new List<string>();
        while (picks.Count < count && pool.Count > 0)
        {
            int index = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, pool.Count);
            picks.Add(pool[index]);
            pool.RemoveAt(index);
        }
        return picks;
    }

    /// <summary>
    /// Same rule as the jobs panel: a passive by its learned flag, an action when learned and not
    /// temporary.
    /// </summary>
    private static bool IsLearned(PartyMember member, string id)
    {
        return member.AllKnownPassives.TryGetValue(id, out var passive) && passive.learned
            || member.AllKnownActions.TryGetValue(id, out var action) && action.learned && !action.isTemporary;
    }
}
