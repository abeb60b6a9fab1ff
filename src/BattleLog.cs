using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// The fight's timeline in words: every turn, action, hit, heal and status change, stamped with the
/// battle clock. The pause menu's LOG page draws it, and replays compare it line by line, so lines
/// carry only what the fight itself decided.
/// </summary>
public static class BattleLog
{
    public enum Kind
    {
        Battle,
        Unit,
        Turn,
        Action,
        Damage,
        Miss,
        Heal,
        Status,
        Interrupt,
        Death,
        Info
    }

    public sealed class Entry
    {
        /// <summary>Battle clock (readiness seconds) when the line was written.</summary>
        public float Time;
        public Kind Kind;
        /// <summary>Nesting: lines written while a hit or heal resolves sit one level deeper.</summary>
        public int Depth;
        /// <summary>Rich text; names, actions and statuses are coloured.</summary>
        public string Text;
    }

    public static List<Entry> Entries { get; } = new List<Entry>();

    /// <summary>
    /// Raised while hit and heal modifiers run and lowered after, so lines their hooks write are
    /// indented under the line that caused them.
    /// </summary>
    public static int Resolving;

    /// <summary>Display names, with letters for units that share a name ("Slime A", "Slime B").</summary>
    private static readonly Dictionary<BattleUnit, string> names = new Dictionary<BattleUnit, string>();
    /// <summary>Replaced statuses whose removal is part of a refresh and so is not worth a line.</summary>
    private static readonly HashSet<StatusInstance> quietRemovals = new HashSet<StatusInstance>();
    /// <summary>A charge that has just completed; its "uses" line says so.</summary>
    private static ActionInstance chargedAction;
    private static Entry lastUse;
    private static ActionInstance lastUseAction;
    /// <summary>Lines that wait to follow the next one, as a death follows the hit that caused it.</summary>
    private static readonly List<Entry> held = new List<Entry>();

    /// <summary>Starts a fresh log for a new fight and names its combatants.</summary>
    public static void Begin(List<BattleUnit> roster)
    {
        Entries.Clear();
        names.Clear();
        quietRemovals.Clear();
        Resolving = 0;
        chargedAction = null;
        lastUse = null;
        lastUseAction = null;
        held.Clear();
        foreach (var group in roster.GroupBy(u => u.UnitName))
        {
            var units = group.ToList();
            for (int i = 0; i < units.Count; i++)
                names[units[i]] = units.Count > 1 ? $"{group.Key} {(char)('A' + i)}" : group.Key;
        }
    }

    public static void Add(Kind kind, string text)
    {
        Entries.Add(new Entry
        {
            Time = BattleController.Instance != null ? BattleController.Instance.BattleClock : 0f,
            Kind = kind,
            Depth = Mathf.Max(0, Resolving),
            Text = text
        });
        Entries.AddRange(held);
        held.Clear();
    }

    /// <summary>Moves the lines written since <paramref name="mark"/> after the next line written.</summary>
    public static void HoldFrom(int mark)
    {
        held.AddRange(Entries.Skip(mark));
        Entries.RemoveRange(mark, Entries.Count - mark);
    }

    /// <summary>Lines are only written about live combatants, never about forecast copies.</summary>
    public static bool Records(BattleUnit unit)
    {
        return unit != null && unit.UnpreviewedUnit == null && BattleController.Instance != null;
    }

    public static void Finish(bool victory)
    {
        Add(Kind.Battle, victory ? "Victory" : "Defeat");
    }

    // ---- actions

    /// <summary>The line for an action going off; a cost noted right after is added to it.</summary>
    public static void ActionUsed(ActionInstance action)
    {
        if (action?.caster == null || !Records(action.caster)) return;
        string text = $"{Name(action.caster)} uses {Action(action.GetDisplayName())}";
        if (chargedAction == action) text += " (charged)";
        chargedAction = null;
        Add(Kind.Action, text);
        lastUse = Entries[Entries.Count - 1];
        lastUseAction = action;
    }

