/*
 * A Lua userdata type that adds nothing beyond what it inherits from BattleLua.
 */
using MoonSharp.Interpreter;

[MoonSharpUserData]
public class FormationLua : BattleLua
{
}
