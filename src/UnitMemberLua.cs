using System;
using MoonSharp.Interpreter;

/// <summary>
/// Lua view of a member outside battle (or of any member when no battle unit is at hand): stats,
/// HP/MP and statuses. Passives add their field modifiers through it from applyFieldModifiers.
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

    public bool isEnemy() => member.IsEnemy();

    /// <summary>A party member's level; enemies have no level and read 0.</summary>
    public int getLevel() => member is PartyMember pm ? pm.Level : 0;

    /// <summary>A party member's current job level; 0 without a job.</summary>
    public int getJobLevel() => member is PartyMember pm && pm.currentJob != null ? pm.currentJob.jobLevel : 0;

    public float getBaseStat(string stat) => member.GetBaseStat(stat);

    public float getFinalStat(string stat) => member.GetFinalStat(stat);

    public float getHP() => member.CurrHP;

    public float getMP() => member.CurrMP;

    public float getMaxHP() => member.GetFinalStat("maxhp");

    public float getMaxMP() => member.GetFinalStat("maxmp");

    /// <summary>Sets current HP, kept within 0 and the final max HP.</summary>
    public void setHP(float value) => member.CurrHP = Math.Clamp(value, 0f, member.GetFinalStat("maxhp"));

    public void setMP(float value) => member.CurrMP = Math.Clamp(value, 0f, member.GetFinalStat("maxmp"));

    public bool hasStatus(string statusId) => member.HasStatus(statusId);

    /// <summary>
    /// Adds a field modifier ("flat", "percent" or "multiplier"); called from a passive's
    /// applyFieldModifiers, since field modifiers are rebuilt on every stat recalculation. An
    /// unknown type name is ignored.
    /// </summary>
    public void addFieldModifier(string stat, float value, string type = "flat")
    {
        if (!Enum.TryParse(type, true, out StatModifierType modifierType)) return;
        member.fieldModifiers.Add(new StatModifier(stat, value, modifierType, "lua"));
    }
}