    public static void ChargeStarted(ActionInstance action)
    {
        if (action?.caster == null || !Records(action.caster)) return;
        Add(Kind.Action, $"{Name(action.caster)} readies {Action(action.GetDisplayName())}");
    }

    public static void MarkCharged(ActionInstance action)
    {
        chargedAction = action;
    }

    public static void NoteCost(ActionInstance action, float cost, ResourceType type)
    {
        if (cost <= 0f || action?.caster == null || !Records(action.caster)) return;
        string paid = $"{Number(cost)} {type}";
        if (lastUseAction == action && lastUse != null && Entries.Count > 0 && Entries[Entries.Count - 1] == lastUse)
            lastUse.Text += $" for {paid}";
        else
            Add(Kind.Info, $"{Name(action.caster)} pays {paid} for {Action(action.GetDisplayName())}");
    }

    // ---- statuses

    public static void QuietRemoval(StatusInstance status)
    {
        if (status != null) quietRemovals.Add(status);
    }

    public static void StatusApplied(StatusInstance status, BattleUnit target, BattleUnit applier, bool refreshed)
    {
        if (!Records(target) || status?.Header?.Json == null || status.Header.Json.hidden) return;
        string name = Status(status.Header.Json.displayName);
        string by = applier != null && applier != target ? " by " + Name(applier) : "";
        Add(Kind.Status, refreshed
            ? $"{Name(target)}'s {name} is renewed{by}"
            : $"{Name(target)} gains {name}{by}");
    }

    public static void StatusRemoved(StatusInstance status, BattleUnit target)
    {
        if (status == null || quietRemovals.Remove(status)) return;
        if (!Records(target) || status.Header?.Json == null || status.Header.Json.hidden) return;
        Add(Kind.Status, $"{Name(target)}'s {Status(status.Header.Json.displayName)} wears off");
    }

    public static void StatusResisted(StatusInstance status, BattleUnit target)
    {
        if (!Records(target) || status?.Header?.Json == null) return;
        Add(Kind.Status, $"{Name(target)} resists {Status(status.Header.Json.displayName)}");
    }

    // ---- wording

    public static string Name(BattleUnit unit)
    {
        if (unit == null) return "";
        if (unit.UnpreviewedUnit != null) unit = unit.UnpreviewedUnit;
        if (!names.TryGetValue(unit, out var name))
        {
            // A unit that joined mid-fight takes the next letter after those already named alike.
            int alike = names.Keys.Count(u => u.UnitName == unit.UnitName);
            name = alike > 0 ? $"{unit.UnitName} {(char)('A' + alike)}" : unit.UnitName;
            names[unit] = name;
        }
        return unit.IsEnemy ? $"<color=#FF8A7A>{name}</color>" : $"<color=#7FB2FF>{name}</color>";
    }

    public static string List<T>(List<T> units) where T : BattleUnit
    {
        return string.Join(", ", units.Select(u => Name(u)));
    }

    public static string Action(string name) => $"<color=#FFD36B>{name}</color>";

    public static string Status(string name) => $"<color=#D59CFF>{name}</color>";

    public static string Passive(string name) => $"<color=#8FE388>{name}</color>";

    public static string Damage(int amount) => $"<color=#FF6B6B>{amount}</color>";

    public static string Heal(float amount) => $"<color=#7CE38B>{Number(amount)}</color>";

    public static string Number(float value) => Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);

    public static string Seconds(float time) => time.ToString("0.00", CultureInfo.InvariantCulture) + "s";

    public static string Row(BattleEnemy enemy, int row)
    {
        return row <= 0 ? "front row" : row >= BattleLayout.EnemyGridRows - 1 ? "back row" : "middle row";
    }

    /// <summary>How a line written by an action's script ends: which action did it.</summary>
    public static string ActionTail(string source)
    {
        return string.IsNullOrEmpty(source) ? "" : " with " + Action(source);
    }

    /// <summary>How a line written by a status or another script ends: where it came from.</summary>
    public static string Tail(string source, bool isStatus)
    {
        if (string.IsNullOrEmpty(source)) return "";
        return isStatus ? " from " + Status(source) : " (" + Passive(source) + ")";
    }
}
