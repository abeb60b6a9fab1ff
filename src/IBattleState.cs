/*
 * Read-only view of battle progress: the acting unit and action, turn and action flags, both
 * sides' unit lists, the ready and charge queues, and MoonSharp Lua values keyed by name.
 */
using MoonSharp.Interpreter;
using System.Collections.Generic;

public interface IBattleState
{
    
    BattleUnit currentUnit { get; }
    ActionInstance currentAction { get; }
    bool IsTargetSelecting {get;}
    bool isTakingTurn { get; }
    bool isActionInProgress { get; }
    bool isEndingTurn { get; }
    bool battleInProgress { get; }

    List<BattlePlayer> playerUnits { get; }
    List<BattleEnemy> enemyUnits { get; }
    IReadOnlyList<BattleUnit> Roster { get; } // player party + enemies
    Queue<BattleUnit> readyQueue { get; }
    Queue<ActionInstance> chargeQueue { get; }

    Dictionary<string, DynValue> BattleVariables { get; }
}
