using System.Collections;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Executes actions in battle: runs the action's onExecute(action) in its own script, waiting for
/// everything the script waits on (hits, heals, statuses).
/// </summary>
public class LuaActionExecutor : MonoBehaviour
{
    public static LuaActionExecutor Instance { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>An action without onExecute is logged and does nothing.</summary>
    public IEnumerator ExecuteActionCoroutine(ActionInstance action)
    {
        DynValue fn = action.OnExecute;
        if (fn == null || fn.Type != DataType.Function)
        {
            Debug.LogError($"[LuaActionExecutor] {action.GetDisplayName()} has no onExecute");
            yield break;
        }
        var script = fn.Function.OwnerScript;
        yield return LuaExecutor.Instance.RunLua(fn, script, null, null, DynValue.FromObject(script, new ActionLua(action)));
    }
}
