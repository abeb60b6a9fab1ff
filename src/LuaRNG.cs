/*
 * Gives Lua scripts access to ExpeditionRNG. Hit, crit and nextInt rolls each pass a distinct
 * RNGType, while chance and nextFloat use the overloads that take no type.
 */
using MoonSharp.Interpreter;

[MoonSharpUserData]
public class LuaRNG
{
    public bool chance(float prob) => ExpeditionRNG.Chance(prob);
    public bool chanceHit(float prob) => ExpeditionRNG.Chance(ExpeditionRNG.RNGType.CombatHit, prob);
    public bool chanceCrit(float prob) => ExpeditionRNG.Chance(ExpeditionRNG.RNGType.CombatCrit, prob);
    public float nextFloat() => ExpeditionRNG.NextFloat();
    public int nextInt(int min, int max) => ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.General, min, max);
}
