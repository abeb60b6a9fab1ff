/*
 * Lua-facing battle helpers: scripts use it to query units, read and write battle variables,
 * summon enemies, queue, charge or interrupt actions, resolve hits and heals, apply statuses and
 * run actions at once. Queries filter the controller's unit lists by life, removal and a
 * hide_targeting status variable, then wrap each unit for Lua. Long-running work runs as
 * coroutines that are handed back to Lua as yield requests or as a resume token and BlockBool
 * result. Passive hook calls are bracketed by BattleLog.Resolving increments and decrements. The
 * caster's InfusionProcActive flag marks nested proc actions, so their hits count as procs and do
 * not start another round of on-hit effects.
 */
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using UnityEngine;
using System;

/// <summary>
/// Abstract base for battle scripts; the checks "this is ActionLua" and "this is StatusLua" below
/// change power modifiers, log wording and which attacks trigger on-hit effects.
/// </summary>
[MoonSharpUserData]
public abstract class BattleLua : ExpeditionLua
{
    private bool tokenResult = false;
    public BattleLua() : base() { }

    /// <summary>
    /// Wraps a battle unit for Lua through BattleUnitLua.For; it is also passed as a method group
    /// to the Select calls below.
    /// </summary>
    protected static BattleUnitLua ToLua(BattleUnit unit)
        => BattleUnitLua.For(unit);

    // Battle-log source for this script.
    internal virtual string LogSource => null;

    /// <summary>
    /// Suffix added to every log line this class writes: action scripts use the action tail, and
    /// other scripts use the general tail, told whether the script is a status.
    /// </summary>
    internal string LogTail => this is ActionLua
        ? BattleLog.ActionTail(LogSource)
        : BattleLog.Tail(LogSource, this is StatusLua);

    /// <summary>
    /// Writes one damage line, only when the target's unit exists and the log records it. The line
    /// names the caster ("X hits Y") only when a caster exists, is not the target, and this script
    /// is not a status; otherwise it reads "Y takes". Magic and true hits gain a type word, crits
    /// gain "(critical)", and barrier absorption is shown only when it is at least 0.5.
    /// </summary>
    private void LogHit(BattleUnitLua caster, BattleUnitLua target, int damage,
        BattleController.HitType hitType, bool isCrit, float absorbed)
    {
        BattleUnit unit = target?.Source;
        if (unit == null || !BattleLog.Records(unit)) return;
        string kind = hitType == BattleController.HitType.TRUE ? " true"
            : hitType == BattleController.HitType.MAGIC ? " magic" : string.Empty;
        string damageReadout = BattleLog.Damage(damage) + kind + " damage";
        BattleUnit casterUnit = caster?.Source;
        string reason = casterUnit != null && casterUnit != unit && this is not StatusLua
            ? BattleLog.Name(casterUnit) + " hits " + BattleLog.Name(unit) + " for " + damageReadout
            : BattleLog.Name(unit) + " takes " + damageReadout;
        if (isCrit) reason += " (critical)";
        if (absorbed >= 0.5f) reason += ", " + BattleLog.Number(absorbed) + " absorbed by barrier";
        BattleLog.Add(BattleLog.Kind.Damage, reason + LogTail);
    }

    /// <summary>
    /// Writes a miss line: "X misses Y" when a caster unit exists, otherwise "Y evades".
    /// </summary>
    private void LogMiss(BattleUnitLua caster, BattleUnitLua target)
    {
        if (target?.Source == null || !BattleLog.Records(target.Source)) return;
        string reason = caster?.Source != null
            ? BattleLog.Name(caster.Source) + " misses " + BattleLog.Name(target.Source)
            : BattleLog.Name(target.Source) + " evades";
        BattleLog.Add(BattleLog.Kind.Miss, reason + LogTail);
    }

    /// <summary>
    /// Writes a heal line. Heals under 1 HP are left out unless they revived the target, and
    /// overheal under 1 is not shown. Attribution to the healer follows the same rule as damage: a
    /// distinct caster, and a script that is not a status.
    /// </summary>
    private void LogHeal(BattleUnit healer, BattleUnit target, float healed, float overheal,
        bool isCrit, bool revived)
    {
        if (target == null || !BattleLog.Records(target)) return;
        // A revival is logged even when the healed amount is below 1.
        if (healed < 1f && !revived) return;
        string amount = BattleLog.Heal(healed);
        bool casterIsSource = healer != null && healer != target && this is not StatusLua;
        string reason = revived
            ? (casterIsSource ? BattleLog.Name(healer) + " revives " + BattleLog.Name(target)
                + " with " + amount + " HP" : BattleLog.Name(target) + " is revived with " + amount + " HP")
            : (casterIsSource ? BattleLog.Name(healer) + " heals " + BattleLog.Name(target) + " for " + amount
                : BattleLog.Name(target) + " recovers " + amount + " HP");
        if (isCrit) reason += " (critical)";
        if (overheal >= 1f) reason += ", " + BattleLog.Number(overheal) + " over";
        BattleLog.Add(BattleLog.Kind.Heal, reason + LogTail);
    }

    /// <summary>
    /// Returns false for removed units and for units with any active status whose battle variable
    /// hide_targeting casts to true. It does not check life, so the callers test IsAlive
    /// themselves.
    /// </summary>
    private static bool IsTargetable(BattleUnit unit)
    {
        if (unit.IsRemovedFromBattle)
            return false;

        bool hidden = unit.member.GetAllActiveStatuses().Any(s =>
            s.battleVariables.TryGetValue("hide_targeting", out var var) && var.CastToBool());

        return !hidden;
    }

    // Sort target candidates right-to-left, then top-to-bottom, by formation position.
    protected static List<BattleUnitLua> OrderTargetsRightToLeftTopToBottom(IEnumerable<BattleUnitLua> targets)
    {
        // The key selector gives the wrapped unit, or null for a null wrapper, so ordering is by
        // the underlying unit's formation position.
        return BattleTargeting.OrderRightToLeftTopToBottom(targets, target => target?.Source);
    }

    /// <summary>
    /// Inside a battle this returns the living, targetable battle players. With no battle
    /// controller it falls back to the expedition party, wrapping each living member; a missing
    /// party gives an empty list.
    /// </summary>
    public List<ExpeditionLua> GetLivingPlayers()
    {
        if (BattleController.Instance != null)
            return GetLivingBattlePlayers().Cast<ExpeditionLua>().ToList();

        List<ExpeditionLua> expeditionLuas = new List<ExpeditionLua>();
        List<PartyMember> partyMembers = ExpeditionState.Instance.party?.PartyMembers;
        if (partyMembers != null)
            expeditionLuas.AddRange(partyMembers.Where(p => p.isAlive).Select(p => new PartyMemberLua(p)));
        return expeditionLuas;
    }

