using MoonSharp.Interpreter;
using UnityEngine;
using System.Linq;

public class PartyMemberLua : UnitMemberLua
{
    public PartyMember partyMember;

    public PartyMemberLua(BaseMember member) : base(member)
    {
        // The cast throws for non-party members, so only PartyMember instances may be wrapped.
        partyMember = (PartyMember)member;
    }

    public bool isAlive => partyMember.isAlive;

    public DynValue getMainhand()
    {
        if (string.IsNullOrEmpty(partyMember.Mainhand)) return DynValue.Nil;
        string scoped = partyMember.Mainhand;
        var header = GameDatabase.Instance.Get<EquipmentJson>(scoped);
        if (header == null) return DynValue.Nil;
        var wrapper = new EquipmentLua(header);
        // Created with UserData.Create, not bound to this unit's script.
        return UserData.Create(wrapper);
    }

    /// <summary>
    /// True if the owner has this passive and it is active, or if the owner has
    /// a personality with this id — both collections are consulted.
    /// </summary>
    public bool hasPassive(string id)
    {
        if (string.IsNullOrEmpty(id) || partyMember == null) return false;
        // A passive that is known but inactive does not count, though a personality with the same
        // id still does.
        if (partyMember.AllKnownPassives.TryGetValue(id, out var passive) && passive.isActive)
            return true;
        return partyMember.HasPersonality(id);
    }

    public void addUnspentStatPoints(int statPoints)
    {
        // No range check here, so a negative amount can lower the pool below zero.
        partyMember.UnspentStatPoints += statPoints;
    }

    public int getUnspentStatPoints() => partyMember.UnspentStatPoints;

    public bool spendStatPoint(string stat)
        => partyMember.SpendStatPoint(stat);

    /// <summary>Makes a job available to this unit; routes through UnlockJob so hook firing stays centralized.</summary>
    public void unlockJob(string jobId, bool fireHook = true, bool temporary = false)
        => partyMember.UnlockJob(jobId, fireHook, temporary);

    /// <summary>
    /// Learns a sigil by id unconditionally, resolving passive-vs-active from the database. Returns
    /// false on an unknown id or when learning fails.
    /// </summary>
    public bool learnSigil(string sigilId)
    {
        if (string.IsNullOrEmpty(sigilId)) return false;
        // Passives are tried before actions, so an id present in both is learned as a passive.
        if (GameDatabase.Instance.GetPassive(sigilId) != null)
            return partyMember.LearnPassive(sigilId);
        if (GameDatabase.Instance.GetAction(sigilId) != null)
            return partyMember.LearnActive(sigilId);
        return false;
    }

    public DynValue getRandomSigilsForJob(string jobId, int count = 3)
    {
        // Give the table an owning script so DynValues built here reference the
        // same env; never build it with a null script.
        var table = new Table(script ?? LuaEnvironment.Instance.CoreScript);
        JobJson header = GameDatabase.Instance.GetJob(jobId);
        // An unknown job yields an empty table rather than nil.
        if (header == null) return DynValue.NewTable(table);

        var sigils = header.GetRandomSigils(partyMember, count);

        int i = 1;
        foreach (var sigil in sigils)
        {
            // Keys start at 1 so the result works as a Lua sequence with ipairs and #.
            table[i++] = DynValue.NewString(sigil);
        }

        return DynValue.NewTable(table);
    }

    /// <summary>
    /// A single progression step: promote -> clamp Exp up to the new level's
    /// threshold -> per-level effects -> the level-up hooks.
    /// </summary>
    public void levelUp()
    {
        int nextLevel = partyMember.Level + 1;

        // Build the flat total XP required to reach this level (cumulative)
        int nextLevelExp = LuaLevelingRules.GetExpForLevel(partyMember, nextLevel);

        // Catch-up clamp: raise Exp to at least the new level's threshold.
        if (partyMember.Exp < nextLevelExp)
        {
            partyMember.Exp = nextLevelExp;
        }

        // The level changes after the Exp clamp and before the effects, so per-level rules and
        // hooks see the new level.
        partyMember.Level = nextLevel;

        LuaLevelingRules.OnLevelUp(partyMember, nextLevel);

        // Hooks run last so they observe the effects already applied by OnLevelUp.
        LuaPassiveHooks.RunOnLevelUpHooks(partyMember, nextLevel);
    }

