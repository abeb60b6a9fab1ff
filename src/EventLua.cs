using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

// Lua-facing wrapper around an authored event. Thin by design: it carries the
// header's authored id and the event's script, exposes the expedition
// counters, and presents choices on the active event screen, blocking the
// script via BlockAndReturn until the player answers.
[MoonSharpUserData]
public class EventLua : ExpeditionLua
{
    /// <summary>
    /// Copied from the header at construction; changing the header afterwards does not change this
    /// id.
    /// </summary>
    public string id { get; }

    /// <summary>
    /// The screen this event is being presented on. Only the presentation
    /// calls below need it; the script-facing counters never touch the screen.
    /// Hidden from Lua.
    /// </summary>
    [MoonSharpHidden]
    public EventScreenController Controller { get; set; }

    public EventLua(EventHeader header)
    {
        id = header.Id;
        // Scripts run against the header's script, so DynValues built here belong to that
        // environment.
        script = header.Script;
    }

    /// <summary>
    /// With no expedition running, every counter reads as 0 and writes are dropped.
    /// </summary>
    public int GetCounter(string key)
        => ExpeditionState.Instance != null ? ExpeditionState.Instance.GetCounter(key) : 0;

    public void SetCounter(string key, int value)
        => ExpeditionState.Instance?.SetCounter(key, value);

    public void AddCounter(string key, int amount)
        => ExpeditionState.Instance?.AddCounter(key, amount);

    /// <summary>
    /// False both when no expedition is running and when the counter could not be consumed.
    /// </summary>
    public bool TryConsumeCounter(string key)
        => ExpeditionState.Instance != null && ExpeditionState.Instance.TryConsumeCounter(key);

    /// <summary>
    /// Presentation of a result produced by this event's own resolution (e.g.
    /// YES/NO success/failure copy). Blocks until the player acknowledges.
    /// </summary>
    public DynValue ShowResultText(string text)
    {
        // Without a screen the script is not blocked and sees true, as if the player had
        // acknowledged.
        if (Controller == null)
        {
            Debug.LogWarning("[EventLua] ShowResultText called with no active event screen; ignoring.");
            return DynValue.NewBoolean(true);
        }

        // Returns a resume token rather than a value; the script waits until the screen calls
        // done.
        return BlockBool(done => Controller.ShowResultTextRoutine(text, done));
    }

    /// <summary>
    /// Present a generic election and block until the player resolves it.
    /// Returns the 1-indexed choice, matching Lua conventions.
    /// </summary>
    public DynValue ChooseOption(string prompt, Table labels)
    {
        var optionLabels = new List<string>();
        if (labels != null)
        {
            // Iterates Values, so non-sequence keys also become labels and their order follows the
            // table's enumeration.
            foreach (var v in labels.Values)
            {
                optionLabels.Add(v.CastToString());
            }
        }

        // The fallback answer is 1, the first option, so scripts can never get an out-of-range
        // index back.
        if (Controller == null || optionLabels.Count == 0)
        {
            Debug.LogWarning("[EventLua] ChooseOption called with no active event screen or no labels; ignoring.");
            return DynValue.NewNumber(1);
        }

        // The screen reports a 0-based index; adding 1 makes choice 0 come back to Lua as 1.
        return BlockAndReturn<int>(
            done => Controller.PresentChoiceRoutine(prompt, optionLabels, done),
            i => DynValue.NewNumber(i + 1));
    }

    /// <summary>
    /// Present the lightweight choice dialog with one entry per unit and block
    /// until the player resolves it. Returns the chosen {@code PartyMemberLua},
    /// or a nil DynValue when no unit was chosen — the caller branches on nil
    /// rather than on an index.
    /// </summary>
    public DynValue ChooseUnit(string prompt, Table units)
    {
        var members = new List<PartyMemberLua>();
        var labels = new List<string>();
        if (units != null)
        {
            foreach (var v in units.Values)
            {
                // Anything that is not a PartyMemberLua is skipped, so labels and members stay
                // index-aligned.
                if (v.ToObject() is PartyMemberLua pml)
                {
                    members.Add(pml);
                    labels.Add(pml.getName());
                }
            }
        }

        // Unlike ChooseOption, the fallback here is nil, so scripts must handle nil even without a
        // player cancel.
        if (Controller == null || members.Count == 0)
        {
            Debug.LogWarning("[EventLua] ChooseUnit called with no active event screen or no units; ignoring.");
            return DynValue.Nil;
        }

        return BlockAndReturn<int>(
            done => Controller.PresentChoiceRoutine(prompt, labels, done),
            i => i >= 0 && i < members.Count
                ? DynValue.FromObject(script, members[i])
                : DynValue.Nil);
    }

