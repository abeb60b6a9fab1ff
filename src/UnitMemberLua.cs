using System;
using MoonSharp.Interpreter;

/// <summary>
/// Lua view of a member outside battle (or of any member when no battle unit is at hand): stats,
/// HP and statuses.
/// </summary>
[MoonSharpUserData]
public class UnitMemberLua : ExpeditionLua
{
    public readonly BaseMember member;

    public UnitMemberLua(BaseMember member)
    {
        this.member = member;
    }

    public string getName() => member.Name;

    /// <summary>A party member's level; enemies have no level and read 0.</summary>
    public int getLevel() => member is PartyMember pm ? pm.Level : 0;

    public float getBaseStat(string stat) => member.GetBaseStat(stat);

    public float getFinalStat(string stat) => member.GetFinalStat(stat);

    public float getHP() => member.CurrHP;

    /// <summary>Sets current HP, kept within 0 and the final max HP.</summary>
    public void setHP(float value) => member.CurrHP = Math.Clamp(value, 0f, member.GetFinalStat("maxhp"));

    public bool hasStatus(string statusId) => member.HasStatus(statusId);
}
