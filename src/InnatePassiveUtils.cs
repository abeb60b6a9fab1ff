using MoonSharp.Interpreter;

/// <summary>
/// Innate passives: the ones a hero has without learning them, named by the rules script. They are
/// kept as permanent (active, not learned) passives, so they never count as sigils.
/// </summary>
public static class InnatePassiveUtils
{
    /// <summary>
    /// Grants each passive id core.getInnatePassives(member) lists (running its onApply), then
    /// recalculates the member's stats so the new passives' modifiers count. Known passives and
    /// unknown ids are skipped.
    /// </summary>
    public static void GrantInnatePassives(PartyMember member)
    {
        // Lua rule called by name: core.getInnatePassives(member) -> { passiveId, ... }
        DynValue ids = LuaEnvironment.CallCore("getInnatePassives", member);
        if (ids.Type != DataType.Table) return;

        foreach (DynValue id in ids.Table.Values)
        {
            string passiveId = id.CastToString();
            if (string.IsNullOrEmpty(passiveId) || member.AllKnownPassives.ContainsKey(passiveId)
                || GameDatabase.Instance.GetPassive(passiveId) == null)
                continue;

            var passive = new PassiveInstance { passiveId = passiveId, learned = false, isActive = true, Owner = member };
            member.AllKnownPassives[passiveId] = passive;
            member.OnPassiveEquip(passive);
        }

        member.RecalculateDerivedStats();
    }
}
