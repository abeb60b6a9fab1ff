using MoonSharp.Interpreter;
using System.Linq;

[MoonSharpUserData]
public class PassiveLua : BattleLua
{
    private readonly PassiveInstance instance;

    public PassiveLua(PassiveInstance passiveInstance)
    {
        instance = passiveInstance;
        // Scripts share the passive header's environment.
        script = passiveInstance.GetHeader().Script;
    }
    
    internal override string LogSource
    {
        get
        {
            var header = instance.GetHeader()?.Json;
            // Hidden passives give a null source, keeping their name out of the battle log.
            return header == null || header.hidden ? null : header.displayName;
        }
    }

    public void SetPassiveBattleVar(string key, DynValue value)
    {
        instance.battleVariables[key] = value;
    }

    public DynValue GetPassiveBattleVar(string key)
    {
        // A missing key reads as nil instead of throwing.
        return instance.battleVariables.TryGetValue(key, out var value) ? value : DynValue.Nil;
    }

    public void SetPassivePersistentVar(string key, DynValue value)
    {
        instance.persistentVariables[key] = value;
    }

    public DynValue GetPassivePersistentVar(string key)
    {
        return instance.persistentVariables.TryGetValue(key, out var value) ? value : DynValue.Nil;
    }

    public void registerHook(string hookName)
    {
        instance.RegisterLuaHook(hookName);
    }

    /// <summary>
    /// The battle unit that owns this passive instance, or nil when there is
    /// no owner, no battle, or the owner is not among the battle's units.
    /// </summary>
    public BattleUnitLua getOwner()
    {
        var owner = instance.Owner;
        if (owner == null || BattleController.Instance == null) return null;
        // Player units are checked before enemies; the first unit whose member is the owner wins.
        var unit = BattleController.Instance.playerUnits.Cast<BattleUnit>()
            .Concat(BattleController.Instance.enemyUnits)
            .FirstOrDefault(u => u.member == owner);
        return unit == null ? null : new BattleUnitLua(unit);
    }

    /// <summary>Expedition flow: the owner as a PartyMemberLua when it's a party member, nil otherwise.</summary>
    public PartyMemberLua getMember() => instance.Owner is PartyMember pm ? new PartyMemberLua(pm) : null;

    /// <summary>The owning caster as the owner-agnostic Lua userdata — the battle unit when in battle, otherwise the party member.</summary>
    public ExpeditionLua getCaster() => getOwner() ?? (ExpeditionLua)getMember();

}
