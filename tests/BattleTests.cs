using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static TestKeys;

/// <summary>
/// Fights through BattleController as the game runs them: the Battle scene loaded by
/// BattleSceneLoader over the run's party and formation, the headless presenter in place of a
/// watching player, party turns given through the controller's own commands, and the enemies
/// playing their Lua behaviours, on the shipped content and rules; the HUD's keys are pressed as a
/// player presses them.
/// </summary>
public class BattleTests
{
    private static ExpeditionState StartRun(params string[] jobs)
    {
        Engine.Reset();
        TutorialTips.ForceEnabled = false;
        BootstrapSettings.DisableBootstraps = true;
        var persistent = new GameObject("PersistentData");
        persistent.AddComponent<LuaExecutor>();
        persistent.AddComponent<MasterSettings>();
        persistent.AddComponent<KeyBindingManager>();
        persistent.AddComponent<GameDatabase>();
        var state = persistent.AddComponent<ExpeditionState>();
        state.ResetRunState();
        state.seed = "battle-tests";
        ExpeditionRNG.Initialize(state.seed);
        foreach (var job in jobs)
            state.AddPartyMember(PartyMemberGenerator.CreatePartyMemberWithDefaultStats(job));
        return state;
    }

    /// <summary>Loads the fight against the formation and waits until its loop runs.</summary>
    private static BattleController Fight(ExpeditionState state, string formation)
    {
        state.currentFormation = formation;
        BattleController.PresenterOverride = new HeadlessBattlePresenter();
        GameScenes.RegisterAll();
        BattleSceneLoader.LoadBattle();
        Assert.True(Engine.RunUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 600),
            "the battle did not start");
        return BattleController.Instance;
    }

    private static bool AwaitingCommand(BattleController bc) =>
        bc.battleInProgress && ((HeadlessBattlePresenter)bc.Presenter).PlayerInputOpen && !bc.IsTargetSelecting
        && !bc.isActionInProgress && bc.currentUnit is BattlePlayer;

    /// <summary>The acting party member, once its command is awaited; null when the battle is over.</summary>
    private static BattlePlayer AwaitPartyTurn(BattleController bc)
    {
        Assert.True(Engine.RunUntil(() => !bc.battleInProgress || AwaitingCommand(bc), 6000), "no party turn came");
        return bc.battleInProgress ? (BattlePlayer)bc.currentUnit : null;
    }

    /// <summary>Chooses the action for the acting member and confirms the target, as the command menu does.</summary>
    private static void Use(BattleController bc, string actionId, BattleUnit target)
    {
        BattleUnit actor = bc.currentUnit;
        bc.BeginActionSelection(actionId);
        Assert.True(Engine.RunUntil(() => bc.targetSelectorUI.IsSelecting || bc.currentUnit != actor, 60));
        if (bc.targetSelectorUI.IsSelecting) bc.ConfirmSelectedTarget(target);
        Assert.True(Engine.RunUntil(() => bc.currentUnit != actor || !bc.battleInProgress, 6000), actionId + " did not go off");
    }

    /// <summary>Plays on until the condition holds, the party guarding on each of its turns.</summary>
    private static void GuardUntil(BattleController bc, Func<bool> done, string what)
    {
        for (int frame = 0; frame < 20000 && !done(); frame++)
        {
            if (AwaitingCommand(bc)) Use(bc, "defend", bc.currentUnit);
            else Engine.Step();
        }
        Assert.True(done(), what);
    }

    private static BattleEnemy FirstLivingEnemy(BattleController bc) => bc.enemyUnits.First(e => e.IsAlive());

    private static bool Logged(BattleLog.Kind kind, string text) =>
        BattleLog.Entries.Any(e => e.Kind == kind && Plain(e.Text).Contains(text));

    private static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");

    [Fact]
    public void AttackingEveryTurnWinsAndPaysTheRewards()
    {
        var state = StartRun("fighter", "fighter");
        int goldBefore = state.Gold;
        var bc = Fight(state, "bunny_pair");
        bool? victory = null;
        bc.OnBattleResolved += won => victory = won;

        for (var player = AwaitPartyTurn(bc); player != null; player = AwaitPartyTurn(bc))
            Use(bc, "attack", FirstLivingEnemy(bc));
        Assert.True(Engine.RunUntil(() => victory.HasValue, 600));

        Assert.True(victory);
        Assert.All(bc.enemyUnits, e => Assert.True(e.HasDied && !e.IsAlive()));
        int gold = bc.enemyUnits.Sum(e => e.enemyMember.enemyHeader.Json.gold);
        Assert.Equal(goldBefore + Mathf.FloorToInt(gold * MasterSettings.Instance.gameBalance.Rewards.gold), state.Gold);
        Assert.All(state.party.PartyMembers, m => Assert.True(m.Exp > 0));
        // The battle's HP is what the party carries out of it.
        Assert.All(bc.playerUnits, p => Assert.Equal(p.CurrHP, p.partyMember.CurrHP));
        Assert.True(Logged(BattleLog.Kind.Action, "uses Attack"));
        Assert.Equal("Victory", BattleLog.Entries.Last().Text);
    }

    [Fact]
    public void AnEnemyActsByItsBehaviourAndAPartyKnockedOutLoses()
    {
        var state = StartRun("fighter");
        state.party.PartyMembers[0].CurrHP = 1;
        var bc = Fight(state, "bunny_pair");
        bool? victory = null;
        bc.OnBattleResolved += won => victory = won;

        // The hero only guards, so the hit that knocks it out comes from a bunny's own turn.
        GuardUntil(bc, () => victory.HasValue, "the battle did not end");

        BattlePlayer hero = bc.playerUnits.Single();
        string bunny = bc.enemyUnits.Select(e => Plain(BattleLog.Name(e)))
            .First(name => Logged(BattleLog.Kind.Action, name + " readies Attack"));
        Assert.True(Logged(BattleLog.Kind.Action, bunny + " uses Attack"));
        Assert.True(Logged(BattleLog.Kind.Damage, bunny + " hits " + hero.UnitName));

        Assert.False(victory);
        Assert.True(hero.HasDied);
        Assert.DoesNotContain(hero, bc.readyQueue);
        Assert.True(Logged(BattleLog.Kind.Death, hero.UnitName + " is knocked out"));
        Assert.Equal("Defeat", BattleLog.Entries.Last().Text);
    }

    [Fact]
    public void PummelStunsItsTargetWhichThenLosesItsTurn()
    {
        var state = StartRun("monk");
        state.party.PartyMembers[0].LearnActive("pummel");
        var bc = Fight(state, "soldier_butterfly_bunny");
        BattleEnemy soldier = bc.enemyUnits.First(e => e.enemyMember.EnemyID == "soldier");

        // Nine hits in ten land; a miss gets another try on the next turn.
        for (int turn = 0; turn < 3 && !Logged(BattleLog.Kind.Status, "gains Stun"); turn++)
        {
            Assert.NotNull(AwaitPartyTurn(bc));
            Use(bc, "pummel", soldier);
        }

        string soldierName = Plain(BattleLog.Name(soldier));
        Assert.True(Logged(BattleLog.Kind.Status, soldierName + " gains Stun"));
        GuardUntil(bc, () => Logged(BattleLog.Kind.Info, soldierName + " can't act"), "the stunned soldier still acted");
        Assert.False(soldier.IsCharging);
    }

    [Fact]
    public void AnAttackReadiedAtAMemberWhoLeapsOutOfReachLandsOnAnother()
    {
        var bc = Fight(StartRun("fighter", "fighter"), "bunny_pair");
        BattleEnemy bunny = null;
        GuardUntil(bc, () => (bunny = bc.enemyUnits.FirstOrDefault(e => e.PendingCharge != null)) != null, "no bunny readied an attack");
        BattleUnit aimed = bunny.PendingCharge.targets.Single();
        BattleUnit other = bc.playerUnits.Single(p => p != aimed);
        int from = BattleLog.Entries.Count;
        bc.StartCoroutine(aimed.member.BattleApplyStatus(new StatusInstance(GameDatabase.Instance.GetStatus("jump")), aimed));

        string name = Plain(BattleLog.Name(bunny));
        bool Since(string text) => BattleLog.Entries.Skip(from).Any(e => Plain(e.Text).Contains(text));
        GuardUntil(bc, () => Since(name + " uses Attack"), "the bunny never swung");
        Assert.True(Since(name + " hits " + other.UnitName) || Since(name + " misses " + other.UnitName));
        Assert.False(Since(name + " hits " + aimed.UnitName) || Since(name + " misses " + aimed.UnitName));
    }

    [Fact]
    public void AStatusTickWithNoAttackerStillHitsItsHolder()
    {
        var bc = Fight(StartRun("fighter"), "bunny_pair");
        BattlePlayer hero = AwaitPartyTurn(bc);
        // A burn whose script passes no caster, as a tick from no one in particular does.
        StatusHeader burn = GameDatabase.Instance.GetStatus("burn");
        burn.Table["onTurnEnd"] = burn.Script.DoString(
            "return function(status, unit) coroutine.yield(status:hitAttempt(10, {}, nil, { unit })) end");
        bc.StartCoroutine(hero.member.BattleApplyStatus(new StatusInstance(burn), hero));
        GuardUntil(bc, () => Logged(BattleLog.Kind.Damage, hero.UnitName + " takes"), "the burn did not tick");
    }

    [Fact]
    public void ACleavesStatusCheckOnOneTargetLeavesTheNextTargetItsOwnHitCheck()
    {
        var state = StartRun("fighter");
        state.party.PartyMembers[0].LearnActive("cleave");
        var bc = Fight(state, "bunny_pair");
        BattlePlayer hero = AwaitPartyTurn(bc);
        // The hero's first hit check lands and every later one misses; the bunnies always land.
        Script rules = LuaEnvironment.Instance.CoreScript;
        Table core = rules.Globals.Get("core").Table;
        DynValue rule = core.Get("hitCheck");
        core["hitCheck"] = LuaEnvironment.Call(rules.DoString(@"return function(hero)
            local checks = 0
            return function(attacker, target)
                if not attacker:isSameUnit(hero) then return true end
                checks = checks + 1
                return checks == 1
            end
        end"), rules, BattleUnitLua.For(hero));
        try
        {
            Use(bc, "cleave", FirstLivingEnemy(bc));
            GuardUntil(bc, () => Logged(BattleLog.Kind.Action, hero.UnitName + " uses Cleave") && !bc.isActionInProgress,
                "the cleave never went off");
        }
        finally { core["hitCheck"] = rule; }

        // One bunny takes the hit; the other gets its own check, which misses.
        var bunnies = bc.enemyUnits.Select(e => Plain(BattleLog.Name(e))).ToList();
        string struck = bunnies.Single(b => Logged(BattleLog.Kind.Damage, hero.UnitName + " hits " + b));
        Assert.True(Logged(BattleLog.Kind.Miss, hero.UnitName + " misses " + bunnies.Single(b => b != struck)));
    }

    [Fact]
    public void TheForecastNamesTurnsInTheOrderTheyArePlayed()
    {
        var state = StartRun("fighter", "fighter");
        var bc = Fight(state, "bunny_pair");
        AwaitPartyTurn(bc);
        // Taken on a party turn: the acting member heads it, its turn line already written.
        var forecast = new TurnForecaster().GetForecast(bc.Roster.ToList(), 6, false, true)
            .Where(e => !e.IsChargeCompletion).Select(e => Plain(BattleLog.Name(e.Unit))).ToList();
        int from = BattleLog.Entries.FindLastIndex(e => e.Kind == BattleLog.Kind.Turn);

        List<string> Played() => BattleLog.Entries.Skip(from).Where(e => e.Kind == BattleLog.Kind.Turn)
            .Select(e => Plain(e.Text).Replace("'s turn", "")).ToList();
        GuardUntil(bc, () => Played().Count >= forecast.Count, "the turns did not come");
        Assert.Equal(forecast, Played().Take(forecast.Count));
    }

    [Fact]
    public void TheTurnOrderRowNamesTheNextTurnsInOrder()
    {
        var bc = Fight(StartRun("fighter", "fighter"), "soldier_butterfly_bunny");
        // Read once a guard has ended its turn, so the row holds the plain forecast, no preview.
        // Its first four turns (a cast completing is no turn) come before any enemy picks a cast
        // that the forecast cannot know of yet.
        Use(bc, "defend", AwaitPartyTurn(bc));
        int from = BattleLog.Entries.Count;
        var shown = UnityEngine.Object.FindObjectsOfType<TurnEntry>().Where(e => !e.Forecast.IsChargeCompletion)
            .Select(e => e.NameText.text + "'s turn").Take(4).ToList();

        List<string> Played() => BattleLog.Entries.Skip(from).Where(e => e.Kind == BattleLog.Kind.Turn).Select(e => Plain(e.Text)).ToList();
        GuardUntil(bc, () => Played().Count >= shown.Count, "the turns did not come");
        Assert.Equal(shown, Played().Take(4));
    }


    [Fact]
    public void TheSpeedKeyCyclesTheBattleSpeedAndTheTickKeyShowsTicks()
    {
        Fight(StartRun("fighter"), "bunny_pair");
        GameplayOptions options = MasterSettings.Instance.gameplayOptions;
        float bar = options.barSpeed, anim = options.animationSpeed;
        bool ticks = options.showTickValues;

        // Normal, fast, skip (no bar), and round to normal again.
        Tap(KeyCode.F, 1);
        Assert.Equal((2 * bar, 2 * anim), (options.barSpeed, options.animationSpeed));
        Tap(KeyCode.F, 1);
        Assert.Equal((0f, 3 * anim), (options.barSpeed, options.animationSpeed));
        Tap(KeyCode.F, 1);
        Assert.Equal((bar, anim), (options.barSpeed, options.animationSpeed));
        Tap(KeyCode.T, 1);
        Assert.NotEqual(ticks, options.showTickValues);
    }

    [Fact]
    public void TheLockKeyPinsAHoveredEnemysStatusesAndARightClickListsThem()
    {
        var bc = Fight(StartRun("fighter"), "bunny_pair");
        AwaitPartyTurn(bc);
        BattleEnemy bunny = FirstLivingEnemy(bc);
        bc.StartCoroutine(HarnessFlows.ApplyStatus(bunny, "stun"));
        Engine.Step(); // the bunny's figure puts up the status's icon
        CursorModeService.RequestKeyboardMode(true);
        var view = (BattleUnitViewBase)BattleStage.ViewFor(bunny);
        view.OnHovered();
        Tap(KeyCode.C, 1);

        // The cursor moves onto the bunny's status icon, whose description shows.
        UnitStatusDisplay display = UnitStatusDisplay.Instance;
        Assert.True(display.IsLocked);
        Assert.Same(bunny, display.CurrentUnit);
        var icon = Assert.IsType<BattleEffectIconHoverTarget>(BattleCursorNavigator.Instance.CurrentHover);
        Assert.Equal("stun", icon.Status.Header.Id);
        Assert.Equal("Loses its next turn.", BattleInspectMenu.Instance.GetComponentInChildren<AdvancedTextDisplayer>(true).Text);
        Tap(KeyCode.Escape, 1);
        Assert.False(display.IsLocked);

        // A right click opens the inspect menu on the bunny's statuses; a second one closes it.
        var rightClick = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right };
        ExecuteEvents.Execute(view.gameObject, rightClick, ExecuteEvents.pointerClickHandler);
        Assert.True(display.IsVisible);
        Assert.Contains("Stun", BattleInspectMenu.Instance.GetComponentInChildren<StatusesPanel>().GetComponentsInChildren<TMP_Text>(false).Select(t => t.text));
        Engine.Step();
        ExecuteEvents.Execute(view.gameObject, rightClick, ExecuteEvents.pointerClickHandler);
        Assert.True(Engine.RunUntil(() => !display.IsVisible, 60));
    }

    [Fact]
    public void TargetAllAimsABigPictureCureAtThePartyWhileItsPromptShows()
    {
        var state = StartRun("fighter", "fighter");
        foreach (PartyMember member in state.party.PartyMembers)
        {
            member.LearnPassive("big_picture");
            member.LearnActive("cure");
        }
        var bc = Fight(state, "bunny_pair");
        BattlePlayer caster = AwaitPartyTurn(bc);
        bc.BeginActionSelection("cure");
        Assert.True(Engine.RunUntil(() => bc.targetSelectorUI.IsSelecting, 60));
        BattleStage.ViewFor(caster).OnHovered();
        Engine.Step();
        Assert.NotNull(GameObject.Find("TargetAllPrompt"));

        Tap(KeyCode.E, 1);
        ActionInstance cure = bc.currentAction;
        Assert.True(cure.IsMultiTargetToggled);
        Assert.NotEqual(Color.white, GameObject.Find("TargetAllPrompt").GetComponentInChildren<Image>().color);
        bc.ConfirmSelectedTarget(caster);
        Engine.Step();
        Assert.Equal(bc.playerUnits, cure.targets);
        Assert.Null(GameObject.Find("TargetAllPrompt"));
    }
}

