/*
 * Wraps an ActionInstance for Lua scripts. The constructor turns the caster, the owning member and
 * each target into Lua-facing wrappers, picking the enemy or player wrapper from each unit's
 * IsEnemy flag. Getters answer from those wrappers or straight from the instance, and setters
 * write variables and a targeting override back onto the instance. When the first target is dead,
 * target queries switch to a random living unit on the same side, unless the targeting rule admits
 * dead units.
 */
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

[MoonSharpUserData]
public class ActionLua : BattleLua {
public readonly BattleUnitLua caster;
public readonly UnitMemberLua casterMember;
private readonly List<BattleUnitLua> targets;
public readonly ActionInstance instance;

internal override string LogSource => instance?.GetDisplayName();

public ActionLua(ActionInstance actionInstance) {
instance = actionInstance;
// Null when the action has no OnExecute or it holds no function.
script = actionInstance.OnExecute?.Function?.OwnerScript;
if (actionInstance.caster != null) {
caster = actionInstance.caster.IsEnemy ? (BattleUnitLua)new BattleEnemyLua((BattleEnemy)actionInstance.caster) : new BattlePlayerLua((BattlePlayer)actionInstance.caster);
}
if (actionInstance.Owner != null) {
casterMember = actionInstance.Owner.IsEnemy() ? (UnitMemberLua)new EnemyMemberLua(actionInstance.Owner) : new PartyMemberLua(actionInstance.Owner);
}
// The wrappers are built once here, so units added to or removed from instance.targets later are
// not seen by this object.
targets = actionInstance.targets.Select(unit => unit.IsEnemy ? (BattleUnitLua)new BattleEnemyLua((BattleEnemy)unit) : new BattlePlayerLua((BattlePlayer)unit)).ToList();
}

public string getId() => instance.Id;

public float getChargeTime() => LuaCombatRules.GetChargeTime(instance);

public float getBaseChargeTime() => LuaCombatRules.GetBaseChargeTime(instance);

/// <summary>
/// Chains passive hooks in a fixed order: ModifyPower, then the charged hook if the charge time is
/// above zero or else the instant hook, then ModifyHitPower. A null or empty hitType counts as
/// "physical", and "TRUE" lowercases to "true", which returns basePower untouched; any other hit
/// type goes through the same chain.
/// </summary>
public float getTooltipModifiedPower(float basePower, string hitType = "physical") {
if (instance?.caster == null)
return basePower;
var normalizedHitType = string.IsNullOrEmpty(hitType) ? "physical" : hitType.ToLowerInvariant();
if (normalizedHitType == "true")
return basePower;
var tt = LuaPassiveHooks.ModifyPower(instance.caster, basePower);
if (LuaCombatRules.GetChargeTime(instance) > 0f)
tt = LuaPassiveHooks.ModifyChargedPower(instance.caster, tt);
else
tt = LuaPassiveHooks.ModifyInstantPower(instance.caster, tt);
tt = LuaPassiveHooks.ModifyHitPower(instance.caster, tt);
return tt;
}

/// <summary>
/// Prefers the battle-unit wrapper and falls back to the member wrapper; returns null if the
/// constructor set neither.
/// </summary>
public ExpeditionLua getCaster() => caster != null ? caster : casterMember;

/// <summary>
/// Uses the battle caster's flag when there is one, otherwise the owner's; false when neither
/// exists.
/// </summary>
public bool isEnemy {
get {
if (this.instance.caster != null)
return this.instance.caster.IsEnemy;
return this.instance.Owner != null && this.instance.Owner.IsEnemy();
}
}

public DynValue getMainhand() {
if (caster != null)
return caster.getMainhand();
// Only party members give a mainhand here, so an enemy member with no battle unit yields Nil.
var battlePlayerLua = casterMember as PartyMemberLua;
if (battlePlayerLua != null)
return battlePlayerLua.getMainhand();
return DynValue.Nil;
}

public BattleUnitLua getFirstTarget() {
	var firstTarget = targets.FirstOrDefault();
	if (firstTarget != null && !firstTarget.isAlive)
	{
		// Under the four including-dead rules a dead first target is returned as is.
		if (instance.Targeting != TargetingRule.AllyIncludingDead &&
			instance.Targeting != TargetingRule.AlliesIncludingDead &&
			instance.Targeting != TargetingRule.OptionalIncludingDead &&
			instance.Targeting != TargetingRule.OtherIncludingDeadAllies)
		{
			// Picks a random living unit on the dead target's side using the combat RNG; null if
			// that side has nobody alive.
			var aliveTargets = firstTarget.isEnemy ? GetLivingEnemies() : GetLivingBattlePlayers();
			if (aliveTargets.Count > 0)
				return aliveTargets[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, aliveTargets.Count)];
			return null;
		}
	}
return firstTarget;
}

public List<BattleUnitLua> getChosenTargets() {
// The same four rules that let getFirstTarget keep a dead target.
bool includeAll = instance.Targeting == TargetingRule.AllyIncludingDead || instance.Targeting == TargetingRule.AlliesIncludingDead || instance.Targeting == TargetingRule.OptionalIncludingDead || instance.Targeting == TargetingRule.OtherIncludingDeadAllies;

if (targets.Count == 1) {
// With one target, a dead one may come back as a different, living unit through getFirstTarget.
var singleTarget = includeAll ? targets.FirstOrDefault() : getFirstTarget();
return singleTarget == null ? new List<BattleUnitLua>() : new List<BattleUnitLua>{singleTarget};
}

// With zero or several targets, dead units are dropped unless includeAll, while null entries pass
// the filter; the result is then reordered.
return OrderTargetsRightToLeftTopToBottom(includeAll ? new List<BattleUnitLua>(targets) : targets.Where(t => t == null || t.isAlive).ToList());
}

/// <summary>
/// A copy, so changing it leaves the stored targets unchanged.
/// </summary>
public List<BattleUnitLua> getTargets() => new List<BattleUnitLua>(targets);

public void SetActionBattleVar(string key, DynValue value) => instance.battleVariables[key] = value;

/// <summary>
/// A missing key gives Nil instead of throwing.
/// </summary>
public DynValue GetActionBattleVar(string key) => instance.battleVariables.TryGetValue(key, out var value) ? value : DynValue.Nil;

public void SetActionPersistentVar(string key, DynValue value) => instance.persistentVariables[key] = value;

public DynValue GetActionPersistentVar(string key) => instance.persistentVariables.TryGetValue(key, out var value) ? value : DynValue.Nil;

public string getType() {
// Abilities report their header's Type in lower case; every other source reports "consumable".
if (instance.IsAbility)
return ((ActionHeader)instance.Source).Type.ToString().ToLowerInvariant();
return "consumable";
}

public string getCostType() => instance.CostType().ToString().ToLowerInvariant();

public string getTargeting() => instance.Targeting.ToString();

public void setTargeting(string rule) {
// Case-insensitive parse; a name that matches no TargetingRule is ignored and the override stays
// as it was.
if (System.Enum.TryParse<TargetingRule>(rule, true, out var parsed))
instance.TargetingOverride = parsed;
}

public int getCooldown() => instance.Cooldown;

public bool getOncePerBattle() => instance.OncePerBattle;
}
