/*
 * Holds a combatant's stats, statuses, passives and actions, shared by party members and the
 * EnemyMember subclass. A final stat is a Lua-evaluated base value combined with flat, percent and
 * multiplier modifiers from field modifiers, passives and statuses. For non-enemies,
 * RecalculateDerivedStats rebuilds the field modifiers and caches clamped derived values. Statuses
 * live in AllStatuses, keyed by bare id or by id plus the applier's UnitID. Battle application and
 * removal are coroutines that run Lua hooks, log and view calls in order, while field application
 * and RemoveStatus run synchronously. Base stats are rebuilt lazily from the serialized list on
 * first stat access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public abstract class BaseMember
{
    /// <summary>
    /// The serialized source of base stats; InitializeStats rebuilds baseStatDict from it, and
    /// SetBaseStat writes to both so they stay in step.
    /// </summary>
    [SerializeField] [JsonProperty]
    protected List<StatEntry> baseStatList = new();

    [JsonProperty] protected Dictionary<string, float> baseStatDict = new();

    /// <summary>
    /// For party members this is overwritten from cachedFinalStats by RecalculateDerivedStats; for
    /// enemies it keeps the plain values set in InitializeFromHeader, because the recalculation
    /// returns early for them.
    /// </summary>
    [JsonProperty] protected Dictionary<string, float> derivedStatDict = new();

    /// <summary>
    /// Only RecalculateDerivedStats writes this, so it stays empty for enemies.
    /// </summary>
    [JsonProperty] protected Dictionary<string, float> cachedFinalStats = new();
    public Dictionary<string, DynValue> battleVariables = new();

    public string Name;
    public Dictionary<string, DynValue> persistentVariables = new();
    public BattlePosition Position;
    /// <summary>
    /// Per-status-id crowd-control resistance; a missing entry counts as 1, and each
    /// diminishing-returns scaling stores its new value back here.
    /// </summary>
    public Dictionary<string, float> ccResist = new();

    /// <summary>
    /// When false, BattleApplyStatus keeps the full duration and never touches ccResist.
    /// </summary>
    public bool ApplyCCDiminishingReturns = true;

    public List<StatModifier> fieldModifiers = new();

    public Dictionary<string, PassiveInstance> AllKnownPassives = new();

    public Dictionary<string, ActionMember> AllKnownActions = new();

    public Dictionary<string, StatusInstance> AllStatuses = new();

    public float CurrHP;

    public float CurrMP;

    protected BaseMember() { }

    public abstract bool IsEnemy();

    protected abstract void AddCustomFieldModifiers();

    /// <summary>
    /// Returns 0 when maxhp is zero or negative, which avoids a division by zero; for example,
    /// CurrHP 30 with maxhp 120 gives 0.25. GetFinalStat runs twice, re-evaluating Lua each time.
    /// </summary>
    public float HPRatio => GetFinalStat("maxhp") > 0
        ? CurrHP / GetFinalStat("maxhp")
        : 0;

    public float MPRatio => GetFinalStat("maxmp") > 0
        ? CurrMP / GetFinalStat("maxmp")
        : 0;

    /// <summary>
    /// Serialized with JSON, so an initialized member restored from JSON does not rebuild its base
    /// stats again.
    /// </summary>
    [JsonProperty] private bool statsInitialized;

    public virtual IEnumerable<PassiveInstance> GetAllActivePassives()
    {
        return AllKnownPassives.Values.Where(p => p.isActive);
    }

    public virtual IEnumerable<ActionMember> GetAllActiveActions()
    {
        return AllKnownActions.Values.Where(a => a.isActive);
    }

    /// <summary>
    /// Temporary actions are excluded even when marked learned; LearnActive clears isTemporary to
    /// make one permanent.
    /// </summary>
    public virtual IEnumerable<ActionMember> GetAllLearnedActions()
    {
        return AllKnownActions.Values.Where(a => a.learned && !a.isTemporary);
    }

    public virtual IEnumerable<PassiveInstance> GetAllLearnedPassives()
    {
        return AllKnownPassives.Values.Where(p => p.learned);
    }

    /// <summary>
    /// A status with no RemainingTurns is indefinite and always counts; instances at zero or fewer
    /// turns stay in the dictionary but are filtered out here.
    /// </summary>
    public virtual IEnumerable<StatusInstance> GetAllActiveStatuses()
    {
        return AllStatuses.Values.Where(s =>
            !s.RemainingTurns.HasValue || s.RemainingTurns.Value > 0);
    }

    /// <summary>
    /// Matches on the header id rather than the dictionary key, so per-applier instances stored
    /// under composite keys are found too.
    /// </summary>
    public bool HasStatus(string statusId)
    {
        return AllStatuses.Values.Any(inst =>
            inst.Header.Json.id == statusId
            && (!inst.RemainingTurns.HasValue || inst.RemainingTurns.Value > 0));
    }

    // Composite key for one instance; bare id stays for non-stacking statuses
    // so id-based lookups (HasStatus / RemoveStatus) keep working.
    private static string StatusKey(StatusHeader header, BattleUnit applier)
    {
        // For example, a perApplier status "poison" applied by the unit with UnitID 3 is keyed
        // "poison#3", so each applier gets its own instance; a null applier falls back to the bare
        // id.
        if (!header.Json.perApplier || applier == null)
            return header.Json.id;

        return $"{header.Json.id}#{applier.UnitID}";
    }

    // Resolves an id-keyed lookup against both the bare key and per-applier
    // composite keys, preferring the first live instance found.
    private StatusInstance FindStatus(string statusId)
    {
        // A direct hit on the bare key is returned even if it is expiring; otherwise a
        // non-expiring match is preferred, then any match, and null when nothing matches.
        if (AllStatuses.TryGetValue(statusId, out var direct))
            return direct;

        return AllStatuses.Values.FirstOrDefault(s =>
                   s.Header.Json.id == statusId && !s.IsExpiring)
               ?? AllStatuses.Values.FirstOrDefault(s =>
                   s.Header.Json.id == statusId);
    }

    /// <summary>
    /// Returns true only when the passive becomes newly learned, whether it is a fresh instance or
    /// a known but unlearned one, and the onApply hook runs in both cases. An already-learned
    /// passive returns false without rerunning the hook. Unlike LearnActive, no database check
    /// happens here.
    /// </summary>
    public bool LearnPassive(string passiveId)
    {
        if (!AllKnownPassives.TryGetValue(passiveId, out var instance))
        {
            instance = new PassiveInstance
            {
                passiveId = passiveId,
                learned = true,
                isActive = true,
                Owner = this
            };
            AllKnownPassives[passiveId] = instance;
            OnPassiveEquip(instance);
            return true;
        }

        if (!instance.learned)
        {
            instance.learned = true;
            instance.isActive = true;
            // An existing owner is kept, so only an ownerless instance is claimed.
            if (instance.Owner == null)
                instance.Owner = this;

            OnPassiveEquip(instance);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false without adding anything when the database has no header for the id. A known
    /// action that is unlearned or temporary becomes learned, active and permanent.
    /// </summary>
    public bool LearnActive(string actionId)
    {
        if (!AllKnownActions.TryGetValue(actionId, out var action))
        {
            var header = GameDatabase.Instance.GetAction(actionId);
            if (header == null)
                return false;

            action = new ActionMember
            {
                actionId = actionId,
                learned = true,
                isActive = true,
                Source = header,
                Owner = this
            };
            AllKnownActions[actionId] = action;
            return true;
        }

        if (!action.learned || action.isTemporary)
        {
            action.learned = true;
            action.isActive = true;
            action.isTemporary = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Out-of-battle application keyed only by bare id, so per-applier keys never apply here. A
    /// status already present only has its turns overwritten, even to null, and the onFieldApply
    /// hook does not run again.
    /// </summary>
    public void FieldApplyStatus(StatusInstance inst)
    {
        var header = inst.Header;
        var statusId = header.Json.id;

        // Status already present
        if (AllStatuses.TryGetValue(statusId, out var existing))
        {
            existing.RemainingTurns = inst.RemainingTurns;
            return;
        }

        // Fresh instance
        inst.Key = statusId;
        // Key is set before storing so RemoveStatus can find and remove this entry by it.
        AllStatuses[statusId] = inst;

        // Execute Lua apply hook
        var applyFn = header?.Table?.Get("onFieldApply");
        if (applyFn is { Type: DataType.Function })
        {
            var statusLua = new StatusLua(inst);
            // The hook gets a Lua wrapper that matches this member's side.
            UnitMemberLua self = IsEnemy()
                ? new EnemyMemberLua(this)
                : new PartyMemberLua(this);
            header.Script.Call(applyFn, statusLua, self);
        }
    }

    /// <summary>
    /// Runs in order: guard checks, diminishing-returns scaling, a cancellable Lua hook, refresh of
    /// a same-keyed instance, registration, logging, the apply hook, then combat text. Each early
    /// exit leaves AllStatuses untouched.
    /// </summary>
    public IEnumerator BattleApplyStatus(StatusInstance inst, BattleUnit target, BattleUnit applier = null)
    {
        if (inst == null || target == null)
            yield break;

        if (!target.IsAlive())
            yield break;

        if (target.IsRemovedFromBattle)
            yield break;

        // If any active status on the target has a truthy hide_targeting battle variable, the
        // application is dropped silently, with no log entry or immunity hook.
        if (target.member.GetAllActiveStatuses()
            .Any(s => s.battleVariables.TryGetValue("hide_targeting", out var value) && value.CastToBool()))
            yield break;

        // Without an applier, the target counts as its own applier for the key, SentStatuses and
        // the hooks.
        applier ??= target;

        // Work on a fresh copy bound to this applier and target.
        var original = inst;
        // The caller's instance is never registered or changed; only this copy is stored.
        inst = new StatusInstance(original.Header)
        {
            RemainingTurns = original.RemainingTurns,
            Applier = applier,
            Target = target
        };

        // CC diminishing returns: scale the duration by the target's stored
        // resistance; a duration scaled down to nothing counts as resisted.
        if (ApplyCCDiminishingReturns && inst.RemainingTurns.HasValue
            && inst.RemainingTurns.Value > 0
            && StatusUsesDiminishingReturns(inst.Header.Json.id))
        {
            // The Lua rule receives the stored resistance, or 1 when none is stored, and returns
            // both the applied turns and a new resistance. The resistance is stored even when the
            // turns come out at zero, and zero counts as resisted, which fires onImmunity.
            var baseTurns = inst.RemainingTurns.Value;
            var scaled = ApplyDiminishingReturnsScaling(inst.Header.Json.id, baseTurns);
            if (scaled <= 0)
            {
                BattleLog.StatusResisted(inst, target);
                yield return LuaHookDispatcher.Run("onImmunity", target, applier, inst);
                yield break;
            }

            inst.RemainingTurns = scaled;
        }

        // Lua hooks may cancel the application before it lands.
        var cancel = false;
        var done = false;
        // The done flag plus WaitUntil covers a callback that fires after the dispatcher's
        // coroutine has already finished; when the callback has already run, the extra wait is
        // skipped.
        yield return LuaHookDispatcher.BeforeApplyStatus(new BattleUnitLua(applier), new BattleUnitLua(target), inst, r =>
        {
            cancel = r;
            done = true;
        });
        if (!done)
            yield return new WaitUntil(() => done);

        if (cancel)
        {
            BattleLog.StatusResisted(inst, target);
            yield return LuaHookDispatcher.Run("onImmunity", target, applier, inst);
            yield break;
        }

        var header = inst.Header;

        // The key decides what counts as a refresh: with perApplier set, instances from different
        // appliers coexist, while a repeat from the same applier replaces its own.
        inst.Key = StatusKey(header, applier);

        // Refresh: an active same-keyed instance is replaced outright, and
        // its leftover turns are carried over as ReplacedStacks.
        var refreshed = false;
        if (AllStatuses.TryGetValue(inst.Key, out var oldInstance))
        {
            // The old instance leaves its applier's sent list even when it is already expiring,
            // since its dictionary slot is about to be overwritten.
            oldInstance.Applier?.SentStatuses.Remove(oldInstance);
            if (!oldInstance.IsExpiring)
            {
                // For example, an old instance with 2 turns left and a new one with 3 gives the
                // new instance 3 turns and ReplacedStacks 2; an indefinite old instance gives 0.
                inst.ReplacedStacks = oldInstance.RemainingTurns ?? 0;
                refreshed = true;

                // The replaced instance still runs onStatusExpire, but passing false for
                // showCombatText suppresses its removal text.
                BattleLog.QuietRemoval(oldInstance);

                // Silent removal of the replaced instance.
                yield return BattleRemoveStatus(oldInstance, target, false, false);
            }
        }

        // An old instance that was already expiring is simply overwritten here, without running
        // its removal again.
        AllStatuses[inst.Key] = inst;

        BattleLog.StatusApplied(inst, target, applier, refreshed);

        // The applier is never null here because of the fallback to the target above.
        applier.SentStatuses.Add(inst);

        // Tutorial tip when a party member lands crowd control on an enemy.
        if (target.IsEnemy && !applier.IsEnemy
            && header.Json.usesDiminishingReturns)
            TutorialTips.OnCrowdControlLanded();

        // Status apply callback
        yield return LuaHookDispatcher.Run("onBattleApplyStatus", applier, target, inst);

        // Shows the display name in upper case and waits for the text to finish before the
        // coroutine ends.
        if (header.Json.showCombatText && BattleView.Instance != null && !string.IsNullOrEmpty(header.Json.displayName))
            yield return BattleView.Instance.ShowCombatNumberTextBlocking(target, header.Json.displayName.ToUpper());
    }

    // Id-keyed removal: resolves the instance and defers to the
    // instance-based overload.
    public IEnumerator BattleRemoveStatus(string statusId, BattleUnit target,
        bool ignoreExpiringFlag = false, bool showCombatText = true)
    {
        // Resolves the id through FindStatus, so a per-applier status removed by id takes
        // whichever matching instance FindStatus prefers.
        if (string.IsNullOrEmpty(statusId) || target == null)
            yield break;

        var inst = FindStatus(statusId);
        if (inst == null)
            yield break;

        yield return BattleRemoveStatus(inst, target, ignoreExpiringFlag, showCombatText);
    }

    // Instance-based removal: the expire hook fires first, then the instance
    // is removed from the target and the applier's sent list, followed by
    // the expire combat text.
    public IEnumerator BattleRemoveStatus(StatusInstance inst, BattleUnit target,
        bool ignoreExpiringFlag = false, bool showCombatText = true)
    {
        if (inst == null || target == null)
            yield break;

        // Only proceed if this specific instance is still the one registered.
        var key = inst.Key ?? inst.Header.Json.id;
        // Exits when another instance now holds the key, so the refresh path's removal of an old
        // instance can never remove its replacement.
        if (!AllStatuses.TryGetValue(key, out var live) || !ReferenceEquals(live, inst))
            yield break;

        // Prevents a second removal while one is already in progress; ignoreExpiringFlag forces it
        // through.
        if (inst.IsExpiring && !ignoreExpiringFlag)
            yield break;

        // Set before the hook, so any removal the hook triggers for this instance stops at the
        // check above.
        inst.IsExpiring = true;

        yield return LuaHookDispatcher.Run("onStatusExpire", target, inst);

        // Checked again because the hook may have replaced or removed the entry; logging and
        // applier cleanup still run either way.
        if (AllStatuses.TryGetValue(key, out var current) && ReferenceEquals(current, inst))
            AllStatuses.Remove(key);

        BattleLog.StatusRemoved(inst, target);

        inst.Applier?.SentStatuses.Remove(inst);

        // Player members return to their idle pose.
        if (!target.IsEnemy)
            BattleStage.ViewFor(target)?.PlayIdlePose();

        // Removal text is the upper-cased name prefixed with a minus sign, shown in pink.
        if (showCombatText && inst.Header.Json.showCombatText
            && !string.IsNullOrEmpty(inst.Header.Json.displayName) && BattleView.Instance != null)
            yield return BattleView.Instance.ShowCombatNumberTextBlocking(target, $"-{inst.Header.Json.displayName.ToUpper()}", new Color(1f, 0.4f, 0.8f, 1f));
    }

    /// <summary>
    /// Calls the passive's Lua onApply with a PassiveLua wrapper; a missing header, table or
    /// function skips the call.
    /// </summary>
    public void OnPassiveEquip(PassiveInstance instance)
    {
        // Execute Lua equip hook
        var passiveHeader = instance.GetHeader();
        var applyFn = passiveHeader?.Table?.Get("onApply");
        if (applyFn is { Type: DataType.Function })
        {
            var passive = new PassiveLua(instance);
            passiveHeader.Script.Call(applyFn, passive);
        }
    }

    /// <summary>
    /// Mirrors OnPassiveEquip with the onUnapply function.
    /// </summary>
    public void OnPassiveUnapply(PassiveInstance instance)
    {
        // Execute Lua unequip hook
        var passiveHeader = instance.GetHeader();
        var unapplyFn = passiveHeader?.Table?.Get("onUnapply");
        if (unapplyFn is { Type: DataType.Function })
        {
            var passive = new PassiveLua(instance);
            passiveHeader.Script.Call(unapplyFn, passive);
        }
    }

    /// <summary>
    /// Synchronous counterpart of BattleRemoveStatus: it removes the entry before running the
    /// onExpire hook rather than onStatusExpire, and it shows no combat text.
    /// </summary>
    public void RemoveStatus(string statusId)
    {
        var inst = FindStatus(statusId);
        if (inst == null) return;

        if (inst.IsExpiring) return;

        inst.IsExpiring = true;

        // Uses the stored composite key when present, so a per-applier instance found by id is
        // removed from the right slot.
        AllStatuses.Remove(inst.Key ?? statusId);

        var header = inst.Header;

        // Execute Lua expire hook
        var expireFn = header?.Table?.Get("onExpire");
        if (expireFn is { Type: DataType.Function })
        {
            var statusLua = new StatusLua(inst);
            header.Script.Call(expireFn, statusLua);
        }

        inst.Applier?.SentStatuses.Remove(inst);
    }

    /// <summary>
    /// Whether the status is subject to crowd-control diminishing returns.
    /// </summary>
    private static bool StatusUsesDiminishingReturns(string id)
    {
        // False when the database has no definition for the id.
        var statusDef = GameDatabase.Instance.GetStatus(id);
        return statusDef is { Json.usesDiminishingReturns: true };
    }

    private int ApplyDiminishingReturnsScaling(string id, int baseTurns)
    {
        // The Lua rule owns the scaling math; this method only supplies the stored resistance and
        // persists the returned one.
        var resist = ccResist.TryGetValue(id, out var stored) ? stored : 1f;
        var result = LuaCombatRules.ApplyCrowdControlScaling(this, id, baseTurns, resist);
        ccResist[id] = result.resist;
        return result.appliedTurns;
    }

    // =======================================================
    // Primary Stat (CurrentHP/MP)
    // Utilized primarily by the battle entities.
    // =======================================================
    public void setCurrHP(float value) => CurrHP = value;
    public void setCurrMP(float value) => CurrMP = value;
    public float getCurrHP() => CurrHP;
    public float getCurrMP() => CurrMP;

    // =======================================================
    // Base Stat
    // Core raw attributes (strength, agility, count, etc.)
    // =======================================================
    public void SetBaseStat(string key, float value)
    {
        // Makes the dictionary mirror baseStatList before the ContainsKey check, so an existing
        // list entry is not missed and then appended a second time.
        EnsureStatsInitialized();

        key = key.ToLowerInvariant();

        // For example, with a core range of 1 to 99, a value of 150 is stored as 99; keys without
        // a core definition are stored unclamped.
        var core = GameDatabase.Instance?.GetCoreStat(key);
        if (core != null)
            value = Mathf.Clamp(value, core.min, core.max);

        if (baseStatDict.ContainsKey(key))
        {
            baseStatDict[key] = value;

            // List keys are lowered for comparison because entries from serialized data may keep
            // their original casing.
            var entry = baseStatList.Find(e => e.Key.ToLowerInvariant() == key);
            if (entry != null)
                entry.Value = value;
        }
        else
        {
            baseStatDict[key] = value;
            baseStatList.Add(new StatEntry { Key = key, Value = value });
        }
    }

    // =======================================================
    // Derived Stat
    // For things like maxhp, maxmp, accuracy, evasion, etc.
    // =======================================================
    public void SetDerivedStat(string key, float value)
    {
        // Writes directly, with no clamping, no lazy initialization and no recalculation; for
        // party members the next RecalculateDerivedStats overwrites it.
        key = key.ToLowerInvariant();
        derivedStatDict[key] = value;
    }

    // -------------------------------------------------------
    // Safe Getters
    // -------------------------------------------------------
    public float GetBaseStat(string key)
    {
        EnsureStatsInitialized();
        return baseStatDict.TryGetValue(key.ToLowerInvariant(), out var value)
            ? value
            : 0;
    }

    public float GetDerivedStat(string key)
    {
        EnsureStatsInitialized();
        return derivedStatDict.TryGetValue(key.ToLowerInvariant(), out var value)
            ? value
            : 0;
    }

    // -------------------------------------------------------
    // Cached field value for a derived stat (maxhp, maxmp),
    // written by RecalculateDerivedStats.
    // -------------------------------------------------------
    public float GetCachedFinalStat(string key)
    {
        // Returns 0 for any missing key, which includes every key on an enemy.
        key = key.ToLowerInvariant();
        return cachedFinalStats.TryGetValue(key, out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Final value is (base + flat) × (1 + percent) × multiplier, then clamped by the Lua rules.
    /// For example, base 100, flat +20, percents 0.1 and 0.15, and a multiplier of 1.5 give 120 ×
    /// 1.25 × 1.5 = 225 before clamping.
    /// </summary>
    public virtual float GetFinalStat(string stat)
    {
        stat = stat.ToLowerInvariant();

        var baseResult = LuaCombatRules.EvaluateStat(this, stat);

        float flatBonus = 0;
        float percentBonus = 0;
        float multiplierBonus = 1;

        // =========================
        // Field modifiers
        // =========================
        foreach (var mod in fieldModifiers)
        {
            // Field modifiers match case-insensitively, status modifiers use exact comparison
            // against the lowered stat, and passive modifiers are not filtered by stat here.
            if (!mod.StatId.Equals(stat, StringComparison.OrdinalIgnoreCase))
                continue;

            switch (mod.Type)
            {
                case StatModifierType.Flat:
                    flatBonus += mod.Value;
                    break;

                case StatModifierType.Percent:
                    percentBonus += mod.Value;
                    break;

                case StatModifierType.Multiplier:
                    multiplierBonus *= mod.Value;
                    break;
            }
        }

        // =========================
        // Dynamic passive modifiers
        // =========================
        foreach (var mod in PassiveDatabase.GetDynamicStatModifiers(this, stat))
        {
            switch (mod.Type)
            {
                case StatModifierType.Flat:
                    flatBonus += mod.Value;
                    break;

                case StatModifierType.Percent:
                    percentBonus += mod.Value;
                    break;

                case StatModifierType.Multiplier:
                    multiplierBonus *= mod.Value;
                    break;
            }
        }

        // =========================
        // Dynamic status modifiers
        // =========================
        foreach (var mod in StatusDatabase.GetStatusDynamicStatModifiers(this, stat))
        {
            // An exact, case-sensitive comparison, so a status modifier with an upper-case StatId
            // is skipped.
            if (mod.StatId != stat)
                continue;

            switch (mod.Type)
            {
                case StatModifierType.Flat:
                    flatBonus += mod.Value;
                    break;

                case StatModifierType.Percent:
                    percentBonus += mod.Value;
                    break;

                case StatModifierType.Multiplier:
                    multiplierBonus *= mod.Value;
                    break;
            }
        }

        // =========================
        // Final calculation
        // =========================
        var finalValue =
            (baseResult + flatBonus)
            * (1f + percentBonus)
            * multiplierBonus;

        return LuaCombatRules.ClampToStatRange(stat, finalValue);
    }

    /// <summary>
    /// Enemies return immediately, so their derived stats stay as set at initialization. For
    /// others, the method rebuilds the field modifiers through AddCustomFieldModifiers, evaluates
    /// every derived-stat definition, caches the clamped results, commits them, then caps current
    /// HP and MP.
    /// </summary>
    public void RecalculateDerivedStats()
    {
        if (IsEnemy())
            return;

        // =======================
        // Clear cache
        // =======================
        derivedStatDict.Clear();
        fieldModifiers.Clear();
        cachedFinalStats.Clear();

        // =======================
        // Add custom modifiers (passives, statuses, buffs, etc.)
        // =======================
        AddCustomFieldModifiers();

        // =======================
        // Apply Derived Stats
        // =======================
        foreach (var def in GameDatabase.Instance.DerivedStatDb.All)
        {
            var key = def.id.ToLowerInvariant();

            // derivedStatDict stays empty until the commit below, so values computed earlier in
            // this loop exist only in cachedFinalStats while it runs.
            var baseResult = LuaCombatRules.EvaluateStat(this, key);

            float flatBonus = 0;
            float percentBonus = 0;

            // Field modifiers impacting this stat
            foreach (var mod in fieldModifiers)
            {
                if (!mod.StatId.Equals(key, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Multiplier modifiers are ignored here, unlike in GetFinalStat.
                switch (mod.Type)
                {
                    case StatModifierType.Flat:
                        flatBonus += mod.Value;
                        break;

                    case StatModifierType.Percent:
                        percentBonus += mod.Value;
                        break;
                }
            }

            // For example, base 200 with flat +50 and percent 0.2 gives 300, then the definition's
            // min and max clamp it.
            var finalValue = Mathf.Clamp((baseResult + flatBonus) * (1 + percentBonus), def.min, def.max);

            cachedFinalStats[key] = finalValue;
        }

        // =======================
        // Commit cache
        // =======================
        foreach (var kvp in cachedFinalStats)
            derivedStatDict[kvp.Key] = kvp.Value;

        // =======================
        // Clamp CurrHP / CurrMP
        // =======================
        var maxHP = GetFinalStat("maxhp");
        var maxMP = GetFinalStat("maxmp");

        // Only lowers the current values; raising the maximum never heals. For example, CurrHP 150
        // with a new maxhp of 120 becomes 120.
        if (CurrHP > maxHP)
            CurrHP = maxHP;

        if (CurrMP > maxMP)
            CurrMP = maxMP;
    }

    private void EnsureStatsInitialized()
    {
        // The flag is set before InitializeStats, so stat reads reached during initialization do
        // not start it again.
        if (statsInitialized) return;
        statsInitialized = true;
        InitializeStats();
    }

    public void InitializeStats()
    {
        // A later list entry with the same lowered key overwrites an earlier one.
        baseStatDict = new Dictionary<string, float>();

        foreach (var entry in baseStatList)
            baseStatDict[entry.Key.ToLowerInvariant()] = entry.Value;

        RecalculateDerivedStats();
    }
}

[Serializable]
public class EnemyMember : BaseMember
{
    /// <summary>
    /// Names are stored lower-cased and looked up lower-cased, so registration checks ignore case.
    /// </summary>
    private HashSet<string> registeredLuaHooks = new();
    public string EnemyID;

    public EnemyHeader enemyHeader;

    public EnemyMember()
    {
        Position = new BattlePosition(Side.Enemy, 0, 0, float.MinValue, float.MinValue);
    }

    protected override void AddCustomFieldModifiers() { }

    // =========================
    // Hook Helpers
    // =========================

    public void RegisterLuaHook(string hookName)
    {
        if (!string.IsNullOrEmpty(hookName))
            registeredLuaHooks.Add(hookName.ToLowerInvariant());
    }

    public bool IsHookRegistered(string hookName)
    {
        return registeredLuaHooks.Contains(hookName.ToLowerInvariant());
    }

    public DynValue GetHookFunction(string hookName)
    {
        // Looks up the name with its casing as given, and returns null when there is no header or
        // table.
        return enemyHeader?.Table?.Get(hookName);
    }

    // =========================
    // Init
    // =========================

    public void InitializeFromHeader(EnemyHeader def)
    {
        // Order matters: passives are learned first, then derived stats are set from column
        // defaults and JSON overrides, base stats are initialized, and HP and MP are filled last.
        EnemyID = def.Json.id;
        Name = def.Json.displayName;
        enemyHeader = def;

        // Only passives are reset here; known actions and statuses are left as they are.
        AllKnownPassives.Clear();

        if (def.Json.passives != null)
            foreach (var pasv in def.Json.passives)
                if (!string.IsNullOrWhiteSpace(pasv))
                    LearnPassive(pasv.Trim());

        // Column defaults first, then json overrides, as plain sets.
        foreach (var statDef in GameDatabase.Instance.DerivedStatDb.All)
            if (statDef.defaultValue != 0)
                SetDerivedStat(statDef.id, statDef.defaultValue);

        // Overrides for ids not defined in the derived-stat database are ignored.
        if (def.Json.derivedStats is { } statOverrides)
            foreach (var (id, value) in statOverrides)
                if (GameDatabase.Instance.DerivedStatDb.Contains(id))
                    SetDerivedStat(id, value);

        // Recalculation is skipped for enemies, so the derived values set above survive this call.
        InitializeStats();

        // The enemy starts at full HP and MP, read through GetFinalStat with all modifiers
        // applied.
        CurrHP = GetFinalStat("maxhp");
        CurrMP = GetFinalStat("maxmp");
    }

    public override bool IsEnemy()
    {
        return true;
    }    
}
