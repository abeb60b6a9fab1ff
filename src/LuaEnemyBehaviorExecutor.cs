using System;
using System.Collections;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Runs an enemy's behaviour script: onLoad(behavior) when it enters the battle (where it registers
/// its hooks), onBattleStart(behavior) once the fight begins, and onTurn(behavior) when it acts,
/// choosing and starting its action through the behaviour's battle helpers.
/// </summary>
public class LuaEnemyBehaviorExecutor : MonoBehaviour
{
    public static LuaEnemyBehaviorExecutor Instance { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>Starts a behaviour coroutine without waiting for it.</summary>
    public void Run(IEnumerator routine)
    {
        StartCoroutine(routine);
    }

    // Lua hook called by name on the enemy's table: onLoad(behavior)
    public IEnumerator RunOnLoad(BattleEnemy enemy) => RunHook(enemy, "onLoad");

    // Lua hook called by name on the enemy's table: onBattleStart(behavior)
    public IEnumerator RunOnBattleStart(BattleEnemy enemy) => RunHook(enemy, "onBattleStart");

    /// <summary>The enemy's turn: onTurn(behavior), then onDone.</summary>
    // Lua hook called by name on the enemy's table: onTurn(behavior)
    public IEnumerator ExecuteAI(BattleUnit unit, Action onDone)
    {
        if (unit is BattleEnemy enemy)
            yield return RunHook(enemy, "onTurn");
        onDone?.Invoke();
    }

    /// <summary>Does nothing when the enemy's table lacks the hook.</summary>
    private static IEnumerator RunHook(BattleEnemy enemy, string hook)
    {
        DynValue fn = enemy.enemyMember.GetHookFunction(hook);
        if (fn == null || fn.Type != DataType.Function) yield break;
        var script = enemy.enemyMember.enemyHeader.Script;
        var behavior = new EnemyBehaviorLua(enemy) { script = script };
        yield return LuaExecutor.Instance.RunLua(fn, script, null, null, DynValue.FromObject(script, behavior));
    }
}