    /// <summary>
    /// Living here means alive, not removed, and targetable, so hidden players are left out.
    /// </summary>
    public List<BattleUnitLua> GetLivingBattlePlayers() =>
        BattleController.Instance.playerUnits.Where(p => p.IsAlive() && !p.IsRemovedFromBattle && IsTargetable(p)).Select(ToLua).ToList();

    /// <summary>
    /// Same filter as the player list, applied to the enemy side.
    /// </summary>
    public List<BattleUnitLua> GetLivingEnemies() =>
        BattleController.Instance.enemyUnits.Where(p => p.IsAlive() && !p.IsRemovedFromBattle && IsTargetable(p)).Select(ToLua).ToList();

    /// <summary>
    /// The opposing side is chosen by the unit's isEnemy flag: enemies get the players and players
    /// get the enemies. A null unit gives an empty list.
    /// </summary>
    public List<BattleUnitLua> GetLivingEnemiesOf(BattleUnitLua unit)
    {
        if (unit == null) return new List<BattleUnitLua>();
        return unit.isEnemy
            ? GetLivingBattlePlayers()
            : GetLivingEnemies();
    }

    /// <summary>
    /// Same side as the unit, with the same living and targetable filter; a null unit gives an
    /// empty list.
    /// </summary>
    public List<BattleUnitLua> GetLivingAlliesOf(BattleUnitLua unit)
    {
        if (unit == null) return new List<BattleUnitLua>();
        return !unit.isEnemy
            ? GetLivingBattlePlayers()
            : GetLivingEnemies();
    }

    /// <summary>
    /// Unlike the living variants, this keeps dead and hidden units and leaves out only units
    /// removed from battle.
    /// </summary>
    public List<BattleUnitLua> GetAllAlliesOf(BattleUnitLua unit)
    {
        if (unit == null) return new List<BattleUnitLua>();
        return unit.isEnemy
            ? BattleController.Instance.enemyUnits.Where(u => !u.IsRemovedFromBattle).Select(ToLua).ToList()
            : BattleController.Instance.playerUnits.Where(u => !u.IsRemovedFromBattle).Select(ToLua).ToList();
    }

