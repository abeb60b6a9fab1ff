/*
 * Lua wrapper for one battle enemy, giving scripts its derived stats, tags, minion state, and the
 * drop and steal lists from its template JSON. Minion state reads true from either a "minion"
 * status or a "minion" tag, but setting it only adds or removes the status. Drop and steal lists
 * are rebuilt as new tables in the core script on each call.
 */
using System.Linq;
using MoonSharp.Interpreter;

[MoonSharpUserData]
public class BattleEnemyLua : BattleUnitLua {
private readonly BattleEnemy enemy;

public BattleEnemyLua(BattleEnemy foe) : base(foe) {
enemy = foe;
}

/// <summary>
/// Reads through the base class's Source rather than the stored enemy field.
/// </summary>
public float getDerivedStat(string stat) => ((BattleEnemy)Source).member.GetDerivedStat(stat);

public bool hasTag(string tag) => enemy?.enemyMember?.enemyHeader != null && enemy.enemyMember.enemyHeader.HasTag(tag);

/// <summary>
/// Because the tag also counts, setIsMinion(false) leaves a tag-based minion still reporting true.
/// </summary>
public bool getIsMinion() {
	if (enemy == null || enemy.enemyMember == null)
		return false;
	if (enemy.enemyMember.HasStatus("minion"))
		return true;
	return enemy.enemyMember.enemyHeader != null && enemy.enemyMember.enemyHeader.HasTag("minion");
}

public void setIsMinion(bool value) {
	// If the database defines no "minion" status, both setting and clearing do nothing.
	var minionHeader = GameDatabase.Instance.GetStatus("minion");
	if (minionHeader == null)
		return;
	if (value) {
		// Checked first so a second call does not stack another minion status.
		if (!enemy.enemyMember.HasStatus("minion"))
			enemy.enemyMember.FieldApplyStatus(new StatusInstance(minionHeader));
	}
	else {
		enemy.enemyMember.RemoveStatus("minion");
	}
}

/// <summary>
/// Returns a Lua table of drop entries: { itemId, chance, weight }
/// Reads from the enemy template JSON.
/// </summary>
public Table getDrops() {
	var script = LuaEnvironment.Instance.CoreScript;
	var result = new Table(script);
	// Each entry is appended in template order, giving Lua indexes 1..n; no drops yields an empty
	// table.
	if (enemy.enemyMember.enemyHeader.Json.drops != null) {
		foreach (var drop in enemy.enemyMember.enemyHeader.Json.drops) {
			var entry = new Table(script);
			entry["itemId"] = drop.itemId;
			entry["chance"] = drop.chance;
			entry["weight"] = drop.weight;
			result.Append(DynValue.NewTable(entry));
		}
	}
	return result;
}

/// <summary>
/// Returns a Lua table of steal pool entries: { itemId, chance, weight, displayName }
/// Reads from the enemy template JSON.
/// </summary>
public Table getStealPool() {
	var script = LuaEnvironment.Instance.CoreScript;
	var result = new Table(script);
	if (enemy.enemyMember.enemyHeader.Json.stealPool != null) {
		foreach (var drop in enemy.enemyMember.enemyHeader.Json.stealPool) {
			var entry = new Table(script);
			entry["itemId"] = drop.itemId;
			entry["chance"] = drop.chance;
			entry["weight"] = drop.weight;
			// displayName is set only when the item template is found, so in Lua it reads nil
			// otherwise.
			var itemTemplate = GameDatabase.Instance.Get<ItemJson>(drop.itemId);
			if (itemTemplate != null)
				entry["displayName"] = itemTemplate.displayName;
			result.Append(DynValue.NewTable(entry));
		}
	}
	return result;
}
}
