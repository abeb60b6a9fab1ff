using System.Collections.Generic;
using MoonSharp.Interpreter;

// The Lua-facing context for consuming an item outside battle. It runs in the
// item's script env (falling back to the core script), has no battle context,
// and exposes get* accessors for the sole recipient.
[MoonSharpUserData]
public class FieldItemContextLua : ExpeditionLua
{
    private readonly PartyMember target;
    private readonly ConsumableHeader header;

    public FieldItemContextLua(
        ConsumableHeader header,
        PartyMember target)
    {
        this.header = header;
        this.target = target;
        // With no header and no LuaEnvironment, script stays null.
        script = header?.Script ?? LuaEnvironment.Instance?.CoreScript;
    }

    // The caster is the recipient itself.
    public PartyMemberLua getCaster() => target == null ? null : new PartyMemberLua(target);

    /// <summary>
    /// In field use the first target and the caster are the same single recipient.
    /// </summary>
    public PartyMemberLua getFirstTarget() => getCaster();

    // The single recipient as a collection of zero or one element.
    public List<ExpeditionLua> getTargets()
    {
        // A new list each call, holding at most one element; empty when there is no recipient.
        var list = new List<ExpeditionLua>();
        if (target != null) list.Add(new PartyMemberLua(target));
        return list;
    }

    public string getItemId() => header?.Json?.GetScopedId();

}
