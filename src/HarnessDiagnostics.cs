using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Plain-text pictures of the game for the harness log: what is loaded and who has the cursor, a
/// battle's units and turn state, and a branch of the scene hierarchy with where each rect sits.
/// </summary>
public static class HarnessDiagnostics
{
    /// <summary>Loaded scenes, the time scale, open menus and each navigator's hover.</summary>
    public static string Describe()
    {
        var text = new StringBuilder();
        text.Append("scenes ").Append(string.Join(",", Enumerable.Range(0, SceneManager.sceneCount)
            .Select(i => SceneManager.GetSceneAt(i).name)));
        text.Append(" (active ").Append(SceneManager.GetActiveScene().name).Append(')');
        text.Append($"; timeScale {Time.timeScale}; frame {Time.frameCount}");
        text.Append("; field menu ").Append(HarnessFlows.FieldMenuOpen() ? "open" : "closed");
        text.Append("; field hover ").Append(HarnessFlows.HoverName());
        var battleHover = BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour;
        text.Append("; battle hover ").Append(battleHover != null ? battleHover.name : "nothing");
        if (BattleController.Instance != null) text.Append('\n').Append(DescribeBattle());
        return text.ToString();
    }

    /// <summary>The battle's turn state and every unit's HP, readiness, charge and statuses.</summary>
    public static string DescribeBattle()
    {
        var bc = BattleController.Instance;
        if (bc == null) return "no battle";
        var text = new StringBuilder();
        text.Append($"battle {(bc.battleInProgress ? "in progress" : "over")}, clock {bc.BattleClock:0.##}, ");
        text.Append($"acting {bc.currentUnit?.UnitName ?? "nobody"}, taking turn {bc.isTakingTurn}, ");
        text.Append($"action in progress {bc.isActionInProgress}, ending turn {bc.isEndingTurn}, ");
        text.Append($"targeting {bc.IsTargetSelecting}, paused {bc.IsPaused}");
        foreach (BattleUnit unit in bc.Roster)
        {
            text.Append($"\n  {(unit.IsEnemy ? "enemy" : "party")} {unit.UnitName}: hp {unit.CurrHP:0.#}/{unit.MaxHP:0.#}, ");
            text.Append($"rp {unit.Rp:0.##}, cp {unit.Cp:0.##}, charging {unit.PendingCharge?.Id ?? "nothing"}");
            var statuses = unit.member?.GetAllActiveStatuses().Select(s => s.Header.Id).ToList();
            if (statuses != null && statuses.Count > 0) text.Append(", statuses ").Append(string.Join(",", statuses));
            if (!unit.IsAlive()) text.Append(", down");
        }
        return text.ToString();
    }

    /// <summary>The hierarchy under <paramref name="root"/>, <paramref name="depth"/> levels deep:
    /// each object's name, whether it is active, and its rect's place and size.</summary>
    public static string DescribeBranch(Transform root, int depth)
    {
        if (root == null) return "nothing to describe";
        var text = new StringBuilder();
        Append(text, root, depth, 0);
        return text.ToString().TrimEnd('\n');
    }

    static void Append(StringBuilder text, Transform node, int depth, int indent)
    {
        text.Append(new string(' ', indent * 2)).Append(node.name);
        if (!node.gameObject.activeSelf) text.Append(" (inactive)");
        if (node is RectTransform rect)
            text.Append($" at {rect.anchoredPosition} size {rect.sizeDelta} anchors {rect.anchorMin}-{rect.anchorMax}");
        else
            text.Append($" at {node.localPosition}");
        text.Append('\n');
        if (depth <= 0) return;
        foreach (Transform child in node) Append(text, child, depth - 1, indent + 1);
    }
}
