using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// A member having an action (learned or not).<br/>
/// <b>Not an ActionInstance.</b><br/><br/>
/// Serializable, stored in BaseMember.AllKnownActions[string actionId]<br/><br/>
/// Sub Fields/Classes shared with PassiveInstance<br/>
/// Top Level Fields/Class are unique
/// </summary>
[System.Serializable]
public class ActionMember
{
    /// <summary>
    /// May differ from the source id, which is why the key is stored separately.
    /// </summary>
    public string actionId;      // Usually matches Source.Json.id
    public bool learned;
    public bool isActive;

    // Marks an action borrowed for one battle only (e.g. an enemy's GiveSkill); it is not a learned ability.
    public bool isTemporary;

    public IActionSource Source;
    /// <summary>
    /// A null owner makes this a description-only member, as built by FromAbilityForDescription.
    /// </summary>
    public BaseMember Owner; // if null ignore owner and turn it into a description instance only

    public Dictionary<string, DynValue> battleVariables = new Dictionary<string, DynValue>();

    // Persistent local variables
    public Dictionary<string, DynValue> persistentVariables = new Dictionary<string, DynValue>();
}
// Represents an action currently accumulating charge (monster casting)
public class ChargingAction
{
    public ActionInstance action;
    /// <summary>
    /// Complete at zero or below. An overshoot from a large tick still counts as finished.
    /// </summary>
    public int currentCharge; // Turns remaining until cast

    /// <summary>
    /// Returns true if the charge is finished.
    /// </summary>
    public bool IsComplete => currentCharge <= 0;

    /// <summary>
    /// Advance charge by the given amount.
    /// </summary>
    public void Tick(int amount)
    {
        // The amount is not checked, so a negative amount adds charge time.
        currentCharge -= amount;
    }
}
[System.Serializable]
public class PassiveInstance
{
    public string passiveId;    // Usually matches Source.Json.id
    public bool learned;
    public bool isActive;
    /// <summary>
    /// Copied by Clone, so a per-member copy of an item passive keeps its equipment origin.
    /// </summary>
    public bool grantedByEquipment = false;
    public BaseMember Owner;

    // Battle State Storage (Local to this passive instance)
    public Dictionary<string, DynValue> battleVariables = new Dictionary<string, DynValue>();

    // Persistent State Storage (Memory/Vars)
    public Dictionary<string, DynValue> persistentVariables = new Dictionary<string, DynValue>();

    /// <summary>
    /// -1 means no expiry. Other values count turns left.
    /// </summary>
    public int RemainingTurns = -1; // -1 = infinite
    private System.Collections.Generic.HashSet<string> registeredLuaHooks = new System.Collections.Generic.HashSet<string>();

    /// <summary>
    /// Hook names are stored lowercase, so checks ignore case. A null name throws.
    /// </summary>
    public void RegisterLuaHook(string hookName)
        => registeredLuaHooks.Add(hookName.ToLowerInvariant());

    public bool IsHookRegistered(string hookName)
        => registeredLuaHooks.Contains(hookName.ToLowerInvariant());

    public MoonSharp.Interpreter.DynValue GetHookFunction(string hookName)
    {
        var header = GetHeader();
        var table = header?.Table;
        if (table == null)
            return null;

        // Lookup uses the name as given, unlike the lowercase registry above.
        return table.Get(hookName);
    }
    public void ApplyFieldModifiers(PartyMember member)
    {
        var header = GetHeader();
        var fn = header?.Table?.Get("applyFieldModifiers");
        // Passives without the hook are skipped. The member argument is not passed to Lua.
        if (fn != null && fn.Type == DataType.Function)
        {
            var passiveProxy = new PassiveLua(this);
            header.Script.Call(fn, passiveProxy);
        }
    }
    // Helper to get root JSON definition
    public PassiveHeader GetHeader()
    {
        if (string.IsNullOrEmpty(passiveId)) return null;
        // Ids are looked up lowercase. An empty id gives no header.
        return GameDatabase.Instance.GetPassive(passiveId.ToLowerInvariant());
    }

    // For Item passives: create an independent instance for a specific member
    public PassiveInstance Clone()
    {
        // Battle variables, remaining turns and registered hooks are not copied. The clone starts
        // with defaults.
        var copy = new PassiveInstance();
        copy.passiveId = this.passiveId;
        copy.isActive = this.isActive;
        copy.learned = this.learned;
        copy.grantedByEquipment = this.grantedByEquipment;
        // The owner is shared. Callers retarget it for the new member.
        copy.Owner = this.Owner;

        // Preserve saved passive runtime state, but do not share table references.
        foreach (var kvp in this.persistentVariables)
            copy.persistentVariables[kvp.Key] = CopyValue(kvp.Value, new Dictionary<Table, Table>());

        return copy;
    }

