using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A hero of the party: level and Exp, a current job among the jobs it may take (each with its job
/// level and JP), equipment slots, a personality and backstory. Stats come from BaseMember's
/// pipeline; gear bonuses and passive field modifiers are added on every recalculation.
/// </summary>
[Serializable]
public class PartyMember : BaseMember
{
    public int Level = 1;
    /// <summary>Total Exp earned; levels are thresholds on this running total.</summary>
    public int Exp;
    public int UnspentStatPoints;
    /// <summary>Stat points spent so far, per base stat id.</summary>
    public Dictionary<string, int> StatPointInvestments = new Dictionary<string, int>();

    public JobInstance currentJob;
    public List<JobInstance> AvailableJobs = new List<JobInstance>();

    public string Backstory;
    /// <summary>The personality, a passive kept apart from learned sigils; null when none.</summary>
    public PassiveInstance Personality;

    // Equipment slots hold item ids.
    public string Mainhand;
    public string Offhand;
    public string Chest;
    public string Helmet;
    public string RelicA;
    public string RelicB;

    // Command-menu memory: the last action chosen and its target, so the cursor starts there.
    public string LastActionId;
    public int LastTargetId = -1;
    public string LastTargetName;

    public PartyMember()
    {
        Position = new BattlePosition(Side.Player, 0, 0, float.MinValue, float.MinValue);
    }

    /// <summary>The hero this member is: a member is its own character.</summary>
    public PartyMember Character => this;
    /// <summary>The name the player sees.</summary>
    public string PublicName => Name;

    /// <summary>Any HP below 1 counts as fallen, as for battle units.</summary>
    public bool isAlive => CurrHP >= 1;

    public override bool IsEnemy() => false;

    /// <summary>The personality's passive counts as active alongside the learned and granted ones.</summary>
    public override IEnumerable<PassiveInstance> GetAllActivePassives()
    {
        var passives = base.GetAllActivePassives();
        return Personality != null && Personality.isActive ? passives.Append(Personality) : passives;
    }

    public bool HasPersonality(string id) => Personality != null && Personality.passiveId == id;

    /// <summary>Gives the member the personality passive of that id and runs its onApply.</summary>
    public void SetPersonality(string passiveId)
    {
        Personality = new PassiveInstance { passiveId = passiveId, learned = false, isActive = true, Owner = this };
        OnPassiveEquip(Personality);
    }

    private IEnumerable<EquipmentJson> EquippedItems()
    {
        foreach (var id in new[] { Mainhand, Offhand, Chest, Helmet, RelicA, RelicB })
        {
            if (string.IsNullOrEmpty(id)) continue;
            var item = GameDatabase.Instance.Get<EquipmentJson>(id);
            if (item != null) yield return item;
        }
    }

    /// <summary>
    /// Rebuilt on every derived-stat recalculation: each worn item's flat stat bonuses, then each
    /// active passive's applyFieldModifiers.
    /// </summary>
    protected override void AddCustomFieldModifiers()
    {
        foreach (var item in EquippedItems())
            foreach (var (stat, value) in item.stats)
                fieldModifiers.Add(new StatModifier(stat, value, StatModifierType.Flat, $"equipment:{item.id}"));

        foreach (var passive in GetAllActivePassives().ToList())
            passive.ApplyFieldModifiers(this);
    }

    /// <summary>
    /// The actions worn gear grants for a battle; they are borrowed (temporary), not learned.
    /// </summary>
    public List<ActionMember> GetEquipmentActionMembers()
    {
        var result = new List<ActionMember>();
        foreach (var actionId in EquippedItems().SelectMany(i => i.actions).Distinct())
        {
            var header = GameDatabase.Instance.GetAction(actionId);
            if (header == null) continue;
            result.Add(new ActionMember
            {
                actionId = header.Json.id,
                learned = true,
                isActive = true,
                isTemporary = true,
                Source = header,
                Owner = this
            });
        }
        return result;
    }

    public List<string> GetEquipmentChanceOnHitActionIds() =>
        EquippedItems().SelectMany(i => i.chanceOnHitActions).ToList();

    /// <summary>
    /// Passives the member has without having learned them as sigils (innate ones, wounds, ...),
    /// shown apart from learned sigils.
    /// </summary>
    public List<PassiveInstance> GetPermanentPassiveInstances() =>
        AllKnownPassives.Values.Where(p => p.isActive && !p.learned).ToList();

    /// <summary>
    /// Raises a base stat by one point; false when no point is left, the id is not a base stat, or
    /// the stat is already at its maximum.
    /// </summary>
    public bool SpendStatPoint(string stat)
    {
        if (UnspentStatPoints <= 0 || string.IsNullOrEmpty(stat)) return false;
        var core = GameDatabase.Instance.GetCoreStat(stat.ToLowerInvariant());
        if (core == null) return false;
        float current = GetBaseStat(stat);
        if (current >= core.max) return false;
        SetBaseStat(stat, current + 1);
        UnspentStatPoints--;
        string key = stat.ToLowerInvariant();
        StatPointInvestments[key] = StatPointInvestments.TryGetValue(key, out var spent) ? spent + 1 : 1;
        return true;
    }

    /// <summary>
    /// Makes a job available, starting at job level 1; a job already held only loses its temporary
    /// mark when unlocked permanently. The onJobUnlock hooks run only for a newly added job.
    /// </summary>
    public void UnlockJob(string jobId, bool fireHook = true, bool temporary = false)
    {
        if (string.IsNullOrEmpty(jobId)) return;
        var existing = AvailableJobs.FirstOrDefault(j => string.Equals(j.jobId, jobId, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            if (!temporary) existing.isTemporary = false;
            return;
        }

        AvailableJobs.Add(new JobInstance { jobId = jobId.ToLowerInvariant(), jobLevel = 1, isTemporary = temporary });
        if (fireHook && LuaExecutor.Instance != null)
            LuaExecutor.Instance.Run(LuaHookDispatcher.Run("onJobUnlock", this, jobId));
    }

    /// <summary>
    /// Makes other a separate copy of this member (stats, jobs, gear, passives, actions), so it can
    /// be changed for a preview without touching this one. Copied passives and actions belong to
    /// other.
    /// </summary>
    public void CopyTo(PartyMember other)
    {
        other.Name = Name;
        other.Backstory = Backstory;
        other.Level = Level;
        other.Exp = Exp;
        other.UnspentStatPoints = UnspentStatPoints;
        other.StatPointInvestments = new Dictionary<string, int>(StatPointInvestments);
        other.CurrHP = CurrHP;
        other.CurrMP = CurrMP;
        other.Mainhand = Mainhand;
        other.Offhand = Offhand;
        other.Chest = Chest;
        other.Helmet = Helmet;
        other.RelicA = RelicA;
        other.RelicB = RelicB;
        other.LastActionId = LastActionId;
        other.LastTargetId = LastTargetId;
        other.LastTargetName = LastTargetName;
        other.ApplyCCDiminishingReturns = ApplyCCDiminishingReturns;
        other.Position = new BattlePosition(Position.Side, Position.Row, Position.Column, Position.customWorldX, Position.customWorldY);

        other.AvailableJobs = AvailableJobs.Select(j => new JobInstance
        {
            jobId = j.jobId, jobLevel = j.jobLevel, jobPoints = j.jobPoints, isTemporary = j.isTemporary
        }).ToList();
        int jobIndex = AvailableJobs.IndexOf(currentJob);
        other.currentJob = jobIndex >= 0 ? other.AvailableJobs[jobIndex]
            : currentJob == null ? null
            : new JobInstance { jobId = currentJob.jobId, jobLevel = currentJob.jobLevel, jobPoints = currentJob.jobPoints, isTemporary = currentJob.isTemporary };

        other.baseStatList = baseStatList.Select(e => new StatEntry { Key = e.Key, Value = e.Value }).ToList();
        other.baseStatDict = new Dictionary<string, float>(baseStatDict);
        other.derivedStatDict = new Dictionary<string, float>(derivedStatDict);
        other.cachedFinalStats = new Dictionary<string, float>(cachedFinalStats);
        other.fieldModifiers = new List<StatModifier>(fieldModifiers);
        other.ccResist = new Dictionary<string, float>(ccResist);
        other.persistentVariables = new Dictionary<string, MoonSharp.Interpreter.DynValue>(persistentVariables);
        other.battleVariables = new Dictionary<string, MoonSharp.Interpreter.DynValue>(battleVariables);
        other.AllStatuses = new Dictionary<string, StatusInstance>(AllStatuses);

        other.Personality = CopyPassive(Personality, other);
        other.AllKnownPassives = AllKnownPassives.ToDictionary(kv => kv.Key, kv => CopyPassive(kv.Value, other));
        other.AllKnownActions = AllKnownActions.ToDictionary(kv => kv.Key, kv => new ActionMember
        {
            actionId = kv.Value.actionId,
            learned = kv.Value.learned,
            isActive = kv.Value.isActive,
            isTemporary = kv.Value.isTemporary,
            Source = kv.Value.Source,
            Owner = other,
            persistentVariables = new Dictionary<string, MoonSharp.Interpreter.DynValue>(kv.Value.persistentVariables)
        });
    }

    private static PassiveInstance CopyPassive(PassiveInstance passive, PartyMember owner)
    {
        if (passive == null) return null;
        var copy = passive.Clone();
        copy.Owner = owner;
        return copy;
    }
}
