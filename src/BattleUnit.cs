using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MoonSharp.Interpreter;

/// <summary>
/// Represents a unit in battle (player or enemy).
/// </summary>
[Serializable]
public abstract class BattleUnit
{
    /// <summary>
    /// Shared across all units; InitializeID hands out ascending ids until ResetIDCounter sets it
    /// back to zero.
    /// </summary>
    private static int idCounter = 0;

    /// <summary>
    /// Gets whether the battle unit is an enemy (i.e. would be an enemy if it wasn't in the player's party)
    /// </summary>
    public bool IsEnemy => member.IsEnemy();

    /// <summary>
    /// Gets the maximum HP of the battle unit.
    /// </summary>
    public float MaxHP => GetFinalStat("maxhp");

    /// <summary>
    /// Gets the maximum MP of the battle unit.
    /// </summary>
    public float MaxMP => GetFinalStat("maxmp");

    /// <summary>
    /// Gets the speed of the battle unit.
    /// </summary>
    public float Speed => GetFinalStat("speed");

    /// <summary>
    /// Gets or sets whether the battle unit has died during the battle.
    /// </summary>
    public bool HasDied { get; set; }

    /// <summary>
    /// Number of action turns this unit has taken this battle.
    /// </summary>
    public int TurnNumber { get; private set; } = 0;

    public BaseMember member;
    public string UnitName;
    public float CurrHP;
    public float CurrMP;
    /// <summary>
    /// Charging is defined only by PendingCharge being set, so clearing PendingCharge also ends the
    /// charge.
    /// </summary>
    public bool IsCharging => PendingCharge != null;
    public bool IsRemovedFromBattle { get; private set; }
    public bool IsOffStage { get; private set; }
    public ActionInstance QueuedAction;
    public float Rp;
    public float Cp;
    public float barrier;

    public ActionInstance PendingCharge;
    public bool IsDefending;
    public bool IsStalling;
    public BattlePosition Position;
    /// <summary>
    /// Set on clones to point back at the live unit they were copied from.
    /// </summary>
    public BattleUnit UnpreviewedUnit;
    internal bool InfusionProcActive;
    /// <summary>
    /// Share of the physical damage reduction that hits on this unit ignore, as last set by the
    /// before-hit hooks.
    /// </summary>
    public float InfusionDefensePenetration;
    /// <summary>Statuses (id, power) this unit applies to whatever its hits land on.</summary>
    public Dictionary<string, float> InfuseStatusesOnHit { get; } = new Dictionary<string, float>();
    /// <summary>The 3D figure a placeholder stage made for this unit, if any.</summary>
    public UnityEngine.Object heroView;
    /// <summary>The party member behind this unit; null for enemies.</summary>
    public PartyMember Party => member as PartyMember;
    /// <summary>
    /// The slot in the formation: a party member's own slot (which in-battle row swaps leave
    /// alone), an enemy's battle slot.
    /// </summary>
    public BattlePosition FormationPosition => member is PartyMember ? member.Position : Position;
    public float getFinalStat(string stat) => GetFinalStat(stat);

    /// <summary>Mark this unit as off-stage (e.g. swapped to reserve at
    /// battle completion).</summary>
    public void MarkOffStage() { IsOffStage = true; }
    public Dictionary<string, ActionMember> AllKnownActions { get; private set; } = new Dictionary<string, ActionMember>();
    public Dictionary<string, ActionInstance> ActiveActions { get; private set; } = new Dictionary<string, ActionInstance>();

    public List<StatusInstance> SentStatuses { get; } = new List<StatusInstance>();

    public List<StatModifier> battleModifiers = new List<StatModifier>();
    /// <summary>
    /// Keys are stored lower-cased, and the comparer also ignores case, so "MaxHP" and "maxhp"
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, float> battleStartStatSnapshot = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry pairs an action header with its includeCombatArts flag; duplicates are allowed
    /// because AddInfusion never checks.
    /// </summary>
    private List<(ActionHeader, bool)> infusions = new List<(ActionHeader, bool)>();

