/*
 * Lets MoonSharp Lua scripts query a battle player, adding its defending state to the unit
 * wrapper.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using MoonSharp.Interpreter;

[MoonSharpUserData]
// Battle Player Lua Wrapper
public class BattlePlayerLua : BattleUnitLua
{
    private BattlePlayer player;
    /// <summary>
    /// Reads the wrapped player's flag again on each call.
    /// </summary>
    public override bool isDefending() { return player.IsDefending; }
    public BattlePlayerLua(BattlePlayer _player) : base(_player)
    {
        player = _player;
    }
}
