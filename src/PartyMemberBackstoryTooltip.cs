/*
 * Supplies a party member's backstory as tooltip text, with a placeholder when there is no member
 * or no backstory.
 */
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using TMPro;

public class PartyMemberBackstoryTooltip : PartyMemberTooltipBase
{
    protected override string GetTooltipText()
    {
        return entry?.partyMember?.Backstory ?? "(No backstory)";
    }
}