    /// <summary>
    /// Present the icon + description dialog, one entry per item id in
    /// <paramref name="itemIds"/>, and block until the player resolves it.
    /// Labels, icons and descriptions are read from the <see cref="ItemJson"/>;
    /// descriptions reuse <see cref="ShopItemTooltipHelper.BuildModifierText"/>
    /// so there is one source of truth for item effect text. Returns the
    /// 1-indexed choice, matching Lua conventions.
    /// </summary>
    public DynValue ChooseItem(string prompt, Table itemIds)
    {
        var entries = new List<EventScreenController.ChoiceEntryData>();
        if (itemIds != null)
        {
            foreach (var v in itemIds.Values)
            {
                string id = v.CastToString();
                // Empty or nil ids are dropped rather than shown as blank entries.
                if (string.IsNullOrEmpty(id)) continue;

                ItemJson json = GameDatabase.Instance != null
                    ? GameDatabase.Instance.Get<ItemJson>(id)
                    : null;

                // An id missing from the database still gets an entry, labelled with the raw id
                // and with no icon or description.
                entries.Add(new EventScreenController.ChoiceEntryData
                {
                    Label = (json != null ? json.displayName : null) ?? id,
                    IconId = json != null ? json.iconId : null,
                    Description = json != null
                        ? ShopItemTooltipHelper.BuildModifierText(json)
                        : null,
                });
            }
        }

        if (Controller == null || entries.Count == 0)
        {
            Debug.LogWarning("[EventLua] ChooseItem called with no active event screen or no items; ignoring.");
            // The fallback 1 refers to the first entry that survived filtering, not necessarily
            // the first id passed in.
            return DynValue.NewNumber(1);
        }

        return BlockAndReturn<int>(
            done => Controller.PresentDetailedChoiceRoutine(prompt, entries, done),
            i => DynValue.NewNumber(i + 1));
    }

    /// <summary>
    /// Present the stat-allocation pane over the running event for
    /// {@code unit} and block until the player closes it.
    /// </summary>
    public DynValue OpenStatAllocation(PartyMemberLua unit)
    {
        // Both a null wrapper and a wrapper with no party member count as no unit.
        if (Controller == null || unit?.partyMember == null)
        {
            Debug.LogWarning("[EventLua] OpenStatAllocation called with no active event screen or no unit; ignoring.");
            return DynValue.NewBoolean(true);
        }

        return BlockBool(done => Controller.OpenStatAllocationRoutine(unit.partyMember, done));
    }

    /// <summary>
    /// Open the running event screen's job-switch pane and block until the
    /// player closes it.
    /// </summary>
    public DynValue OpenJobSwitch()
    {
        if (Controller == null)
        {
            Debug.LogWarning("[EventLua] OpenJobSwitch called with no active event screen; ignoring.");
            return DynValue.NewBoolean(true);
        }

        return BlockBool(done => Controller.OpenJobSwitchRoutine(done));
    }

    /// <summary>
    /// Permanently remove a party member from the roster. Returns false (and
    /// removes nothing) when there is no unit or no expedition.
    /// </summary>
    public bool SacrificeUnit(PartyMemberLua unit)
    {
        // Otherwise the result is whatever RemovePartyMember reports, so false can also mean the
        // removal itself failed.
        if (unit?.partyMember == null || ExpeditionState.Instance == null)
        {
            return false;
        }

        return ExpeditionState.Instance.RemovePartyMember(unit.partyMember);
    }

    /// <summary>
    /// Bench a party member, preserving them for a later event to reclaim.
    /// Returns false when there is no unit or no expedition.
    /// </summary>
    public bool SacrificeUnitForReturn(PartyMemberLua unit)
    {
        if (unit?.partyMember == null || ExpeditionState.Instance == null)
        {
            return false;
        }

        return ExpeditionState.Instance.BenchMemberForReturn(unit.partyMember);
    }

    /// <summary>
    /// Reclaim a benched member. Returns nil when no reclaim was pending, so
    /// the caller can skip the reclaim event entirely.
    /// </summary>
    public DynValue ReclaimReturningMember()
    {
        // Nil covers both no running expedition and no pending reclaim.
        if (ExpeditionState.Instance == null
            || !ExpeditionState.Instance.TryReclaimReturningMember(out PartyMember reclaimed))
        {
            return DynValue.Nil;
        }

        // A fresh wrapper each time, so scripts should compare units with isSameUnit rather than
        // by reference.
        return DynValue.FromObject(script, new PartyMemberLua(reclaimed));
    }

    /// <summary>
    /// Admit a member back into the roster. Returns false (and adds nothing)
    /// when there is no unit or no expedition, true otherwise.
    /// </summary>
    public bool RejoinParty(PartyMemberLua unit)
    {
        if (unit?.partyMember == null || ExpeditionState.Instance == null)
        {
            return false;
        }

        // Reports true whenever the call is made; RejoinPartyMember's own outcome is not checked.
        ExpeditionState.Instance.RejoinPartyMember(unit.partyMember);
        return true;
    }

}