    /// <summary>
    /// Uniform pick from the living enemies of the unit using the Combat RNG stream; it returns
    /// null when there are none.
    /// </summary>
    public BattleUnitLua GetRandomEnemyOf(BattleUnitLua unit)
    {
        var enemies = GetLivingEnemiesOf(unit);
        return enemies.Count > 0 ? enemies[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, enemies.Count)] : null;
    }

    public BattleUnitLua GetRandomAllyOf(BattleUnitLua unit)
    {
        var allies = GetLivingAlliesOf(unit);
        return allies.Count > 0 ? allies[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, allies.Count)] : null;
    }

    /// <summary>
    /// Excludes the unit itself by comparing underlying sources, since separate wrappers of one
    /// unit are compared by what they wrap. It returns null for a null unit or when no other living
    /// ally exists.
    /// </summary>
    public BattleUnitLua GetRandomAllyOtherOf(BattleUnitLua unit)
    {
        if (unit == null) return null;
        var targets = GetLivingAlliesOf(unit).Where(a => a.Source != unit.Source).ToList();
        return targets.Count > 0 ? targets[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, targets.Count)] : null;
    }

    /// <summary>
    /// Picks from the enemy side whatever the caller's side, using the same living and targetable
    /// filter as GetLivingEnemies.
    /// </summary>
    public BattleUnitLua GetRandomEnemy()
    {
        var enemies = BattleController.Instance.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle && IsTargetable(e)).Select(ToLua).ToList();
        return enemies.Count > 0 ? enemies[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, enemies.Count)] : (BattleUnitLua)null;
    }

    /// <summary>
    /// Includes dead and hidden enemies; only removed ones are left out.
    /// </summary>
    public List<BattleUnitLua> GetAllEnemies() =>
        BattleController.Instance.enemyUnits.Where(u => !u.IsRemovedFromBattle).Select(ToLua).ToList();

    /// <summary>
    /// Outside a battle, reads give Nil and the three write methods below do nothing.
    /// </summary>
    public DynValue GetBattleVar(string key) =>
        BattleController.Instance != null ? BattleController.Instance.GetBattleVar(key) : DynValue.Nil;

    public void SetBattleVar(string key, DynValue value) =>
        BattleController.Instance?.SetBattleVar(key, value);

    public void ClearBattleVar(string key) =>
        BattleController.Instance?.ClearBattleVar(key);

    public void ClearAllBattleVars() =>
        BattleController.Instance?.ClearAllBattleVars();

    /// <summary>
    /// Summons through the controller, then gives the new enemy the "minion" status if the database
    /// defines it. It returns null when the summon fails.
    /// </summary>
    public BattleUnitLua summonMinion(string enemyId, int row, int column)
    {
        BattleEnemy battleEnemy = BattleController.Instance.SummonEnemy(enemyId, row, column);
        if (battleEnemy != null)
        {
            StatusHeader status = GameDatabase.Instance.GetStatus("minion");
            if (status != null)
                battleEnemy.enemyMember.FieldApplyStatus(new StatusInstance(status));
            return new BattleEnemyLua(battleEnemy);
        }
        return null;
    }

    /// <summary>
    /// Unlike summonMinion, this adds no minion status to the spawned enemy.
    /// </summary>
    public BattleUnitLua spawnEnemyImmediate(string enemyId, int row, int column)
    {
        var spawned = BattleController.Instance.SpawnEnemyImmediate(enemyId, row, column);
        return spawned != null ? new BattleEnemyLua(spawned) : null;
    }

    public bool isEnemySlotEmpty(int row, int column)
        => BattleController.Instance.IsEnemyPositionEmpty(row, column);


    /// <summary>
    /// Sets the caster's pending charge directly, without the controller's StartCharging, then logs
    /// the charge start. A player caster's view returns to its idle pose. A null caster or empty
    /// action id does nothing.
    /// </summary>
    public void SetPendingAction(BattleUnitLua caster, string action, List<BattleUnitLua> targets)
    {
        if (caster == null || string.IsNullOrEmpty(action))
            return;

        ActionHeader actionHeader = GameDatabase.Instance.GetAction(action);
        ActionInstance actionInstance = ActionInstance.FromAbility(actionHeader, caster.Source);
        if (actionInstance == null)
            return;

        // Null wrappers in the Lua list are dropped before their units are taken.
        var targetUnits = (targets ?? new List<BattleUnitLua>())
            .Where(t => t != null)
            .Select(t => t.Source)
            .ToList();
        // With no targets given, a self-targeting action falls back to the caster. Any other rule
        // except None records the side opposite the caster in _originalTargetIsEnemy, so an enemy
        // caster stores false.
        if (targetUnits.Count == 0)
        {
            if (actionHeader.Targeting == TargetingRule.Self)
            {
                targetUnits.Add(caster.Source);
            }
            else if (actionHeader.Targeting != TargetingRule.None)
            {
                bool targetIsEnemy = !caster.isEnemy;
                actionInstance.battleVariables["_originalTargetIsEnemy"] = DynValue.NewBoolean(targetIsEnemy);
            }
        }
        // Targets are set even when empty, which replaces whatever FromAbility set up.
        actionInstance.SetTargets(targetUnits);

        caster.Source.PendingCharge = actionInstance;
        BattleLog.ChargeStarted(actionInstance);
        if (!caster.isEnemy)
            BattleStage.ViewFor(caster.Source)?.PlayIdlePose();
    }


    /// <summary>
    /// Resolves targets the same way as SetPendingAction, copies any extra battle variables onto
    /// the instance, and then charges through the controller instead of setting the pending charge
    /// directly.
    /// </summary>
    public void StartChargingAction(BattleUnitLua caster, string actionId, List<BattleUnitLua> targets, Table battleVars = null)
    {
        if (caster == null || string.IsNullOrEmpty(actionId))
            return;

        ActionHeader actionHeader = GameDatabase.Instance.GetAction(actionId);
        ActionInstance actionInstance = ActionInstance.FromAbility(actionHeader, caster.Source);
        if (actionInstance == null)
            return;

        var targetUnits = (targets ?? new List<BattleUnitLua>())
            .Where(t => t != null)
            .Select(t => t.Source)
            .ToList();
        if (targetUnits.Count == 0)
        {
            if (actionHeader.Targeting == TargetingRule.Self)
            {
                targetUnits.Add(caster.Source);
            }
            else if (actionHeader.Targeting != TargetingRule.None)
            {
                bool targetIsEnemy = !caster.isEnemy;
                actionInstance.battleVariables["_originalTargetIsEnemy"] = DynValue.NewBoolean(targetIsEnemy);
            }
        }
        actionInstance.SetTargets(targetUnits);

        if (battleVars != null)
        {
            // Each key is cast to a string, so a Lua table with numeric keys stores them under
            // their string form; an existing variable of the same name is overwritten.
            foreach (var pair in battleVars.Pairs)
            {
                string name = pair.Key.CastToString();
                DynValue value = pair.Value;
                actionInstance.battleVariables[name] = value;
            }
        }

        BattleController.Instance.StartCharging(caster.Source, actionInstance);
    }

    public BattleUnitLua GetRandomPlayer()
    {
        var players = GetLivingBattlePlayers();
        return players.Count > 0 ? players[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, players.Count)] : null;
    }

    /// <summary>
    /// Finds the lowest HP percentage and collects every player within 0.001 of it, then picks one
    /// of them at random. For example, 0.5 and 0.5004 tie, but a later 0.4 clears the list and
    /// starts over. It returns null when no player is living.
    /// </summary>
    public BattleUnitLua GetLowestHPPlayer()
    {
        var players = GetLivingBattlePlayers();
        if (players.Count == 0) return null;
        float minP = players[0].getHPPercent();
        List<BattleUnitLua> lowest = new List<BattleUnitLua> { players[0] };
        foreach (var p in players.Skip(1))
        {
            float hp = p.getHPPercent();
            // The tie test compares against the current minimum, so a unit that was tied with an
            // earlier, higher minimum has already been cleared out.
            if (hp < minP) { minP = hp; lowest.Clear(); lowest.Add(p); }
            else if (Math.Abs(hp - minP) < 0.001f) lowest.Add(p);
        }
        return lowest[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, lowest.Count)];
    }

    /// <summary>
    /// Same tie-aware lowest-percentage pick as GetLowestHPPlayer, over the living enemies.
    /// </summary>
    public BattleUnitLua GetLowestHPEnemy()
    {
        var enemies = GetLivingEnemies();
        if (enemies.Count == 0) return null;
        float minP = enemies[0].getHPPercent();
        List<BattleUnitLua> lowest = new List<BattleUnitLua> { enemies[0] };
        foreach (var e in enemies.Skip(1))
        {
            float hp = e.getHPPercent();
            if (hp < minP) { minP = hp; lowest.Clear(); lowest.Add(e); }
            else if (Math.Abs(hp - minP) < 0.001f) lowest.Add(e);
        }
        return lowest[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, lowest.Count)];
    }

    /// <summary>
    /// Compares absolute HP truncated to int, not percentage, so 40.9 and 40.2 both count as 40 and
    /// tie. One of the tied enemies is picked at random.
    /// </summary>
    public BattleUnitLua GetHighestHPEnemy()
    {
        var enemies = GetLivingEnemies();
        if (enemies.Count == 0) return null;
        int maxHP = (int)enemies[0].getHP();
        List<BattleUnitLua> highest = new List<BattleUnitLua> { enemies[0] };
        foreach (var e in enemies.Skip(1))
        {
            int hp = (int)e.getHP();
            if (hp > maxHP) { maxHP = hp; highest.Clear(); highest.Add(e); }
            else if (hp == maxHP) highest.Add(e);
        }
        return highest[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, highest.Count)];
    }

    /// <summary>
    /// Same truncated-HP, tie-aware maximum as GetHighestHPEnemy, over the living players.
    /// </summary>
    public BattleUnitLua GetHighestHPPlayer()
    {
        var players = GetLivingBattlePlayers();
        if (players.Count == 0) return null;
        int maxHP = (int)players[0].getHP();
        List<BattleUnitLua> highest = new List<BattleUnitLua> { players[0] };
        foreach (var p in players.Skip(1))
        {
            int hp = (int)p.getHP();
            if (hp > maxHP) { maxHP = hp; highest.Clear(); highest.Add(p); }
            else if (hp == maxHP) highest.Add(p);
        }
        return highest[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, highest.Count)];
    }

    /// <summary>
    /// A lighter form of StartChargingAction. It logs an error and stops for an unknown id, passes
    /// the target list without filtering out nulls, and has no self fallback. A null list leaves
    /// the targets that FromAbility produced.
    /// </summary>
    public void StartCharging(BattleUnitLua unit, string actionId, List<BattleUnitLua> targetList)
    {
        var action = GameDatabase.Instance.GetAction(actionId);
        if (action == null)
        {
            Debug.LogError($"[Lua] Invalid action ID: {actionId}");
            return;
        }
        var instance = ActionInstance.FromAbility(action, unit.Source);
        if (targetList != null)
        {
            var targets = targetList.Select(x => x.Source).ToList();
            instance.SetTargets(targets);
        }
        BattleController.Instance.StartCharging(unit.Source, instance);
    }

    /// <summary>
    /// Builds the instance like StartCharging, but stores it as the unit's queued action instead of
    /// starting a charge.
    /// </summary>
    public void setQueuedAction(BattleUnitLua unit, string actionId, List<BattleUnitLua> targetList)
    {
        var action = GameDatabase.Instance.GetAction(actionId);
        if (action == null)
        {
            Debug.LogError($"[Lua] Invalid action ID: {actionId}");
            return;
        }
        var instance = ActionInstance.FromAbility(action, unit.Source);
        if (targetList != null)
        {
            var targets = targetList.Select(x => x.Source).ToList();
            instance.SetTargets(targets);
        }
        unit.Source.QueuedAction = instance;
    }

    /// <summary>
    /// Interrupts the targets' pending charges whose type is in validTypes; a null or empty list
    /// means "all". It returns False at once for a null caster or target list. Otherwise it blocks
    /// Lua through BlockBool until the coroutine reports whether any interrupt happened.
    /// </summary>
    public DynValue interrupt(BattleUnitLua caster, List<BattleUnitLua> targets, List<string> validTypes)
    {
        if (validTypes == null || validTypes.Count == 0) validTypes = new() { "all" };
        if (caster == null || targets == null)
            return DynValue.False;
        return BlockBool(finish => InterruptCoroutine(caster, targets, validTypes, finish), true);
    }

    private IEnumerator InterruptCoroutine(
        BattleUnitLua caster,
        List<BattleUnitLua> targets,
        List<string> types,
        Action<bool> finishCallback)
    {
        bool anySuccess = false;
        foreach (var target in targets)
        {
            var pending = target.Source.PendingCharge;
            if (pending != null)
            {
                // The type name is lowercased, so Lua lists must use lowercase names; a type named
                // CombatArt would be matched by "combatart".
                string typeStr = pending.Type.ToString().ToLowerInvariant();
                if (types.Contains(typeStr) || types.Contains("all"))
                {
                    if (BattleLog.Records(target.Source))
                        BattleLog.Add(BattleLog.Kind.Interrupt, BattleLog.Name(caster.Source) + " interrupts "
                            + BattleLog.Name(target.Source) + "'s " + BattleLog.Action(pending.GetDisplayName()) + LogTail);

                    // The charge and both Cp and Rp are cleared, and the unit is taken out of the
                    // charge queue, before the hooks run, so hook scripts see a unit that is no
                    // longer charging.
                    target.Source.PendingCharge = null;
                    target.Source.Cp = target.Source.Rp = 0;
                    anySuccess = true;
                    BattleController.Instance.RemoveFromChargeQueue(target.Source);
                    // The caster-side hook runs first, then the target-side hook; both receive the
                    // interrupted action.
                    yield return LuaHookDispatcher.Run("onInterrupt", caster.Source, target.Source, pending);
                    yield return LuaHookDispatcher.Run("onInterrupted", target.Source, caster.Source, pending);

                    BattleController.Instance.Presenter.PlayReadyAnimation(target.Source);
                }
            }
        }
        // The callback runs only after one more yield, even when nothing was interrupted.
        yield return null;
        finishCallback(anySuccess);
    }

    /// <summary>
    /// Starts hit resolution and returns a resume token straight away. The token is resumed with a
    /// list of tables, one per resolved target, holding target, hit, crit and damage. An active
    /// infusion proc on the caster forces proc mode, which skips the power modifiers and on-hit
    /// effects.
    /// </summary>
    public DynValue hitAttempt(float power, Table flags, BattleUnitLua caster, List<BattleUnitLua> targets, bool isProc = false)
    {
        var scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;
        if (caster != null && caster.Source.InfusionProcActive)
            isProc = true;

        // The callback builds the Lua result in the script this object belongs to, or in the core
        // script when there is none.
        var token = new ResumeToken(null);
        var coroutine = HitAttemptCoroutine(power, flags, caster, targets, results =>
        {
            Table res = new Table(scriptToUse);
            foreach (var r in results)
            {
                Table t = new Table(scriptToUse);
                t["target"] = DynValue.FromObject(scriptToUse, r.target);
                t["hit"] = DynValue.NewBoolean(r.hit);
                t["crit"] = DynValue.NewBoolean(r.crit);
                t["damage"] = DynValue.NewNumber(r.damage);
                res.Append(DynValue.NewTable(t));
            }
            token.TryResume(DynValue.NewTable(res));
        }, isProc);

        LuaExecutor.Instance.RunAwaited(coroutine);
        return DynValue.FromObject(scriptToUse, token);
    }

    /// <summary>
    /// Resolves one attack against each target in turn: modified power, hit check, before-hit
    /// status modifiers, damage and crit, status infusions, a possible pull-back swap, and then
    /// on-hit effects. Every result is collected and passed to the callback once at the end.
    /// </summary>
    private IEnumerator HitAttemptCoroutine(
        float power,
        Table flags,
        BattleUnitLua caster,
        List<BattleUnitLua> targets,
        Action<List<HitResult>> finishCallback,
        bool isProc = false)
    {
        var results = new List<HitResult>();

        // Flags are read by key presence only: break selects true damage, magic selects magic
        // damage, secondary allows on-hit effects, and checkhit enables hit checks and physical
        // crits.
        bool hasBreak = flags.ContainsKey("break");
        bool hasMagic = flags.ContainsKey("magic");
        bool runs = flags.ContainsKey("secondary");
        bool missed = false;
        bool checkhit = flags.ContainsKey("checkhit");
        bool defaultCanCrit = isProc ? false : caster != null && (flags.ContainsKey("crit") || caster.hasPassive("spell_crit"));
        float finalPower = power;

        // The passive hook calls are bracketed by Resolving increments and decrements, which must
        // stay balanced.
        BattleLog.Resolving++;
        // Modifiers chain in a fixed order: item power, general power, then charged power for
        // actions with a charge time above zero or instant power otherwise. Procs and hits without
        // a caster use the raw power.
        if (!isProc && caster != null)
        {
            finalPower = LuaPassiveHooks.ModifyItemPower(caster.Source, finalPower);
            finalPower = LuaPassiveHooks.ModifyPower(caster.Source, finalPower);

            if (this is ActionLua actionLua)
            {
                if (actionLua.getChargeTime() > 0)
                {
                    finalPower = LuaPassiveHooks.ModifyChargedPower(caster.Source, finalPower);
                }
                else
                {
                    finalPower = LuaPassiveHooks.ModifyInstantPower(caster.Source, finalPower);
                }
            }
        }
        BattleLog.Resolving--;

        // Cleared for each target, so it holds at most the current target's damage when the
        // pull-back check reads it.
        var queue = new List<(BattleUnit target, float damage)>();

        foreach (var target in targets)
        {
            queue.Clear();

            // Untargetable targets are skipped with no result entry, so the result list can be
            // shorter than the target list.
            if (IsTargetable(target.Source))
            {
                //hit check
                if (checkhit)
                {
                    // Without checkhit the flag stays false and every targetable unit is hit.
                    missed = !caster.HitCheck(target);
                }

                if (!missed)
                {
                    bool skipHit = false;
                    LuaStatusHooks.BeforeHitModifiers preHit = null;
                    bool bhDone = false;
                    // The modifiers arrive through a callback; waiting on bhDone covers a callback
                    // that fires after the hook's own coroutine has yielded.
                    yield return LuaStatusHooks.ForModifyBeforeHit(LuaExecutor.Instance, caster?.Source, target.Source, r => { preHit = r; bhDone = true; });
                    yield return new WaitUntil(() => bhDone);
                    skipHit = preHit?.SkipHit ?? false;
                    // Defense penetration from the modifiers is written onto the target unit; when
                    // there are no modifiers, the value already there is kept.
                    target.Source.InfusionDefensePenetration = preHit?.DefensePenetration ?? target.Source.InfusionDefensePenetration;
                    // A miss forced by the modifiers is handled like a failed hit check: onMiss
                    // hook, log line, dodge text, a non-hit result, and no status chance,
                    // pull-back or on-hit effects for this target.
                    if (preHit?.MissFlag ?? false)
                    {
                        yield return LuaHookDispatcher.Run("onMiss", caster?.Source, target.Source);
                        LogMiss(caster, target);
                        BattleController.Instance.Presenter.PlayDodgeText(target.Source);
                        results.Add(new HitResult(target, false, false, 0));
                        continue;
                    }

                    // A skipped hit deals no damage and adds no result, but still falls through to
                    // the status chance and on-hit effects below.
                    if (!skipHit)
                    {
                        BattleLog.Resolving++;
                        float rawDamage = BattleController.Instance.CalculateDamageValue(caster, target, finalPower);
                        bool aoeCrit = false;
                        // Only checked non-magic hits can crit, and the chance is 5% of the raw
                        // damage, so 8 raw damage gives a 0.4 chance. A crit passes through
                        // ModifyCrit and is then multiplied by critstrength; for example, 10 with
                        // a strength of 1.5 becomes 15.
                        if (!hasMagic && checkhit && ExpeditionRNG.Chance(ExpeditionRNG.RNGType.CombatCrit, rawDamage * .05f))
                        {
                            rawDamage = LuaPassiveHooks.ModifyCrit(caster.Source, rawDamage);
                            rawDamage *= caster.getFinalStat("critstrength");
                            BattleController.Instance.Presenter.FlashScreen(MasterSettings.Instance.colorSettings.combatNumberCritColor);
                            aoeCrit = true;
                            // The onCrit hook and crit sound are deferred; onCrit gets the crit
                            // damage floored at this point, before the damage modifiers below.
                            LuaHookDispatcher.Defer(() => LuaHookDispatcher.Run("onCrit", caster.Source, target.Source, (int)Mathf.Floor(rawDamage)));
                            if (this is ActionLua actionLua)
                                LuaHookDispatcher.Defer(() => BattleSounds.PlayCrit(actionLua.instance));
                        }

                        rawDamage = LuaPassiveHooks.ModifyDamage(caster?.Source, rawDamage);
                        rawDamage = LuaPassiveHooks.ModifyDamageAgainst(target.Source, caster?.Source, rawDamage);
                        BattleLog.Resolving--;
                        // The Deal call overwrites ogPower through its out parameter with the
                        // damage it reports; that value goes to the result and the log, and the
                        // returned barrier absorption goes only to the log.
                        int ogPower = Mathf.FloorToInt(rawDamage);
                        float absorbed;
                        if (hasBreak)
                            absorbed = BattleController.Instance.DealBreakDamage(target, Mathf.FloorToInt(rawDamage), out ogPower);
                        else if (hasMagic)
                            absorbed = BattleController.Instance.DealMagicDamage(target, Mathf.FloorToInt(rawDamage), out ogPower);
                        else
                            absorbed = BattleController.Instance.DealPhysicalDamage(target, Mathf.FloorToInt(rawDamage), out ogPower);
                        queue.Add((target.Source, Mathf.FloorToInt((float)ogPower)));
                        results.Add(new HitResult(target, true, aoeCrit, ogPower));
                        // Break maps to TRUE, magic to MAGIC, and anything else to NORMAL.
                        LogHit(caster, target, ogPower, hasBreak ? BattleController.HitType.TRUE : hasMagic ? BattleController.HitType.MAGIC : BattleController.HitType.NORMAL, aoeCrit, absorbed);
                    }
                }
                else
                {
                    yield return LuaHookDispatcher.Run("onMiss", caster?.Source, target.Source);
                    LogMiss(caster, target);
                    BattleController.Instance.Presenter.PlayDodgeText(target.Source);
                    results.Add(new HitResult(target, false, false, 0));
                    continue;
                }

                // Gives the caster's infused statuses a chance to land on the target. It asks for
                // before-hit modifiers again, so a forced miss or skip here stops the statuses on
                // its own.
                IEnumerator StatusChance(BattleUnitLua target)
                {
                    // A hit with no caster has no infusions to apply.
                    if (caster == null) yield break;
                    LuaStatusHooks.BeforeHitModifiers mods = null;
                    bool done = false;
                    yield return LuaStatusHooks.ForModifyBeforeHit(LuaExecutor.Instance, caster.Source, target.Source, r => { mods = r; done = true; });
                    yield return new WaitUntil(() => done);
                    if (mods?.MissFlag == true)
                    {
                        yield return LuaHookDispatcher.Run("onMiss", caster.Source, target.Source);
                        LogMiss(caster, target);
                        BattleController.Instance.Presenter.PlayDodgeText(target.Source);
                        yield break;
                    }
                    if (mods?.SkipHit == true)
                        yield break;

                    // An unchecked hit can still apply statuses if a roll against "chanceonhit"
                    // succeeds; for example, 25 means a 0.25 chance. The result stays with this
                    // target, so later targets' hit checks and crits go by the hit's own flag.
                    bool statusHit = checkhit;
                    if (!statusHit) statusHit = ExpeditionRNG.Chance(ExpeditionRNG.RNGType.Combat, caster.Source.getFinalStat("chanceonhit") / 100f);
                    if (statusHit)
                    {
                        // Even after the roll passes, a fresh hit check decides whether any
                        // infused status is applied; onStatusApplied still fires, and a failed
                        // check is logged as a miss.
                        statusHit = caster.HitCheck(target);
                        foreach (var (statusId, powerVal) in caster.Source.InfuseStatusesOnHit)
                        {
                            if (statusHit)
                            {
                                yield return LuaStatusHelpers.ApplyStatus(LuaExecutor.Instance, statusId, target.Source, caster.Source, powerVal);
                            }
                        }
                        yield return LuaHookDispatcher.Run("onStatusApplied", target.Source, caster.Source);
                        if (!statusHit)
                            LogMiss(caster, target);
                    }
                }

                yield return StatusChance(target);

                if (queue.Count > 0 && caster != null)
                {
                    // The pull-back swap uses the last unit that took damage. With no damage this
                    // pass, or no caster, there is no swap.
                    var (unit, applied) = queue[queue.Count - 1];
                    var direction = unit.FormationPosition.Column - caster.Source.FormationPosition.Column;
                    // pullbackchance is a percentage, so 30 gives a 0.3 chance of swapping the
                    // caster with the last damaged unit.
                    var pullBack = ExpeditionRNG.Chance(ExpeditionRNG.RNGType.Combat, caster.Source.getFinalStat("pullbackchance") / 100f);
                    if (pullBack)
                        yield return BattleController.Instance.ExecuteForcedPositionSwap(caster.Source, unit, true);
                }

                // The effects are produced lazily, one coroutine at a time, and each is run to
                // completion before the next; chance-on-hit actions are not forced here.
                foreach (var effect in ApplyOnHitEffects(caster, target, runs, isProc, false))
                    yield return effect;
            }
        }

        // In hitAttempt this callback builds the Lua result table and resumes the token.
        finishCallback(results);
    }

    /// <summary>
    /// Wraps the heal coroutine in a yield request and also stores it in the script's __yield
    /// global before returning it for Lua to yield on.
    /// </summary>
    public DynValue heal(float amount, BattleUnitLua caster, List<BattleUnitLua> targets, bool skipDead = true, bool isProc = false, bool allowCrit = false)
    {
        var scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;
        var co = HealCoroutine(amount, caster, targets, skipDead, isProc, allowCrit, false);
        var req = DynValue.NewYieldReq(new[] { DynValue.FromObject(scriptToUse, co) });
        scriptToUse.Globals["__yield"] = req;
        return req;
    }

    /// <summary>
    /// Item heals add the item power modifier and are never procs.
    /// </summary>
    public DynValue healItem(float amount, BattleUnitLua caster, List<BattleUnitLua> targets, bool skipDead = true, bool allowCrit = false)
    {
        var scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;
        var co = HealCoroutine(amount, caster, targets, skipDead, false, allowCrit, true);
        var req = DynValue.NewYieldReq(new[] { DynValue.FromObject(scriptToUse, co) });
        scriptToUse.Globals["__yield"] = req;
        return req;
    }

    /// <summary>
    /// Computes the same modified power chain that hitAttempt uses, for scripts that need the value
    /// without a hit. Procs and null casters get the amount unchanged.
    /// </summary>
    public float getItemPower(float amount, BattleUnitLua caster, bool isProc = false)
    {
        if (isProc || caster == null)
            return amount;

        float power = LuaPassiveHooks.ModifyItemPower(caster.Source, amount);
        power = LuaPassiveHooks.ModifyPower(caster.Source, power);

        if (this is ActionLua actionLua)
        {
            if (actionLua.getChargeTime() > 0)
            {
                power = LuaPassiveHooks.ModifyChargedPower(caster.Source, power);
            }
            else
            {
                power = LuaPassiveHooks.ModifyInstantPower(caster.Source, power);
            }
        }

        return power;
    }
    /// <summary>
    /// Modifies the amount once for all targets, redirects a single dead target, then heals each
    /// valid target in order. For each target it rolls a crit, applies received-heal modifiers,
    /// logs, plays sound and animation, and runs the heal hooks.
    /// </summary>
    private IEnumerator HealCoroutine(
        float amount,
        BattleUnitLua caster,
        List<BattleUnitLua> targets,
        bool skipDead,
        bool isProc,
        bool allowCrit,
        bool isItem)
    {
        BattleUnit casterUnit = null;
        if (caster != null)
            casterUnit = caster.Source;

        float finalAmount = amount;
        BattleLog.Resolving++;
        if (!isProc && casterUnit != null)
        {
            if (isItem)
            {
                finalAmount = LuaPassiveHooks.ModifyItemPower(casterUnit, finalAmount);
            }
            finalAmount = LuaPassiveHooks.ModifyPower(casterUnit, finalAmount);
            if (this is ActionLua actionLua)
            {
                if (actionLua.getChargeTime() > 0)
                {
                    finalAmount = LuaPassiveHooks.ModifyChargedPower(casterUnit, finalAmount);
                }
                else
                {
                    finalAmount = LuaPassiveHooks.ModifyInstantPower(casterUnit, finalAmount);
                }
            }
        }

        // ModifyHealing applies whenever a caster exists, including procs, unlike the power
        // modifiers above.
        if (casterUnit != null)
            finalAmount = LuaPassiveHooks.ModifyHealing(casterUnit, finalAmount);
        BattleLog.Resolving--;

        // A single dead target is swapped for a random living, targetable unit on its own side; if
        // none exists the heal does nothing. A single living but hidden target also ends the heal.
        // Lists with more than one target are not redirected.
        if (skipDead && targets.Count == 1)
        {
            var first = targets[0];
            if (!first.Source.IsAlive())
            {
                var candidates = (first.Source.IsEnemy ? BattleController.Instance.enemyUnits.Cast<BattleUnit>() : BattleController.Instance.playerUnits.Cast<BattleUnit>())
                    .Where(u => u.IsAlive() && IsTargetable(u))
                    .Select(ToLua)
                    .ToList();
                if (candidates.Count <= 0)
                    yield break;
                targets = new List<BattleUnitLua> { candidates[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, candidates.Count)] };
            }
            else if (!IsTargetable(first.Source))
                yield break;
        }

        // Crits need a non-proc heal plus either the caster's spell_crit passive or the allowCrit
        // argument.
        bool allowCritNow = !isProc && ((caster != null && caster.hasPassive("spell_crit")) || allowCrit);

        foreach (var target in targets)
        {
            if (!IsTargetable(target.Source))
                continue;
            if (skipDead && !target.Source.IsAlive())
                continue;

            float amountForTarget = finalAmount;
            bool isCrit = false;
            if (allowCritNow && caster != null && LuaCombatRules.CheckCrit(caster, target))
            {
                isCrit = true;
                BattleController.Instance.Presenter.FlashScreen(MasterSettings.Instance.colorSettings.combatNumberHealColor);
                // The crit amount is floored, so 25 with a crit strength of 1.5 becomes 37.
                amountForTarget = Mathf.FloorToInt(amountForTarget * caster.getFinalStat("critstrength"));
            }

            BattleLog.Resolving++;
            amountForTarget = LuaPassiveHooks.ModifyHealReceived(target.Source, casterUnit, amountForTarget);
            BattleLog.Resolving--;
            // The healed amount is measured from the change in HP, so capped healing shows up as
            // overheal; a 30-point heal that moves HP from 80 to 100 logs 20 healed and 10 over.
            float before = target.getHP();
            target.heal((int)amountForTarget);
            float healed = target.getHP() - before;
            float overheal = Mathf.Max(0, amountForTarget - healed);
            // A revival is counted when HP goes from below 1 to at least 1, which can only happen
            // when skipDead is false.
            LogHeal(casterUnit, target.Source, healed, overheal, isCrit, before < 1f && target.getHP() >= 1f);
            BattleSounds.PlayHeal((this as ActionLua)?.instance);
            // The animation shows the amount attempted, while the hooks receive the amount
            // actually healed.
            yield return BattleController.Instance.Presenter.PlayHealAnimation(target.Source, 0.5f, (int)amountForTarget, isCrit);
            yield return LuaHookDispatcher.Run("onReceiveHeal", target.Source, casterUnit, healed);
            if (caster != null)
            {
                yield return LuaHookDispatcher.Run("onGiveHeal", casterUnit, target.Source, healed, overheal);
                if (isCrit)
                    yield return LuaHookDispatcher.Run("onCrit", casterUnit, target.Source, (int)amountForTarget);
            }
        }
    }

    /// <summary>
    /// Runs proc actions after a hit in two stages, skipped for procs, hits without secondary, and
    /// hits without a caster. Infusions fire only from basic attacks ("attack" or "ohandattack") or
    /// combat arts. Passive and equipment chance-on-hit actions fire only from basic attacks unless
    /// procChanceOnHit is set. Each candidate rolls chanceonhit separately.
    /// </summary>
    private IEnumerable<IEnumerator> ApplyOnHitEffects(BattleUnitLua caster, BattleUnitLua target, bool runEffects, bool isProc, bool procChanceOnHit)
    {
        if (!runEffects || isProc)
            yield break;
        if (caster == null)
            yield break;

        // The infusions are copied to a list first, so changes made by a proc action do not
        // disturb this loop.
        var infusions = caster.Source.Infusions.ToList();
        if (infusions.Count > 0)
        {
            bool basic = false;
            bool combatArt = false;
            if (this is ActionLua actionLua)
            {
                string actionId = actionLua.instance.Id.ToLowerInvariant();
                basic = actionId == "attack" || actionId == "ohandattack";
                combatArt = actionLua.instance.Source is ActionHeader actionHeader && actionHeader.Type == ActionType.CombatArt;
            }

            if (basic || combatArt)
            {
                float infuseChance = caster.Source.GetFinalStat("chanceonhit");
                foreach (var (action, isCombatArt) in infusions)
                {
                    // A basic attack fires every infusion, while a combat art fires only the
                    // infusions flagged as combat arts.
                    if (basic || isCombatArt)
                    {
                        if (ExpeditionRNG.Chance(ExpeditionRNG.RNGType.Combat, infuseChance / 100f))
                        {
                            var actionInstance = ActionInstance.FromTemporaryAbility(action, caster.Source);
                            actionInstance.SetTargets(new List<BattleUnit> { target.Source });
                            actionInstance.battleVariables["is_proc"] = DynValue.NewBoolean(true);
                            // While the proc runs, its own hitAttempt treats itself as a proc and
                            // skips another round of on-hit effects; the flag is then set to
                            // false.
                            caster.Source.InfusionProcActive = true;
                            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(actionInstance);
                            caster.Source.InfusionProcActive = false;
                        }
                    }
                }
            }
        }

        var actionIds = caster.Source.GetPassiveAndEquipmentChanceOnHitActionIds();
        if (actionIds.Count > 0)
        {
            // Non-action scripts pass this check only when procChanceOnHit is set.
            var includeChanceOnHit = procChanceOnHit;
            if (!includeChanceOnHit && this is ActionLua actionLua)
            {
                var actionId = actionLua.instance.Id.ToLowerInvariant();
                includeChanceOnHit = actionId == "attack" || actionId == "ohandattack";
            }

            if (includeChanceOnHit)
            {
                float chanceOnHit = caster.Source.GetFinalStat("chanceonhit");
                foreach (var actionId in actionIds)
                {
                    if (!ExpeditionRNG.Chance(ExpeditionRNG.RNGType.Combat, chanceOnHit / 100f))
                        continue;

                    var action = GameDatabase.Instance.GetAction(actionId);
                    if (action == null)
                        continue;

                    var actionInstance = ActionInstance.FromTemporaryAbility(action, caster.Source);
                    actionInstance.SetTargets(new List<BattleUnit> { target.Source });
                    actionInstance.battleVariables["is_proc"] = DynValue.NewBoolean(true);

                    // The previous flag is saved and restored, so a chance-on-hit proc nested
                    // inside an infusion proc leaves the outer state as it was.
                    bool savedProc = caster.Source.InfusionProcActive;
                    caster.Source.InfusionProcActive = true;
                    yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(actionInstance);
                    caster.Source.InfusionProcActive = savedProc;
                }
            }
        }
    }

    /// <summary>
    /// Validates the id, the target and the database entry, logging and returning Nil on any
    /// failure. Otherwise it returns a yield request wrapping the unit's status-apply coroutine;
    /// unlike heal, nothing is stored in __yield.
    /// </summary>
    public DynValue applyStatus(string statusId, BattleUnitLua target, BattleUnitLua applier = null, DynValue turnsDyn = null)
    {
        var scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;

        if (string.IsNullOrEmpty(statusId))
        {
            Debug.LogError("[Lua.applyStatus] missing statusId");
            return DynValue.Nil;
        }
        if (target == null)
        {
            Debug.LogError($"[Lua.applyStatus] target is null for status '{statusId}'");
            return DynValue.Nil;
        }
        var statusHdr = GameDatabase.Instance.StatusDb.Get(statusId);
        if (statusHdr == null)
        {
            Debug.LogError($"[Lua.applyStatus] no such status '{statusId}' in StatusDb");
            return DynValue.Nil;
        }

        var statusInstance = new StatusInstance(statusHdr);
        // A numeric turn count replaces the default only when its truncation is non-zero, so 2.7
        // gives 2 turns and 0 keeps the status's own duration.
        if (turnsDyn != null &&
            turnsDyn.Type == DataType.Number &&
            (int)turnsDyn.Number != 0)
            statusInstance.RemainingTurns = (int)turnsDyn.Number;

        BattleUnit unit = target.Source;
        // With no applier, the target counts as the source of its own status.
        BattleUnit source = applier?.Source ?? unit;
        var co = unit.member.BattleApplyStatus(statusInstance, unit, source);
        var dv = DynValue.FromObject(scriptToUse, co);
        return DynValue.NewYieldReq(new[] { dv });
    }

    /// <summary>
    /// Logs that the target is immune, when the log records it, and returns a yield request for the
    /// onImmunity hook, with the applier defaulting to the target. A null target returns Nil.
    /// </summary>
    public DynValue triggerImmunity(BattleUnitLua target, BattleUnitLua applier = null)
    {
        var scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;

        if (target == null)
        {
            return DynValue.Nil;
        }
        BattleUnit targetSource = target.Source;
        BattleUnit applierSource = applier?.Source ?? targetSource;

        if (BattleLog.Records(targetSource))
            BattleLog.Add(BattleLog.Kind.Status, BattleLog.Name(targetSource) + " is immune" + LogTail);

        var co = LuaHookDispatcher.Run("onImmunity", targetSource, applierSource, null);
        var dv = DynValue.FromObject(scriptToUse, co);
        return DynValue.NewYieldReq(new[] { dv });
    }


    /// <summary>
    /// Runs an action straight away and blocks Lua through BlockBool until it finishes; the result
    /// is true only when the action ran.
    /// </summary>
    public DynValue executeImmediate(BattleUnitLua caster, string actionId, List<BattleUnitLua> targets, Table battleVars = null)
    {
        return BlockBool(done => ExecuteImmediateCoroutine(caster, actionId, targets, battleVars, done), true);
    }

    /// <summary>
    /// Order matters: build a temporary instance marked immediate, set targets and variables, let
    /// modifyTargets change the targets, precharge, execute, then run onActionExecuted and the ally
    /// hooks. Null casters and unknown ids finish with false.
    /// </summary>
    private IEnumerator ExecuteImmediateCoroutine(BattleUnitLua caster, string actionId, List<BattleUnitLua> targets, Table battleVars, Action<bool> onFinish)
    {
        if (caster == null)
        {
            onFinish(false);
            yield break;
        }

        ActionHeader action = GameDatabase.Instance.GetAction(actionId);
        if (action == null)
        {
            Debug.LogError($"[Lua] executeImmediate: unknown action '{actionId}'");
            onFinish(false);
            yield break;
        }

        var instance = ActionInstance.FromTemporaryAbility(action, caster.Source);
        instance.IsImmediate = true;

        if (targets != null)
        {
            // A null list leaves the targets set by FromTemporaryAbility.
            instance.SetTargets(targets.Select(t => t.Source).ToList());
        }

        if (battleVars != null)
        {
            foreach (var pair in battleVars.Pairs)
            {
                string name = pair.Key.CastToString();
                DynValue value = pair.Value;
                instance.battleVariables[name] = value;
            }
        }

        // Targets are rewrapped by side for the modifyTargets hook, which fills modifiedTargets;
        // an empty list keeps the original targets.
        if (instance.targets != null && instance.targets.Count > 0)
        {
            List<BattleUnitLua> wrappedTargets = instance.targets.Select(t =>
            {
                if (!t.IsEnemy)
                    return new BattlePlayerLua((BattlePlayer)t);
                else
                    return (BattleUnitLua)new BattleEnemyLua((BattleEnemy)t);
            }).ToList();

            List<BattleUnitLua> modifiedTargets = new List<BattleUnitLua>();
            yield return LuaHookDispatcher.Run("modifyTargets", caster.Source, wrappedTargets, instance, modifiedTargets);
            if (modifiedTargets.Count > 0)
            {
                instance.SetTargets(modifiedTargets.Select(x => x.Source).ToList());
            }
        }

        // Precharge runs before execution, even though the action skips charging.
        yield return BattleController.Instance.PrechargeAction(instance);

        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(instance);

        yield return LuaHookDispatcher.Run("onActionExecuted", instance);

        // Only player casters notify allies: each other living player gets onAllyAction in
        // playerUnits order.
        if (!instance.caster.IsEnemy)
        {
            BattlePlayer bp = (BattlePlayer)instance.caster;
            foreach (var otherPlayer in BattleController.Instance.playerUnits)
            {
                if (otherPlayer != bp && otherPlayer.IsAlive())
                {
                    yield return LuaHookDispatcher.Run("onAllyAction", otherPlayer, bp, instance);
                }
            }
        }

        onFinish(true);
    }
}