    public IReadOnlyList<(ActionHeader, bool)> Infusions => infusions;
    /// <summary>
    /// Chance-on-hit action ids granted during battle, merged with equipment ids in
    /// GetPassiveAndEquipmentChanceOnHitActionIds.
    /// </summary>
    private readonly HashSet<string> battleChanceOnHitActionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public List<string> GetChanceOnHitActionIds()
    {
        // Infusion ids come first and are not de-duplicated against the merged set, so an id can
        // appear twice.
        var results = infusions.Select(i => i.Item1.Json.id).ToList();
        results.AddRange(GetPassiveAndEquipmentChanceOnHitActionIds());
        return results;
    }

    public void AddBattleChanceOnHitAction(string actionId)
    {
        // Null or empty ids are ignored; the HashSet drops case-insensitive duplicates.
        if (!string.IsNullOrEmpty(actionId))
        {
            battleChanceOnHitActionIds.Add(actionId);
        }
    }

    public List<string> GetEquipmentChanceOnHitActionIds()
    {
        // Non-party members have no equipment, so they get an empty list rather than null.
        if (!(member is PartyMember pm)) return new List<string>();
        return pm.GetEquipmentChanceOnHitActionIds()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public List<string> GetPassiveAndEquipmentChanceOnHitActionIds()
    {
        // A case-insensitive set, so equipment and battle-granted ids that differ only by case
        // collapse to one.
        var merged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (member is PartyMember pm)
        {
            foreach (var id in pm.GetEquipmentChanceOnHitActionIds())
            {
                merged.Add(id);
            }
        }

        foreach (var id in battleChanceOnHitActionIds)
        {
            merged.Add(id);
        }

        return merged.ToList();
    }

    public BattleUnit(BaseMember member)
    {
        this.member = member;
        UnitName = member.Name;
        // Runs in the constructor so the snapshot reflects stats before any battle modifier is
        // added.
        CaptureBattleStartStatSnapshot();
    }

    private void CaptureBattleStartStatSnapshot()
    {
        // With no database loaded, nothing is cached; GetBattleStartStat then reads live values on
        // first request.
        if (GameDatabase.Instance == null) return;

        foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
        {
            CacheBattleStartStat(stat.id);
        }

        foreach (var stat in GameDatabase.Instance.DerivedStatDb.All)
        {
            CacheBattleStartStat(stat.id);
        }

        // maxhp and maxmp are cached explicitly in case neither stat table lists them; the
        // ContainsKey check stops them being cached twice.
        CacheBattleStartStat("maxhp");
        CacheBattleStartStat("maxmp");
    }

    private void CacheBattleStartStat(string stat)
    {
        if (string.IsNullOrEmpty(stat)) return;
        var key = stat.ToLowerInvariant();
        // The first captured value wins, so later calls never overwrite a start-of-battle value.
        if (!battleStartStatSnapshot.ContainsKey(key))
        {
            battleStartStatSnapshot[key] = member.GetFinalStat(key);
        }
    }

    public float GetBattleStartStat(string stat)
    {
        if (string.IsNullOrEmpty(stat)) return 0f;
        var key = stat.ToLowerInvariant();
        if (!battleStartStatSnapshot.TryGetValue(key, out var value))
        {
            // An uncached stat is read from the member now and stored, so from then on it stays
            // fixed at that value.
            value = member.GetFinalStat(key);
            battleStartStatSnapshot[key] = value;
        }
        return value;
    }


    /// <summary>
    /// True only while alive and below one third of max HP; with MaxHP 90, CurrHP 1 to 29 counts
    /// and 30 does not.
    /// </summary>
    public bool isCritical()
    {
        if (CurrHP > 0 && CurrHP < MaxHP / 3)
        {
            return true;
        }
        return false;
    }

    // ========== BATTLE MODIFIERS ==========

    /// <summary>
    /// Add a battle-only stat modifier. When the balance setting allows it, raising
    /// maxhp/maxmp also raises CurrHP/CurrMP; both are always clamped to the new max.
    /// </summary>
    public void AddBattleModifier(string stat, float value, StatModifierType type, string source)
    {
        // A zero delta is a no-op, so it cannot create an empty modifier entry.
        if (string.IsNullOrEmpty(stat) || value == 0f) return;
        stat = stat.ToLowerInvariant();

        // Max values are read before the change so the growth in max can be added to current
        // HP/MP.
        float oldMaxHP = MaxHP;
        float oldMaxMP = MaxMP;

        // Modifiers are merged by stat, type and source, so repeated buffs from one source stack
        // into a single entry.
        StatModifier existing = battleModifiers.Find(
            mod => mod.StatId == stat && mod.Type == type && mod.Source == source);
        if (existing != null)
        {
            existing.Value += value;
            // An entry that cancels back to zero is removed instead of being kept as a dead
            // modifier.
            if (Mathf.Approximately(existing.Value, 0f)) battleModifiers.Remove(existing);
        }
        else
        {
            battleModifiers.Add(new StatModifier(stat, value, type, source));
        }

        float newMaxHP = MaxHP;
        float newMaxMP = MaxMP;

        bool skipBalanceUpdate = MasterSettings.Instance != null &&
                                 MasterSettings.Instance.gameBalance != null &&
                                 MasterSettings.Instance.gameBalance.generalBalance != null &&
                                 MasterSettings.Instance.gameBalance.generalBalance.battleStatUpsAffectCurrentHpMp;

        // When the setting is on, a max raise from 100 to 120 also lifts CurrHP 50 to 70, capped
        // at the new max.
        if (newMaxHP > oldMaxHP && skipBalanceUpdate)
            CurrHP = Mathf.Min(newMaxHP, CurrHP + (newMaxHP - oldMaxHP));
        // Clamping always runs, so a lowered max pulls current HP down even when the setting is
        // off.
        if (CurrHP > newMaxHP) CurrHP = newMaxHP;
        if (newMaxMP > oldMaxMP && skipBalanceUpdate)
            CurrMP = Mathf.Min(newMaxMP, CurrMP + (newMaxMP - oldMaxMP));
        if (CurrMP > newMaxMP) CurrMP = newMaxMP;
    }

    public bool RemoveBattleModifier(string stat, StatModifierType type, string source)
    {
        if (string.IsNullOrEmpty(stat)) return false;
        stat = stat.ToLowerInvariant();
        // These old values are read but not used; only the clamp against the new max applies on
        // removal.
        float oldMaxHP = MaxHP;
        float oldMaxMP = MaxMP;
        StatModifier existing = battleModifiers.Find(
            mod => mod.StatId == stat && mod.Type == type && mod.Source == source);
        if (existing == null) return false;
        battleModifiers.Remove(existing);
        float newMaxHP = MaxHP;
        float newMaxMP = MaxMP;
        // Removing a modifier never restores HP/MP; current values only shrink to fit the new max.
        if (CurrHP > newMaxHP) CurrHP = newMaxHP;
        if (CurrMP > newMaxMP) CurrMP = newMaxMP;
        return true;
    }

    // ========== ACTION MANAGEMENT ==========

    public ActionInstance GetOrCreateActionInstance(string actionId)
    {
        // Returns the existing instance, so repeated calls share one instance and its variables.
        if (ActiveActions.TryGetValue(actionId, out var existing))
            return existing;

        ActionMember member;
        if (!AllKnownActions.TryGetValue(actionId, out member))
        {
            // Lookup falls back from this unit, to the member, to the database, and caches any new
            // entry at each level it passed.
            if (!this.member.AllKnownActions.TryGetValue(actionId, out member))
            {
                var action = GameDatabase.Instance.GetAction(actionId);
                if (action == null)
                {
                    Debug.LogError($"[BattleUnit] Action '{actionId}' not found in database.");
                    // Returns null when the id is unknown anywhere; callers must handle it.
                    return null;
                }
                member = new ActionMember
                {
                    actionId = actionId,
                    learned = true,
                    isActive = true,
                    Source = action,
                    Owner = this.member,
                };
                this.member.AllKnownActions[actionId] = member;
            }
            AllKnownActions[actionId] = member;
        }

        var instance = new ActionInstance { member = member, caster = this };
        // Persistent variables are copied from the member into the new instance;
        // RemoveTemporaryAction writes them back.
        foreach (var kvp in member.persistentVariables)
        {
            instance.persistentVariables[kvp.Key] = kvp.Value;
        }

        ActiveActions[actionId] = instance;
        return instance;
    }

    public ActionInstance AddTemporaryAction(string actionId)
    {
        var header = GameDatabase.Instance.GetAction(actionId);
        return AddTemporaryAction(header);
    }

    public ActionInstance AddTemporaryAction(ActionHeader header)
    {
        if (header == null)
            return null;

        string actionId = header.Json.id;

        // An already active action is reactivated and returned instead of being added a second
        // time.
        if (ActiveActions.TryGetValue(actionId, out var existingInstance))
        {
            var existingActionMember = existingInstance.member;
            if (existingActionMember != null)
            {
                existingActionMember.isActive = true;
                if (existingActionMember.Source == null)
                {
                    existingActionMember.Source = header;
                }
            }
            return existingInstance;
        }

        // Only actions the member does not already know are flagged isTemporary; a known action
        // keeps its own flag.
        if (!member.AllKnownActions.TryGetValue(actionId, out var actionMember))
        {
            actionMember = new ActionMember
            {
                actionId = actionId,
                learned = true,
                isActive = true,
                isTemporary = true,
                Source = header,
                Owner = member,
            };
            member.AllKnownActions[actionId] = actionMember;
        }
        else
        {
            actionMember.isActive = true;
            if (actionMember.Source == null)
            {
                actionMember.Source = header;
            }
        }

        AllKnownActions[actionId] = actionMember;
        // The action member is registered on this unit first, so GetOrCreateActionInstance finds
        // it without a database lookup.
        return GetOrCreateActionInstance(actionId);
    }

    public bool RemoveTemporaryAction(string actionId)
    {
        if (!ActiveActions.TryGetValue(actionId, out var activeInstance))
            return false;

        if (member.AllKnownActions.TryGetValue(actionId, out var actionMember))
        {
            // Instance variables are saved back to the member so a later re-add starts from them.
            foreach (var kvp in activeInstance.persistentVariables)
            {
                actionMember.persistentVariables[kvp.Key] = kvp.Value;
            }

            // Permanent actions stay active on the member; only temporary ones are switched off.
            if (actionMember.isTemporary)
            {
                actionMember.isActive = false;
            }
        }

        ActiveActions.Remove(actionId);

        // Returns whether this unit's known-action entry existed, not whether the active instance
        // was removed.
        return AllKnownActions.Remove(actionId);
    }

    /// <summary>
    /// Unlike BeginCasting, this also drops stall and defend stances and logs that the charge
    /// started.
    /// </summary>
    public void ForceStartAction(ActionInstance action)
    {
        PendingCharge = action;
        Cp = 0;
        Rp = 0;
        IsStalling = false;
        IsDefending = false;
        BattleLog.ChargeStarted(action);
    }

    public void setCurrHP(float value)
    {
        CurrHP = value;
    }

    public void SetPosition(Side side, int row, int column, float customWorldX = float.MinValue, float customWorldY = float.MinValue)
    {
        Position = new BattlePosition(side, row, column, customWorldX, customWorldY);
    }

    public void SwitchRow()
    {
        if (Position != null && Position.Side == Side.Player)
        {
            // Only player-side units toggle between rows 0 and 1; enemies and unpositioned units
            // are left unchanged.
            Position.Row = Position.Row == 0 ? 1 : 0;
        }
    }

    public int UnitID { get; private set; }

    public void InitializeID()
    {
        UnitID = idCounter++;
    }

    public static void ResetIDCounter()
    {
        idCounter = 0;
    }

    /// <summary>
    /// Begin a charge for an action.
    /// Sets PendingCharge and resets RP/CP for a fresh cast.
    /// </summary>
    public void BeginCasting(ActionInstance action)
    {
        PendingCharge = action;
        Cp = 0;
        Rp = 0;
    }


    /// <summary>
    /// Marks this unit as removed from battle (e.g. knocked out) and clears
    /// its pending charge, queued action, RP/CP and stance flags.
    /// </summary>
    public void MarkRemovedFromBattle()
    {
        // Repeated calls do nothing, so state cleared once is not touched again.
        if (IsRemovedFromBattle) return;

        IsRemovedFromBattle = true;
        PendingCharge = null;
        QueuedAction = null;
        Rp = 0;
        Cp = 0;
        IsStalling = false;
        IsDefending = false;
    }

    public void ResetRemovalState()
    {
        // Only the flag is reset; the charge, queued action and RP/CP cleared on removal stay
        // cleared.
        IsRemovedFromBattle = false;
    }

    public void IncrementTurn()
    {
        TurnNumber++;
    }

    public void ResetTurnNumber()
    {
        TurnNumber = 0;
    }

    public void CancelCasting()
    {
        PendingCharge = null;
        Cp = 0;
        Rp = 0;
    }

    public void AddInfusion(ActionHeader header, bool includeCombatArts = false)
    {
        if (header != null)
            infusions.Add((header, includeCombatArts));
    }
    public void SetInfusion(ActionHeader header, bool includeCombatArts = false)
    {
        // Replaces every infusion; a null header leaves the list empty.
        infusions.Clear();
        AddInfusion(header, includeCombatArts);
    }
    public void ClearInfusion()
    {
        infusions.Clear();
    }

    // ============================================================
    // SNAPSHOT / RESTORE (used by combat forecast sims)
    // ============================================================

    /// <summary>Copy of current battle modifiers, detached from this unit so a
    /// cleanup pass can rebuild the live list without aliasing issues.</summary>
    public List<StatModifier> GetBattleModifierSnapshot()
    {
        // Each modifier is copied, so edits to the snapshot never reach the live list.
        return battleModifiers
            .Select(m => new StatModifier(m.StatId, m.Value, m.Type, m.Source))
            .ToList();
    }

    /// <summary>Replace this unit's battle modifier list with a copy of
    /// <paramref name="mods"/>.</summary>
    public void SetBattleModifiers(List<StatModifier> mods)
    {
        // Stores copies of the given modifiers; null means an empty list. HP/MP are not clamped
        // here.
        battleModifiers = mods != null
            ? mods.Select(m => new StatModifier(m.StatId, m.Value, m.Type, m.Source)).ToList()
            : new List<StatModifier>();
    }

    /// <summary>Remove every battle modifier and clamp HP/MP down to the new
    /// max.</summary>
    public void ClearBattleModifiers()
    {
        battleModifiers.Clear();
        if (CurrHP > MaxHP) CurrHP = MaxHP;
        if (CurrMP > MaxMP) CurrMP = MaxMP;
    }

    /// <summary>
    /// Calculates the final value of a given stat by combining the base value
    /// with Field, Passive, Battle and Status modifiers, then clamping into the
    /// stat's configured range:
    ///   final = clamp((base + sum(Additive)) * (1 + sum(Percent)) * product(Multiplier))
    /// </summary>
    /// <param name="stat">The stat key to evaluate (e.g., "strength", "maxhp").</param>
    /// <returns>The evaluated final stat value clamped to the stat's range.</returns>
    public float GetFinalStat(string stat)
    {
        // Battle and status modifiers are matched with a case-sensitive comparison, so the key
        // must be lower-cased first.
        stat = stat.ToLowerInvariant();

        // Worked example: base 10, +5 flat, +20% and x2 gives (10+5)*1.2*2 = 36 before clamping.
        float baseValue  = LuaCombatRules.EvaluateStat(this, stat);
        float flatBonus  = 0f;
        float percentSum = 0f;
        float multiply   = 1f;

        // 1. Field modifiers
        foreach (var mod in member.fieldModifiers)
        {
            if (!mod.StatId.Equals(stat, StringComparison.OrdinalIgnoreCase)) continue;
            switch (mod.Type)
            {
                case StatModifierType.Additive:
                    flatBonus += mod.Value; break;
                case StatModifierType.Percent:
                    percentSum += mod.Value; break;
                case StatModifierType.Multiplier:
                    // Multipliers compound, so two x1.5 modifiers give x2.25 rather than x2.
                    multiply *= mod.Value; break;
            }
        }

        // 2. Passives (dynamic, reading from definitions but evaluating on the fly)
        foreach (var mod in PassiveDatabase.GetDynamicStatModifiers(member, stat, this))
        {
            switch (mod.Type)
            {
                case StatModifierType.Additive:
                    flatBonus += mod.Value; break;
                case StatModifierType.Percent:
                    percentSum += mod.Value; break;
                case StatModifierType.Multiplier:
                    multiply *= mod.Value; break;
            }
        }

        // 3. Battle modifiers
        foreach (var mod in battleModifiers)
        {
            if (mod.StatId != stat) continue;
            switch (mod.Type)
            {
                case StatModifierType.Additive:
                    flatBonus += mod.Value; break;
                case StatModifierType.Percent:
                    percentSum += mod.Value; break;
                case StatModifierType.Multiplier:
                    multiply *= mod.Value; break;
            }
        }

        // 4. Status modifiers
        foreach (var mod in StatusDatabase.GetStatusDynamicStatModifiers(member, stat))
        {
            if (mod.StatId != stat) continue;
            switch (mod.Type)
            {
                case StatModifierType.Additive:
                    flatBonus += mod.Value; break;
                case StatModifierType.Percent:
                    percentSum += mod.Value; break;
                case StatModifierType.Multiplier:
                    multiply *= mod.Value; break;
            }
        }

        // Curve formula, then clamp.
        float finalValue = (baseValue + flatBonus) * (1f + percentSum) * multiply;
        return LuaCombatRules.ClampToStatRange(stat, finalValue);
    }
    public virtual ActionHeader GetNextAction() { return null; }

    public bool IsAlive()
    {
        // Any HP below 1 counts as dead, including fractional values such as 0.5.
        return CurrHP >= 1;
    }
    public virtual float CalculateSpeed() { return 1; }

    public virtual void TakeDamage(int rawDamage)
    {
        // Damage is taken from the barrier first; any excess carries over into HP.
        barrier -= rawDamage; // barrier absorbs damage before HP is reduced
        if (barrier < 0)
        {
            CurrHP = Mathf.Max(0, CurrHP += barrier);
            barrier = 0;
        }
    }

    public virtual void Heal(int amount)
    {
        CurrHP = Mathf.Min(MaxHP, CurrHP + amount);
        // Healing clears HasDied whenever HP ends above zero.
        if (CurrHP > 0) HasDied = false;
    }

    public void ChangeRow(int row)
    {
        Position.Row = row;
    }

    public BattleUnit Clone()
    {
        // A memberwise clone shares the member, the action dictionaries and SentStatuses with the
        // original; only the fields set below are separate.
        var clone = (BattleUnit)this.MemberwiseClone();

        if (Position != null)
        {
            // The copy gets its own position, so row changes in a simulation do not move the live
            // unit; custom world coordinates are not carried over.
            clone.Position = new BattlePosition(Position.Side, Position.Row, Position.Column, float.MinValue, float.MinValue);
        }

        clone.UnpreviewedUnit = this;
        clone.PendingCharge = this.PendingCharge;
        // A new infusion list, so adding or clearing infusions on the clone leaves the original
        // unchanged.
        clone.infusions = new List<(ActionHeader, bool)>(this.infusions);
        clone.battleModifiers = GetBattleModifierSnapshot();
        clone.InfusionProcActive = false;  // reset per-copy so simulations fire their own procs
        clone.TurnNumber = this.TurnNumber;
        clone.IsRemovedFromBattle = this.IsRemovedFromBattle;
        return clone;
    }
}
