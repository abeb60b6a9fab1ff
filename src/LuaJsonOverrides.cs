using MoonSharp.Interpreter;

/// <summary>
/// Text a scripted asset may compute instead of its card's: a Lua table that defines
/// getDescription or getTargetTooltip is asked with the live context (action, status, passive), so
/// the text can show current numbers.
/// </summary>
public static class LuaJsonOverrides
{
    /// <summary>
    /// The script's description when it returns a non-empty string, else the card's description;
    /// null without a header.
    /// </summary>
    public static string GetDescription<T>(BaseHeader<T> header, BattleLua context) where T : BaseJson
    {
        if (header == null) return null;
        string scripted = CallText(header, "getDescription", context);
        return string.IsNullOrEmpty(scripted) ? header.Json.description : scripted;
    }

    /// <summary>
    /// Extra line shown while picking targets; only scripts supply one, null otherwise.
    /// </summary>
    public static string GetTargetTooltip<T>(BaseHeader<T> header, BattleLua context) where T : BaseJson
    {
        return header == null ? null : CallText(header, "getTargetTooltip", context);
    }

    private static string CallText<T>(BaseHeader<T> header, string hookName, BattleLua context) where T : BaseJson
    {
        DynValue fn = header.Table.Get(hookName);
        if (fn.Type != DataType.Function) return null;
        DynValue result = header.Script.Call(fn, DynValue.FromObject(header.Script, context));
        return result.Type == DataType.String ? result.String : null;
    }
}
