using System.Collections;
using MoonSharp.Interpreter;

/// <summary>
/// Runs a field room object's Lua hooks (onInteract, onPlayerCollide, ...), looked up in the table of
/// the entry its id names (the formation for a walking formation, else the field object) and
/// called as fn(object).
/// </summary>
public static class LuaRoomObjectHooks
{
    /// <summary>Ends at once when the object's table has no such hook.</summary>
    public static IEnumerator RunHookCoroutine(RoomObjectInstance roomObject, string hookName)
    {
        Table table;
        Script script;
        if (roomObject.isFormation)
        {
            var formation = GameDatabase.Instance.GetFormation(roomObject.id);
            table = formation?.Table;
            script = formation?.Script;
        }
        else
        {
            var fieldObject = GameDatabase.Instance.GetFieldObject(roomObject.id);
            table = fieldObject?.Table;
            script = fieldObject?.Script;
        }

        DynValue fn = table?.Get(hookName);
        if (fn == null || fn.Type != DataType.Function) yield break;
        yield return LuaEnvironment.Run(fn, script, null, new RoomObjectLua(roomObject));
    }
}
