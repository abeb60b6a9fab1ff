using System.Linq;
using MoonSharp.Interpreter;

/// <summary>
/// Lua view of a unit in battle; the base of the player and enemy wrappers. Wrappers are made
/// fresh for each call, so scripts compare units with isSameUnit, not ==.
/// </summary>
[MoonSharpUserData]
public class BattleUnitLua : ExpeditionLua
{
    public readonly BattleUnit Source;

    public BattleUnitLua(BattleUnit unit)
    {
        Source = unit;
    }

    /// <summary>The wrapper for the unit's side (player or enemy), or null for no unit.</summary>
    public static BattleUnitLua For(BattleUnit unit)
    {
        switch (unit)
        {
            case null: return null;
            case BattlePlayer player: return new BattlePlayerLua(player);
            case BattleEnemy enemy: return new BattleEnemyLua(enemy);
            default: return new BattleUnitLua(unit);
        }
    }

    public bool isAlive => Source.IsAlive();

    public bool isEnemy => Source.IsEnemy;

    public virtual bool isDefending() => Source.IsDefending;

    public bool isSameUnit(BattleUnitLua other) => other != null && other.Source == Source;

    public float getHP() => Source.CurrHP;

    /// <summary>Current HP as a share of max HP, 0 to 1; 0 when max HP is 0.</summary>
    public float getHPPercent() => Source.MaxHP > 0 ? Source.CurrHP / Source.MaxHP : 0f;

    public float getFinalStat(string stat) => Source.GetFinalStat(stat);

    public bool hasStatus(string statusId) => Source.member.HasStatus(statusId);

    /// <summary>An active passive of that id, or a party member's personality of that id.</summary>
    public bool hasPassive(string passiveId)
    {
        if (Source.member.GetAllActivePassives().Any(p => p.passiveId == passiveId)) return true;
        return Source.member is PartyMember pm && pm.HasPersonality(passiveId);
    }

    /// <summary>Heals up to max HP; healing a fallen unit back above 0 revives it.</summary>
    public void heal(int amount) => Source.Heal(amount);

    /// <summary>The equipped main-hand item of a party member, or nil.</summary>
    public DynValue getMainhand() => Source.member is PartyMember pm ? new PartyMemberLua(pm).getMainhand() : DynValue.Nil;

    /// <summary>
    /// The rules script's hit roll (core.hitCheck(attacker, target)); without that rule every hit
    /// lands.
    /// </summary>
    public bool HitCheck(BattleUnitLua target)
    {
        // Lua rule called by name: core.hitCheck(attacker, target) -> bool
        DynValue result = LuaEnvironment.CallCore("hitCheck", this, target);
        return result.IsNil() || result.CastToBool();
    }

    public DynValue GetUnitBattleVar(string key) =>
        Source.member.battleVariables.TryGetValue(key, out var value) ? value : DynValue.Nil;

    public void SetUnitBattleVar(string key, DynValue value) => Source.member.battleVariables[key] = value;
}
