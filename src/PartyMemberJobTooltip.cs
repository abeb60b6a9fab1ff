/*
 * Supplies the current job's header description as tooltip text, with a placeholder when any link
 * in that chain is null.
 */
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using TMPro;

public class PartyMemberJobTooltip : PartyMemberTooltipBase
{
    protected override string GetTooltipText()
    {
        return entry?.partyMember?.currentJob?.GetHeader()?.description ?? "(No job description)";
    }
}
