/*
 * Exposes an enemy's battle unit to Lua, wrapped once at construction, and passes hook
 * registration on to the enemy member behind it.
 */
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.UI;

[MoonSharpUserData]
public class EnemyBehaviorLua : BattleLua
{
    private readonly BattleUnitLua self;

    public EnemyBehaviorLua(BattleUnit selfUnit)
    {
        self = BattleUnitLua.For(selfUnit);
    }

    public BattleUnitLua getSelf() => self;

    public void registerHook(string hookName)
    {
        // If the unit's source is not a BattleEnemy, nothing is registered and no error is raised.
        if (self.Source is BattleEnemy enemy)
        {
            enemy.enemyMember.RegisterLuaHook(hookName);
        }
    }
}
