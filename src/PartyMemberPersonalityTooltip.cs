/*
 * Builds the personality tooltip by wrapping a new PassiveInstance that carries the personality
 * header's Id in a PassiveLua. It passes that wrapper and the header to
 * LuaJsonOverrides.GetDescription<PassiveJson>. With no member or no personality, both the header
 * and passiveId are null.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using TMPro;
using MoonSharp.Interpreter;
using Newtonsoft.Json.Linq;

public class PartyMemberPersonalityTooltip : PartyMemberTooltipBase
{
    protected override string GetTooltipText()
    {
        PassiveInstance passive = new PassiveInstance();
        PassiveHeader header = entry?.partyMember?.Personality?.GetHeader();
        passive.passiveId = header?.Id;
        return LuaJsonOverrides.GetDescription<PassiveJson>(header, new PassiveLua(passive));
    }
}
