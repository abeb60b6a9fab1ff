/*
 * Checks the data layer by starting a fresh engine and testing what its lookups return. StartGame
 * resets the engine, then puts LuaExecutor, GameDatabase and ExpeditionState on one persistent
 * object, in that order, and resets the run state. The load test fails on any warning or error
 * logged during startup. It also compares each scripted database's header count with the JSON
 * files on disk. The other tests build default-stat members from a job and check which sigils are
 * drawn and which description text is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The data layer on the shipped content: GameDatabase loads every database cleanly and answers
/// through its own lookups, a job draws only sigils a member still lacks, and a scripted
/// description wins over the card's.
/// </summary>
public class DataTests
{
    private static GameObject StartGame()
    {
        Engine.Reset();
        var persistent = new GameObject("PersistentData");
        persistent.AddComponent<LuaExecutor>();
        persistent.AddComponent<GameDatabase>();
        persistent.AddComponent<ExpeditionState>().ResetRunState();
        return persistent;
    }

    [Fact]
    public void GameDatabaseLoadsEveryShippedDefinition()
    {
        var problems = new List<string>();
        // Only entries whose kind is not "Log" are recorded, so plain logging passes but any
        // warning or error fails the assertion below.
        Action<string, string> record = (kind, text) => { if (kind != "Log") problems.Add(kind + ": " + text); };
        Debug.Logged += record;
        try
        {
            StartGame();
        }
        finally
        {
            // Detaching in finally keeps the handler off the static event even when startup
            // throws, so later tests are not affected.
            Debug.Logged -= record;
        }
        Assert.Empty(problems);

        GameDatabase db = GameDatabase.Instance;
        // Every card of a scripted folder became a header, so no Lua file was skipped.
        Assert.Equal(CardCount(db.ActionDb.RootPath), db.ActionDb.All.Count());
        Assert.Equal(CardCount(db.EnemyDb.RootPath), db.EnemyDb.All.Count());
        Assert.Equal(CardCount(db.StatusDb.RootPath), db.StatusDb.All.Count());

        Assert.Equal("Fighter", db.GetJob("fighter").displayName);
        Assert.Equal(ActionType.Spell, db.GetAction("fireball").Type);
        Assert.Equal(TargetingRule.Enemy, db.GetAction("attack").Targeting);
        Assert.NotNull(db.GetPassive("tough").Table.Get("onCalculateStat").Function);
        Assert.True(db.GetEnemy("storm_eagle").HasTag("Elite"));
        // This typed lookup takes the kind-prefixed id "consumable:potion", while the flat Get
        // further down finds the same item by its bare id.
        Assert.True(db.GetHeader<ConsumableJson, ConsumableHeader>("consumable:potion").HasBattleEffect);
        Assert.True(db.GetStatus("stun").Json.usesDiminishingReturns);
        Assert.Equal("hallway", db.GetRoom("hallway").Json.battleBackground);
        Assert.NotNull(db.GetMovement("chaser").Table.Get("GetNextCell").Function);
        Assert.NotNull(db.GetEvent("wishing_well").Table.Get("run").Function);
        Assert.Equal("gilgamesh", db.GetFormation("gilgamesh").Json.enemySlots.Single().enemyId);
        Assert.NotNull(db.GetFieldObject("chest"));
        Assert.Equal("sword", db.GetWeapon("bronze_sword").category);
        Assert.NotNull(db.GetOffhand("buckler"));
        Assert.NotNull(db.GetChest("leather_vest"));
        Assert.NotNull(db.GetRelic("lucky_charm"));
        Assert.Equal("whetstone_effect", db.GetKeyItem("whetstone").keyItemEffects.Single());
        Assert.Equal(99, db.GetCoreStat("heart").max);
        Assert.Equal(30, db.GetDerivedStat("maxhp").defaultValue);
        // The flat lookup finds gear by its bare id, and items of every kind as ItemJson.
        Assert.IsType<WeaponJson>(db.Get<EquipmentJson>("bronze_sword"));
        Assert.Equal("Potion", db.Get<ItemJson>("potion").displayName);
        Assert.NotEmpty(db.PersonalityDb.GetAllPersonalities());
        Assert.NotEmpty(db.BackstoryDb.GetAllBackstories());
    }

    /// <summary>
    /// Counts every .json file under the database's root, including subfolders, with the root taken
    /// relative to Application.dataPath; the caller expects exactly one header per file.
    /// </summary>
    private static int CardCount(string rootPath) =>
        Directory.GetFiles(Path.Combine(Application.dataPath, rootPath), "*.json", SearchOption.AllDirectories).Length;

    [Fact]
    public void AJobDrawsOnlySigilsTheMemberLacks()
    {
        StartGame();
        PartyMember member = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("fighter");
        JobJson fighter = GameDatabase.Instance.GetJob("fighter");

        // The draw order is not fixed, so the ids are sorted before comparing. Asking for 5
        // returns only the two sigils not yet learned, so the count is an upper limit.
        Assert.Equal(new[] { "power_strike", "tough" }, fighter.GetRandomSigils(member, 5).OrderBy(id => id));
        // The third argument filters the candidate ids; leaving out power_strike leaves only
        // tough.
        Assert.Equal(new[] { "tough" }, fighter.GetRandomSigils(member, 5, id => id != "power_strike"));

        // Learning an active removes it from later draws. Learning the passive two lines down does
        // the same, which leaves nothing to draw.
        member.LearnActive("power_strike");
        Assert.Equal(new[] { "tough" }, fighter.GetRandomSigils(member, 5));
        member.LearnPassive("tough");
        Assert.Empty(fighter.GetRandomSigils(member, 5));
    }

    [Fact]
    public void AScriptedDescriptionWinsOverTheCard()
    {
        StartGame();
        ActionHeader cure = GameDatabase.Instance.GetAction("cure");
        PartyMember priest = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("priest");

        string live = ActionInstance.FromAbilityForDescription(cure, priest).GetDescription();
        // The expected amount is the priest's final magicattack doubled and then floored; for
        // example, 7.5 gives "for 15 HP".
        Assert.Contains($"for {Mathf.FloorToInt(priest.GetFinalStat("magicattack") * 2)} HP", live);

        // Without a caster the script gives nothing, so the card's text stands.
        string card = ActionInstance.FromAbilityForDescription(cure, null).GetDescription();
        // This checks for an exact match with the card's description, not just a substring.
        Assert.Equal(cure.Json.description, card);
    }
}
