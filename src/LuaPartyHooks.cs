using System.Collections;
using MoonSharp.Interpreter;

/// <summary>
/// Party events outside battle, answered by the rules script (core).
/// </summary>
public static class LuaPartyHooks
{
    /// <summary>A member joined the party.</summary>
    // Lua hook called by name: core.onRecruit(member)
    public static IEnumerator OnRecruit(PartyMember member) => RunCore("onRecruit", member);

    /// <summary>A member gained a job.</summary>
    // Lua hook called by name: core.onJobUnlock(member, jobId)
    public static IEnumerator OnJobUnlock(PartyMember member, string jobId) => RunCore("onJobUnlock", member, jobId);

    private static IEnumerator RunCore(string hook, params object[] args)
    {
        DynValue fn = LuaEnvironment.CoreFunction(hook);
        if (fn.Type != DataType.Function) yield break;
        yield return LuaEnvironment.Run(fn, LuaEnvironment.Instance.CoreScript, null, args);
    }
}
