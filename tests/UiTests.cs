/*
 * Drives the field menu, the event screen, the shop and the recruit scene through the game's own
 * components. There are two setups: StartMap builds the persistent objects by hand and places a
 * closed FieldMenu, and OpenMenuOnTheMap begins a real run and opens the menu with the menu key.
 * The tests then act through helpers that inject key presses, walk the field cursor, or send
 * pointer clicks straight to named objects, stepping the engine after each so the game reacts.
 * Every test reads and changes the same static singletons, such as ExpeditionState.Instance and
 * FieldCursorNavigator.Instance, so each one begins with Engine.Reset or TestStart.Fresh.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;
using static TestKeys;

/// <summary>
/// The field menu, event, shop and recruit screens through the game's own classes, opened the way
/// the game opens them, on the shipped data: a potion used from the items page, a job changed on
/// the jobs page, gear put on, an event played, a shop visited, a recruit taken.
/// </summary>
public class UiTests
{
    /// <summary>The persistent objects, a run with the given party, and the map's menu and menu key.</summary>
    private static FieldMenu StartMap(params string[] jobs)
    {
        // Starts from an empty engine, as TestStart.Fresh does, but it neither registers scenes
        // nor clears the battle presenter override.
        Engine.Reset();
        TutorialTips.ForceEnabled = false;
        // A fresh random temporary folder per call keeps profile files written by one test out of
        // the next.
        ProfileService.Folder = Path.Combine(Path.GetTempPath(), "rj-ui-" + Path.GetRandomFileName());
        var persistent = new GameObject("PersistentData");
        persistent.AddComponent<MasterSettings>();
        persistent.AddComponent<KeyBindingManager>();
        persistent.AddComponent<FieldCursorNavigator>();
        persistent.AddComponent<LuaExecutor>();
        persistent.AddComponent<GameDatabase>();
        // ResetRunState gives an empty run before the loop below adds the party, so the party
        // holds only the jobs passed in.
        persistent.AddComponent<ExpeditionState>().ResetRunState();
        // Click builds its PointerEventData from EventSystem.current, so an event system must
        // exist before any click.
        CodeUIBuilder.EnsureEventSystem();
        // Members are added in argument order, so PartyMembers[0] is the first job given; a job
        // named twice adds two members.
        foreach (string job in jobs)
            ExpeditionState.Instance.AddPartyMember(PartyMemberGenerator.CreatePartyMemberWithDefaultStats(job));
        // The returned menu is placed but not opened; PressMenuKey opens it.
        return Engine.PlaceRoot<FieldMenu>();
    }

    /// <summary>The menu key, as FieldInputHandler takes it on the map.</summary>
    private static void PressMenuKey(FieldMenu menu)
    {
        // The handler is wired to this menu so that its toggle request acts on the menu the test
        // holds.
        var input = Engine.PlaceRoot<FieldInputHandler>("FieldInput", h => CodeUIBuilder.Wire(h, "fieldMenu", menu));
        input.RequestFieldMenuToggle();
        // The menu must become active within 10 frames, or the test fails here.
        Assert.True(Engine.RunUntil(() => menu.gameObject.activeInHierarchy, 10));
    }


    /// <summary>
    /// A new run begun as the title screen begins it, the menu it opens on closed, then the map's
    /// menu opened with the menu key.
    /// </summary>
    private static FieldMenu OpenMenuOnTheMap()
    {
        TestStart.Fresh("ui");
        RunLauncher.BeginRun(true, "menu");
        // BeginRun opens the run-start menu on the map, so the test waits for it before closing
        // it.
        Assert.True(Engine.RunUntil(HarnessFlows.FieldMenuOpen, 3000));
        // At most 8 Cancels: one per nested page, with a bound so a menu that never closes ends
        // the loop and leaves the failure to the asserts below.
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
            Press(KeyBindingManager.GameAction.Cancel);
        // The menu key is pressed only after the map's player tracker is unlocked.
        Assert.True(Engine.RunUntil(() => !Map.MapPlayerTracker.Instance.Locked, 600));
        Press(KeyBindingManager.GameAction.FieldMenu);
        Assert.True(Engine.RunUntil(HarnessFlows.FieldMenuOpen, 60));
        return FieldMenu.Instance;
    }

    /// <summary>Moves the cursor that way until it rests on the object of that name.</summary>
    private static MonoBehaviour CursorTo(string name, KeyBindingManager.GameAction direction)
    {
        // At most 12 presses; if the name is never reached, the assert below fails and reports the
        // last hovered name.
        for (int i = 0; i < 12 && HarnessFlows.HoverName() != name; i++)
            Press(direction);
        Assert.Equal(name, HarnessFlows.HoverName());
        // The cast assumes the hovered object is a MonoBehaviour; the callers use its transform.
        return (MonoBehaviour)FieldCursorNavigator.Instance.CurrentHover;
    }

    /// <summary>Left-clicks the active object of that name under <paramref name="root"/>.</summary>
    private static void Click(Component root, string name)
    {
        // Searches active descendants and the root itself, takes the first with that name, and
        // throws if there is none.
        GameObject target = root.GetComponentsInChildren<Transform>(false).First(t => t.name == name).gameObject;
        // The click is sent straight to the object, with no raycast, so overlapping UI cannot take
        // it; a single frame then lets the menu react.
        ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
            ExecuteEvents.pointerClickHandler);
        Engine.Step();
    }

    /// <summary>
    /// Sums over every stack of the item and gives 0 when it is absent.
    /// </summary>
    private static int Count(string itemId) =>
        ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == itemId).Sum(s => s.count);

    [Fact]
    public void APotionUsedFromTheItemsPageHealsItsMemberUpToMaxAndIsSpent()
    {
        FieldMenu menu = StartMap("fighter");
        PartyMember member = ExpeditionState.Instance.party.PartyMembers[0];
        member.CurrHP = 1f;
        ExpeditionState.Instance.Inventory.Add("consumable:potion", 2);
        PressMenuKey(menu);

        Click(menu, "Items");
        Click(menu, "consumable:potion");
        Click(menu, member.Name);
        Assert.True(Engine.RunUntil(() => member.CurrHP > 1f, 60));
        // From 1 HP the expected value is min(31, max HP), so the test takes one potion to restore
        // 30 HP; with max HP 80, HP becomes 31.
        Assert.Equal(Mathf.Min(31f, member.GetFinalStat("maxhp")), member.CurrHP);
        Assert.Equal(1, Count("consumable:potion"));

        // The second overshoots and stops at max HP.
        Click(menu, "consumable:potion");
        Click(menu, member.Name);
        // The second potion would pass max HP, so HP stops exactly at the final maxhp stat.
        Assert.True(Engine.RunUntil(() => member.CurrHP == member.GetFinalStat("maxhp"), 60));
        Assert.Equal(0, Count("consumable:potion"));
    }

    [Fact]
    public void CancelStepsBackFromTheMemberPickThenCloses()
    {
        FieldMenu menu = StartMap("fighter");
        PressMenuKey(menu);

        Click(menu, "Equipment");
        // Clicking Equipment does not open the page; it leaves Equipment pending while a member is
        // chosen.
        Assert.Equal(FieldMenu.FieldMenuState.Equipment, menu.pendingState);
        // The first Cancel only drops the pending page and leaves the menu on Main; the second
        // closes the menu.
        Press(KeyBindingManager.GameAction.Cancel);
        Assert.True(menu.gameObject.activeInHierarchy);
        Assert.Equal(FieldMenu.FieldMenuState.Main, menu.currentState);
        Assert.Null(menu.pendingState);
        Press(KeyBindingManager.GameAction.Cancel);
        Assert.False(menu.gameObject.activeInHierarchy);
    }

    [Fact]
    public void TheLevelSpotOnAPartyCardTellsTheExpStillToEarn()
    {
        FieldMenu menu = OpenMenuOnTheMap();
        // Level 2 starts at 20 EXP.
        ExpeditionState.Instance.party.PartyMembers[0].Exp = 5;

        CursorTo("LevelSpot", KeyBindingManager.GameAction.NavigateLeft);
        // Level 2 at 20 EXP less the 5 held gives the 15 in the tooltip.
        Assert.Equal("15 EXP to next level", menu.GetComponentsInChildren<AdvancedTextDisplayer>(false).Single(d => d.name == "Tooltip").Text);
    }

    [Fact]
    public void AMainButtonIsTintedWhileItsPageWaitsForAMember()
    {
        FieldMenu menu = OpenMenuOnTheMap();
        // Reads the normal color of a main button, which is what holds the pending tint.
        Color Tint(string name) => menu.PartiesList.indefinitelyDimmableButtons.Single(b => b.name == name).colors.normalColor;
        Color pending = MasterSettings.Instance.colorSettings.pendingSelectionColor;

        CursorTo("Equipment", KeyBindingManager.GameAction.NavigateDown);
        Press(KeyBindingManager.GameAction.Confirm);
        Assert.Equal(FieldMenu.FieldMenuState.Equipment, menu.pendingState);
        Assert.Equal(pending, Tint("Equipment"));
        Assert.NotEqual(pending, Tint("Jobs"));

        Press(KeyBindingManager.GameAction.Cancel);
        Assert.Null(menu.pendingState);
        // Cancelling the pending page puts the button's tint back to white.
        Assert.Equal(Color.white, Tint("Equipment"));
    }

    /// <summary>The pointer stands 20 px right of the middle of the hovered button's right edge.</summary>
    [Fact]
    public void ThePointerFollowsTheCursorDownTheMainButtons()
    {
        FieldMenu menu = OpenMenuOnTheMap();
        var corners = new Vector3[4];
        foreach (string name in new[] { "Status", "Jobs" })
        {
            ((RectTransform)CursorTo(name, KeyBindingManager.GameAction.NavigateDown).transform).GetWorldCorners(corners);
            Vector3 pointer = menu.GetComponentsInChildren<FieldMenuPointer>(false).Single().transform.position;
            // The expected point is 20 px right of the top-right corner, at the midpoint of the
            // right edge's y values.
            Assert.Equal(new Vector2(corners[2].x + 20f, (corners[2].y + corners[3].y) / 2f), (Vector2)pointer);
        }
    }

    /// <summary>Waits until the event screen asks something with a button of that name.</summary>
    private static void AwaitPrompt(EventScreenController screen, string button) =>
        Assert.True(Engine.RunUntil(() => screen.IsTakingInput
            && screen.GetComponentsInChildren<CodeUIButton>(false).Any(b => b.name == button), 60));

    [Fact]
    public void AnEventRunsTheChosenOptionAndClosesWhenItEnds()
    {
        StartMap("fighter");
        bool closed = false;
        EventScreenController.Show("wishing_well", () => closed = true);
        EventScreenController screen = EventScreenController.Instance;

        AwaitPrompt(screen, "Choice0");
        Click(screen, "Choice0");
        AwaitPrompt(screen, "ContinueButton");
        // Choice0 of this event must set the expedition variable to 10 by the time the continue
        // prompt shows, and the close callback has not run yet.
        Assert.Equal(10, ExpeditionState.Instance.GetExpeditionVars("prebattle_formation_damage").Number);
        Assert.False(closed);

        Click(screen, "ContinueButton");
        Assert.True(Engine.RunUntil(() => closed, 60));
        Assert.False(screen.gameObject.activeInHierarchy);
    }

    [Fact]
    public void TheJobsPageChangesAJobOnlyAtTheInn()
    {
        FieldMenu menu = StartMap("fighter", "mage");
        PartyMember fighter = ExpeditionState.Instance.party.PartyMembers[0];
        // Clicks the fighter's card, then the mage entry itself, since the entry object is named
        // after itself.
        void PickMage()
        {
            Click(menu, fighter.Name);
            JobEntry mage = menu.GetComponentsInChildren<JobEntry>(false).First(e => e.Job.jobId == "mage");
            Click(mage, mage.name);
        }

        // From the menu key the page only shows jobs, and says where they change.
        PressMenuKey(menu);
        Click(menu, "Jobs");
        PickMage();
        Assert.Equal("fighter", fighter.currentJob.jobId);
        Assert.Contains("inn", menu.GetComponentInChildren<JobsPanel>().GetComponentInChildren<AdvancedTextDisplayer>().Text);
        // At most 4 Cancels, enough to back out of the job list and close the menu.
        for (int i = 0; i < 4 && menu.gameObject.activeInHierarchy; i++)
            Press(KeyBindingManager.GameAction.Cancel);
        Assert.False(menu.gameObject.activeInHierarchy);

        bool closed = false;
        EventScreenController.Show("rest_site", () => closed = true);
        EventScreenController screen = EventScreenController.Instance;
        AwaitPrompt(screen, "Choice0");
        Click(screen, "Choice0");
        // Choice0 at the rest site reopens the same menu in a job-switch session, where the same
        // clicks do change the job.
        Assert.True(Engine.RunUntil(() => menu.IsJobSwitchSession, 60));
        PickMage();
        Assert.Equal("mage", fighter.currentJob.jobId);

        // Leaving the menu ends the inn's job change, and with it the event.
        Press(KeyBindingManager.GameAction.Cancel);
        Assert.True(Engine.RunUntil(() => closed, 60));
    }

    [Fact]
    public void OnTheStatusPageAPointRaisesTheStatClicked()
    {
        FieldMenu menu = StartMap("fighter");
        PartyMember fighter = ExpeditionState.Instance.party.PartyMembers[0];
        fighter.UnspentStatPoints = 1;
        PressMenuKey(menu);

        Click(menu, "Status");
        Click(menu, fighter.Name);
        // Uses whichever stat the first visible row shows, reading its key from the row rather
        // than naming a stat.
        CoreStatEntry row = menu.GetComponentsInChildren<CoreStatEntry>(false).First();
        float before = fighter.GetBaseStat(row.BaseStatKey);
        Click(row, row.name);

        Assert.Equal(before + 1f, fighter.GetBaseStat(row.BaseStatKey));
        Assert.Equal(0, fighter.UnspentStatPoints);
    }

    [Fact]
    public void TheEquipmentPagePutsGearOnAndTakesItOff()
    {
        FieldMenu menu = StartMap("fighter");
        PartyMember fighter = ExpeditionState.Instance.party.PartyMembers[0];
        // Two swords, so the counts show that equipping takes exactly one from the inventory and
        // unequipping gives it back.
        ExpeditionState.Instance.Inventory.Add("weapon:bronze_sword", 2);
        float bare = fighter.GetFinalStat("mhandattack");
        PressMenuKey(menu);

        Click(menu, "Equipment");
        Click(menu, fighter.Name);
        Click(menu, "Mainhand");
        Click(menu, "weapon:bronze_sword");
        Assert.Equal("weapon:bronze_sword", fighter.Mainhand);
        Assert.Equal(1, Count("weapon:bronze_sword"));
        // Gear counts only while worn.
        Assert.True(fighter.GetFinalStat("mhandattack") > bare);

        Click(menu, "Mainhand");
        Click(menu, "Unequip");
        Assert.Null(fighter.Mainhand);
        Assert.Equal(2, Count("weapon:bronze_sword"));
        Assert.Equal(bare, fighter.GetFinalStat("mhandattack"));
    }

    [Fact]
    public void TheShopSellsForGoldAndRefusesWhatTheGoldCannotCover()
    {
        StartMap("fighter");
        ExpeditionState run = ExpeditionState.Instance;
        ShopMenu shop = Engine.PlaceRoot<ShopMenu>();
        shop.ShowForPool("act1_shop");
        // The pool is expected to stock one shop key; Single fails otherwise.
        string key = run.floorShopItems.Keys.Single();
        string first = run.floorShopItems[key][0];
        int price = run.floorShopItemPrices[key][0];
        int stocked = run.floorShopItems[key].Count;

        // Gold set to exactly the price, so the purchase leaves 0 gold.
        run.Gold = price;
        // The click handler is called directly, with no pointer data.
        shop.GetComponentsInChildren<ShopBuyListEntry>(false)[0].OnPointerClick(null);
        Assert.Equal(0, run.Gold);
        Assert.Equal(1, Count(first));
        Assert.Equal(stocked - 1, run.floorShopItems[key].Count);

        // A frame lets the buy list rebuild so that entry 0 is the next item; with 0 gold that
        // purchase is refused and stock, gold and inventory stay as they were.
        Engine.Step();
        string next = run.floorShopItems[key][0];
        shop.GetComponentsInChildren<ShopBuyListEntry>(false)[0].OnPointerClick(null);
        Assert.Equal(0, run.Gold);
        Assert.Equal(0, Count(next));
        Assert.Equal(stocked - 1, run.floorShopItems[key].Count);
    }

    [Fact]
    public void TheRecruitSceneOffersAJobThePartyLacksAndAddsTheRecruit()
    {
        StartMap("fighter");
        // StartMap does not register scenes, so the recruit scene must be registered before it can
        // be loaded.
        GameScenes.RegisterAll();
        SceneManager.LoadScene("SlayRecruit");
        Engine.Step();
        var scene = Object.FindAnyObjectByType<SlayRecruitSceneController>();
        Assert.True(Engine.RunUntil(() => scene.IsInitialized, 30));
        // The scene shows two recruit offers, one menu each.
        Assert.Equal(2, Object.FindObjectsByType<RecruitSlayMenu>(FindObjectsSortMode.None).Length);

        // The cursor starts on the left offer's RECRUIT.
        Press(KeyBindingManager.GameAction.Confirm);

        var party = ExpeditionState.Instance.party.PartyMembers;
        Assert.Equal(2, party.Count);
        Assert.NotEqual("fighter", party[1].currentJob.jobId);
    }
}
