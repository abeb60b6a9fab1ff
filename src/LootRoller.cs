using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Rolls what a won fight leaves behind: each enemy's own drops, an elite's bonus item and the
/// choice a boss offers. Rolls come from the run's Loot stream. A rare drop grows likelier with
/// every fight that could have dropped one and did not (the run's RareDroughtCounter).
/// </summary>
public static class LootRoller
{
    private const string RarePool = "rare";
    private const string EliteBonusPool = "elite_bonus";
    private const string BossRewardPool = "boss_reward";
    /// <summary>Added to a rare drop's chance for each dry fight in a row.</summary>
    private const float RareDroughtStep = 0.02f;
    private const int BossRewardChoices = 3;

    public static bool IsRareItemId(string itemId)
    {
        return !string.IsNullOrEmpty(itemId)
               && ItemPools.GetPool(RarePool).Contains(itemId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Each drop entry of each enemy is rolled once against its chance.</summary>
    public static List<string> RollDrops(IEnumerable<BattleEnemy> enemies)
    {
        ExpeditionState state = ExpeditionState.Instance;
        var items = new List<string>();
        bool rareOffered = false;
        bool rareDropped = false;
        foreach (BattleEnemy enemy in enemies)
        {
            var drops = enemy.enemyMember.enemyHeader.Json.drops;
            if (drops == null) continue;
            foreach (var drop in drops)
            {
                bool rare = IsRareItemId(drop.itemId);
                rareOffered |= rare;
                float chance = (float)drop.chance + (rare ? state.RareDroughtCounter * RareDroughtStep : 0f);
                if (!ExpeditionRNG.Chance(ExpeditionRNG.RNGType.Loot, chance)) continue;
                items.Add(drop.itemId);
                rareDropped |= rare;
            }
        }

        if (rareDropped)
            state.RareDroughtCounter = 0;
        else if (rareOffered)
            state.RareDroughtCounter++;
        return items;
    }

    /// <summary>One item from the elite bonus pool; none when the pool is empty.</summary>
    public static IEnumerable<string> RollEliteBonusDrops()
    {
        List<string> pool = ItemPools.GetPool(EliteBonusPool);
        var items = new List<string>();
        if (pool.Count > 0)
            items.Add(pool[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Loot, 0, pool.Count)]);
        return items;
    }

    /// <summary>
    /// Queues distinct items from the boss reward pool for the player to choose from; the map
    /// shows the boss reward screen while any are queued.
    /// </summary>
    public static void QueueBossRewardChoice()
    {
        List<string> left = ItemPools.GetPool(BossRewardPool);
        List<string> queued = ExpeditionState.Instance.PendingBossRewardIds;
        for (int i = 0; i < BossRewardChoices && left.Count > 0; i++)
        {
            int index = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Loot, 0, left.Count);
            queued.Add(left[index]);
            left.RemoveAt(index);
        }
    }
}