    /// <summary>
    /// Adds to a base stat directly (Free Actions / events), then recalculates
    /// the derived stats. No hooks fire.
    /// </summary>
    public void addBaseStat(string statId, float amount)
    {
        if (string.IsNullOrEmpty(statId)) return;
        partyMember.SetBaseStat(statId, partyMember.GetBaseStat(statId) + amount);
        // Recalculated right away so derived stats never lag the new base value.
        partyMember.RecalculateDerivedStats();
    }

    /// <summary>Identity check for hook/script code: are these the same unit?</summary>
    public bool isSameUnit(PartyMemberLua other)
        => other != null && partyMember == other.partyMember;

    public string getCurrentJob() => partyMember.currentJob?.jobId;

    /// <summary>
    /// Whether this unit can equip the item: the current job's capability,
    /// then the passive equip-gate hooks.
    /// </summary>
    public bool canEquip(string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return false;
        var header = GameDatabase.Instance.Get<EquipmentJson>(itemId);
        var job = partyMember.currentJob?.GetHeader();
        // A unit with no current job is treated as job-capable; the passive hooks get the final
        // say.
        bool jobCapability = job == null || job.CanEquip(header);
        return LuaPassiveHooks.CanEquip(partyMember, header, jobCapability);
    }

    public DynValue getChest()
    {
        if (string.IsNullOrEmpty(partyMember.Chest)) return DynValue.Nil;
        var header = GameDatabase.Instance.Get<EquipmentJson>(partyMember.Chest);
        if (header == null) return DynValue.Nil;
        return UserData.Create(new EquipmentLua(header));
    }

    public DynValue getHelmet()
    {
        if (string.IsNullOrEmpty(partyMember.Helmet)) return DynValue.Nil;
        var header = GameDatabase.Instance.Get<EquipmentJson>(partyMember.Helmet);
        if (header == null) return DynValue.Nil;
        return UserData.Create(new EquipmentLua(header));
    }

    public DynValue getRelicA()
    {
        if (string.IsNullOrEmpty(partyMember.RelicA)) return DynValue.Nil;
        var header = GameDatabase.Instance.Get<EquipmentJson>(partyMember.RelicA);
        if (header == null) return DynValue.Nil;
        return UserData.Create(new EquipmentLua(header));
    }

    public DynValue getRelicB()
    {
        if (string.IsNullOrEmpty(partyMember.RelicB)) return DynValue.Nil;
        var header = GameDatabase.Instance.Get<EquipmentJson>(partyMember.RelicB);
        if (header == null) return DynValue.Nil;
        return UserData.Create(new EquipmentLua(header));
    }

    public void unequipMainhand()
    {
        if (string.IsNullOrEmpty(partyMember.Mainhand)) return;
        // The item goes back to inventory before the slot is cleared; an empty slot returns early
        // and adds nothing.
        ExpeditionState.Instance.Inventory.Add(partyMember.Mainhand, 1);
        partyMember.Mainhand = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }

    public void unequipChest()
    {
        if (string.IsNullOrEmpty(partyMember.Chest)) return;
        ExpeditionState.Instance.Inventory.Add(partyMember.Chest, 1);
        partyMember.Chest = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }

    public void unequipRelicA()
    {
        if (string.IsNullOrEmpty(partyMember.RelicA)) return;
        ExpeditionState.Instance.Inventory.Add(partyMember.RelicA, 1);
        partyMember.RelicA = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }

    public void unequipRelicB()
    {
        if (string.IsNullOrEmpty(partyMember.RelicB)) return;
        ExpeditionState.Instance.Inventory.Add(partyMember.RelicB, 1);
        partyMember.RelicB = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }

    public void unequipOffhand()
    {
        if (string.IsNullOrEmpty(partyMember.Offhand)) return;
        ExpeditionState.Instance.Inventory.Add(partyMember.Offhand, 1);
        partyMember.Offhand = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }

    public DynValue getAvailableJobIds(Script script)
    {
        // Uses the script passed in, not this object's script.
        var table = new Table(script);
        int index = 1;
        foreach (var job in partyMember.AvailableJobs)
        {
            table[index++] = DynValue.NewString(job.jobId);
        }
        return DynValue.NewTable(table);
    }

    public void setCurrentJob(string jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return;
        // Case-insensitive match; an unknown or unavailable job leaves the current job unchanged.
        var job = partyMember.AvailableJobs.FirstOrDefault(j => j.jobId.ToLowerInvariant() == jobId.ToLowerInvariant());
        if (job != null)
        {
            partyMember.currentJob = job;
        }
    }
}