    // Copies table values (nested ones too) so the copy owns its own tables.
    private static DynValue CopyValue(DynValue value, Dictionary<Table, Table> copied)
    {
        if (value == null || value.Type != DataType.Table) return value;
        var src = value.Table;
        if (copied.TryGetValue(src, out var existing)) return DynValue.NewTable(existing);
        var dst = new Table(src.OwnerScript);
        copied[src] = dst;
        foreach (var pair in src.Pairs)
            dst.Set(pair.Key, CopyValue(pair.Value, copied));
        dst.MetaTable = src.MetaTable;
        return DynValue.NewTable(dst);
    }
}
/// <summary>
/// Shared Unit Placement
/// </summary>
public static class BattleLayout
{
    // Grid dimensions
    public const int EnemyGridCols = 2;
    /// <summary>
    /// Three rows and two columns make the six-slot enemy grid.
    /// </summary>
    public const int EnemyGridRows = 3;

    // Spacing
    public const float RowSpacing = 0.15f;      // Spacing along the party's ground line
    public const float ColumnSpacing = 0.15f;
    public const float EnemyRowSpacing = 0.33f;    // Enemy X offset per row (screen X)
    public const float EnemyColumnSpacing = 0.3f;  // Enemy Y offset per column (screen Y)

    public static readonly Vector2 PlayerOrigin = new Vector2(0.636f, 0.187f);
    /// <summary>
    /// Tilt of the party line. At 50°, one column moves about 0.096 along x and -0.115 along y.
    /// </summary>
    public static readonly float PlayerAngleDeg = 50f;
    public static readonly Vector2 EnemyOrigin = new Vector2(-1.0f, 0.15f);

    /// <returns>World Pos in Battle depending on position</returns>
    public static Vector2 GetSlotPosition(BattleUnit unit)
    {
        // Missing position is logged and the unit is placed at the origin, not thrown.
        if (unit.Position == null)
        {
            UnityEngine.Debug.LogWarning($"Unit {unit.UnitName} has no Position set!");
            return Vector2.zero;
        }

        if (!unit.IsEnemy)
        {
            float radians = PlayerAngleDeg * Mathf.Deg2Rad;
            Vector2 lineDirection = new Vector2(Mathf.Cos(radians), -Mathf.Sin(radians));
            Vector2 ortho = lineDirection * RowSpacing;
            // Row adds a flat x shift on top of the tilted column step. Example: Column 1, Row 1
            // gives x ≈ 0.096 + 0.15 = 0.246.
            float worldX = unit.Position.Column * ortho.x + unit.Position.Row * RowSpacing;
            float worldY = unit.Position.Column * ortho.y;
            return PlayerOrigin + new Vector2(worldX, worldY);
        }

        // Enemies live on a static 3x2 screen grid, separate from the rotated party line.
        Vector2 origin = EnemyOrigin;
        Vector2 columnOffset = new Vector2(0f, -unit.Position.Column * EnemyColumnSpacing);
        // Row is inverted: row 2 sits at the origin and row 0 is shifted furthest, 0.66 along x.
        Vector2 rowOffset = new Vector2((EnemyGridRows - 1 - unit.Position.Row) * EnemyRowSpacing, 0f);

        // Formation editor overrides; float.MinValue means no override is stored.
        if (unit.Position.customWorldX != float.MinValue)
        {
            origin.x = unit.Position.customWorldX;
            rowOffset = Vector2.zero;   // Row no longer changes X once one is stored
        }
        if (unit.Position.customWorldY != float.MinValue)
        {
            origin.y = unit.Position.customWorldY;
            columnOffset = Vector2.zero;
        }
        return origin + columnOffset + rowOffset;
    }

    /// <summary>Vertical-first 6-slot index.</summary>
    public static int GetEnemyGridSlot(BattlePosition position)
    {
        // Column-major index: column 0 gives slots 0–2, column 1 gives slots 3–5, and row 2 comes
        // first in each column. Example: Column 1, Row 0 gives 1*3 + 2 = 5.
        return position.Column * EnemyGridRows + (EnemyGridRows - 1 - position.Row);
    }
}
