/*
 * Implements IBattlePresenter by forwarding battle logic to the Unity scene. The stage behind
 * BattleStage.Current builds, moves, adds and removes actors, and BattleView.Instance runs the
 * HUD, turn list and cursor navigator. InfoBoxController shows messages, and BattleStage's Raise
 * methods announce turn, action, hit and heal events. Units reach the stage and HUD through
 * BuildBattlefield or AddUnit; per-unit methods look their view up with BattleStage.ViewFor and
 * return early when none is found. IEnumerator methods must be driven by the caller, while the
 * void methods that animate start their own coroutine on a view or BattleView.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UnityBattlePresenter : IBattlePresenter
{
    /// <summary>
    /// The battle stage, resolved through the coupling point (<see cref="BattleStage.Current"/>)
    /// rather than wired by reflection.
    /// </summary>
    private static IBattleStage Stage => BattleStage.Current;

    // Stage
    public void BuildBattlefield(IReadOnlyList<BattleUnit> roster, string backgroundId)
    {
        // Hover targets are read from BattleStage only after Build and BuildHud have received the
        // roster; the background is set last.
        Stage.Build(roster);
        BattleView.Instance.BuildHud(roster);
        BattleView.Instance.CursorNavigator?.SetHoverTargets(BattleStage.AllHoverTargets());
        Stage.SetBackground(backgroundId);
    }

    public IEnumerator PlayIntro()
    {
        // Returns the stage's intro coroutine without starting it; the caller runs it.
        return Stage.PlayIntro();
    }

    public void ShowScreenUI()
    {
        BattleView.Instance.ShowScreenUI();
    }

    public void SnapAllActorsToPosition()
    {
        Stage.SnapAllHome();
    }

    /// <summary>
    /// Returns the total number of entries in the turn list panel (party + enemy).
    /// </summary>
    public int TurnListLength => BattleView.Instance != null
        ? BattleView.Instance.TurnEntryCount
        : 0;

    // Turn flow
    public void HideCommandMenu()
    {
        BattleView.Instance.HideCommandMenu();
    }

    public void OnActionBegin(BattleUnit caster)
    {
        BattleView.Instance.OnActionBegin(caster);
        // The HUD reacts first, then the action-began event is raised; turn begin and end below
        // follow the same order.
        BattleStage.RaiseActionBegan(caster);
    }

    public void OnTurnBegin(BattleUnit unit)
    {
        BattleView.Instance.OnTurnBegin(unit);
        BattleStage.RaiseTurnBegan(unit);
    }

    public void OnPlayerTurnBegin(BattlePlayer player)
    {
        BattleView.Instance.OnPlayerTurnBegin(player);
    }

    public void OnPlayerTurnEnd(BattlePlayer player)
    {
        // The player argument is not used; ending a player turn only hides the command menu.
        BattleView.Instance.HideCommandMenu();
    }

    public void OnTurnEnd(BattleUnit unit)
    {
        BattleView.Instance.OnTurnEnd(unit);
        BattleStage.RaiseTurnEnded(unit);
    }

    public void ClearHover()
    {
        // A no-op when there is no BattleView or no navigator.
        BattleView.Instance?.CursorNavigator?.ClearHover();
    }

    public void SetHoverTargets(IEnumerable<BattleUnit> units)
    {
        // BattleStage maps the units to their hover targets before the navigator receives them.
        BattleView.Instance?.CursorNavigator?.SetHoverTargets(BattleStage.HoverTargetsFor(units));
    }

    public void ForceHover(BattleUnit unit)
    {
        IHoverTarget target = BattleStage.ViewFor(unit);
        if (target != null)
        {
            BattleView.Instance?.CursorNavigator?.ForceHover(target, false);
        }
    }

    public void RemoveHoverTarget(BattleUnit unit)
    {
        // Only views that are MonoBehaviours can be removed, because the navigator takes the
        // component.
        if (BattleStage.ViewFor(unit) is MonoBehaviour view)
        {
            BattleView.Instance?.CursorNavigator?.RemoveHoverTarget(view);
        }
    }

    public void UpdateTurnList(IReadOnlyList<ForecastEvent> events, BattleUnit previewedUnit = null)
    {
        BattleView.Instance.UpdateTurnList(events, previewedUnit);
    }

    public void SetLockedMessage(string message)
    {
        InfoBoxController.Instance.SetLockedMessage(message);
    }

    public void ClearLockedMessage()
    {
        InfoBoxController.Instance.ClearLockedMessage();
    }

    // Animations
    public IEnumerator PlayIntentAnimation(ActionInstance action)
    {
        BattleView bv = BattleView.Instance;
        BattleFingersManager fingerManager = BattleFingersManager.Instance;
        // Without both managers the coroutine ends at once, before any sound plays.
        if (bv == null || fingerManager == null)
        {
            yield break;
        }

        // The charge sound plays even if no target anchor is found below.
        BattleSounds.PlayDefault("charge");

        IBattleUnitView casterView = BattleStage.ViewFor(action.caster);
        // Null targets and targets without a Finger anchor are dropped; for example, three targets
        // with one null yield two anchors.
        List<Transform> targetAnchors = action.targets
            .Where(t => t != null)
            .Select(t => BattleStage.HudAnchor(t, BattleAnchor.Finger))
            .Where(anchor => anchor != null)
            .ToList();

        if (targetAnchors.Count == 0)
        {
            yield break;
        }

        List<BattleFinger> spawnedFingers = new List<BattleFinger>();

        foreach (Transform anchor in targetAnchors)
        {
            // Enemy casters get EnemyIntentColor; player casters pass null.
            Color? intentColor = GetIntentColor(action.caster);
            BattleFinger finger = fingerManager.ShowFinger(
                anchor, null, true, false, action, false, string.Empty, intentColor);

            if (finger == null)
            {
                continue;
            }

            // The finger is pinned to the anchor's current position instead of following the
            // anchor.
            finger.transform.position = anchor.position;
            finger.SetFollowAnchor(false);
            spawnedFingers.Add(finger);
        }

        // ShowFinger can return null, so it is possible that no finger was spawned.
        if (spawnedFingers.Count == 0)
        {
            yield break;
        }

        // Wiggle the pointers on their targets. Duration 0 skips the wait; fast battle
        // mode halves it.
        InternalSettings wiggleSettings = MasterSettings.Instance?.internalSettings;
        // Defaults apply when settings are missing: 2 seconds, amplitude 0.05, speed 10. In fast
        // mode the 2 seconds becomes 1.
        float wiggleDuration = wiggleSettings?.intentWiggleDuration ?? 2f;
        float wiggleAmplitude = wiggleSettings?.intentWiggleAmplitude ?? 0.05f;
        float wiggleSpeed = wiggleSettings?.intentWiggleSpeed ?? 10f;
        if (BattleInputHandler.SpeedLevel >= 2) // BattleSpeed.Fast
        {
            wiggleDuration *= 0.5f;
        }

        // Flash the caster white for the length of the wiggle.
        if (casterView != null)
        {
            float animationSpeed = MasterSettings.Instance != null
                ? MasterSettings.Instance.gameplayOptions.animationSpeed
                : 1f;
            // The flash length scales with animation speed and never drops below 0.01; for
            // example, a 1 s wiggle at speed 1.5 flashes for 1.5 s, and a 0 s wiggle flashes for
            // 0.01 s.
            float flashTime = Mathf.Max(wiggleDuration * animationSpeed, 0.01f);

            // Started on the caster's view and not awaited, so it runs alongside the wiggle.
            casterView.StartCoroutine(casterView.FlashColor(Color.white, flashTime, 0.5f));
        }

        foreach (BattleFinger finger in spawnedFingers)
        {
            finger.StartWiggle(wiggleAmplitude, wiggleSpeed, wiggleDuration);
        }

        // A zero or negative duration still yields one frame before the fingers are removed.
        if (wiggleDuration > 0f)
        {
            yield return new WaitForSeconds(wiggleDuration);
        }
        else
        {
            yield return null;
        }

        // Fingers are removed only after the wait, whatever the wiggle's own duration did.
        foreach (BattleFinger finger in spawnedFingers)
        {
            fingerManager.RemoveFinger(finger);
        }
    }

    private static Color? GetIntentColor(BattleUnit caster)
    {
        // A missing or non-enemy caster gets no colour.
        if (caster == null || !caster.IsEnemy)
        {
            return null;
        }

        return BattleFingersManager.EnemyIntentColor;
    }

    public void UpdateFingerPosition(BattleUnit hovered)
    {
        // The world finger moves to the unit's Root anchor; nothing happens if that anchor is
        // missing.
        Transform rootAnchor = BattleStage.HudAnchor(hovered, BattleAnchor.Root);
        if (rootAnchor != null)
        {
            BattleView.Instance.BattleFingers.UpdateWorldFinger(rootAnchor.position);
        }
    }

    public void PlayReadyAnimation(BattleUnit unit)
    {
        BattleStage.ViewFor(unit)?.PlayIdlePose();
    }

    public void FlashUnit(BattleUnit unit, Color color, float duration, float strength)
    {
        // The property pattern matches any non-null view.
        if (BattleStage.ViewFor(unit) is { } view)
        {
            view.StartCoroutine(view.FlashColor(color, duration, strength));
        }
    }

    public void SetOverrideMessage(string message)
    {
        InfoBoxController.Instance?.SetOverrideMessage(message);
    }

    public void ClearOverrideMessage(bool instantHide = false)
    {
        InfoBoxController.Instance?.ClearOverrideMessage(instantHide);
    }

    public IEnumerator StepForward(BattleUnit unit)
    {
        IBattleUnitView view = BattleStage.ViewFor(unit);
        if (view != null)
        {
            // Steps 0.2 units left over 0.1 s; StepBack moves the same distance right, so the two
            // calls cancel out.
            yield return view.MoveByOffset(new Vector2(-0.2f, 0f), 0.1f);
        }
    }

    public IEnumerator StepBack(BattleUnit unit)
    {
        IBattleUnitView view = BattleStage.ViewFor(unit);
        if (view != null)
        {
            yield return view.MoveByOffset(new Vector2(0.2f, 0f), 0.1f);
        }
    }

    public IEnumerator PlayEnemyAttackFlash(BattleUnit unit)
    {
        IBattleUnitView view = BattleStage.ViewFor(unit);
        if (view == null)
        {
            yield break;
        }
        // Two 0.15 s white flashes with a 0.15 s pause between them take about 0.45 s.
        yield return view.FlashColor(Color.white, 0.15f, 0.5f);
        yield return Wait.WaitForSeconds(0.15f);
        yield return view.FlashColor(Color.white, 0.15f, 0.5f);
    }

    public void FlashScreen(Color color)
    {
        ScreenFlashManager.Instance?.Flash(color, -1f);
    }

    public IEnumerator PlayHealAnimation(BattleUnit unit, float duration, int amount, bool isCrit)
    {
        IBattleUnitView view = BattleStage.ViewFor(unit);
        if (view == null)
        {
            yield break;
        }

        // The healed event is raised before the visuals. Flash and number then run one after
        // another, and the idle pose is restored at the end.
        BattleStage.RaiseUnitHealed(unit, amount, isCrit);

        yield return view.FlashColor(Color.green, duration, 0.5f);
        yield return BattleView.Instance.ShowCombatNumberBlocking(
            unit, amount, BattleController.HitType.HEAL, isCrit);
        PlayReadyAnimation(unit);
    }

    public IEnumerator ShowMissText(BattleUnit unit)
    {
        // Returns the blocking coroutine; PlayDodgeText starts it on BattleView without waiting
        // for it.
        return BattleView.Instance.ShowCombatNumberTextBlocking(unit, "MISS");
    }

    public void PlayDodgeText(BattleUnit unit)
    {
        BattleView.Instance?.StartCoroutine(ShowMissText(unit));
    }

    public IEnumerator PlayHitAnimation(BattleUnit unit, float duration, int damage,
                                        BattleController.HitType hitType, bool isCrit)
    {
        IBattleUnitView view = BattleStage.ViewFor(unit);
        if (view == null)
        {
            yield break;
        }

        // The hit event is raised before any of the three animations start.
        BattleStage.RaiseUnitHit(unit, damage, hitType, isCrit);

        // Run the hit-flash, the clip-driven hit animation, and the floating number
        // together. They may finish at different times; wait for all of them.
        IEnumerator flash = view.FlashColor(Color.red, duration, 0.5f);
        IEnumerator clip = PlayHitAnimationClip(view, duration);
        IEnumerator combatNumber = BattleView.Instance.ShowCombatNumberBlocking(
            view.Unit, damage, hitType, isCrit);

        yield return LuaExecutor.Instance.RunConcurrently(flash, clip, combatNumber);
    }

    private static IEnumerator PlayHitAnimationClip(IBattleUnitView view, float duration)
    {
        // Enemies skip the clip, so only the flash and the number play for them.
        if (view.Unit.IsEnemy)
        {
            yield break;
        }

        // A null animation becomes "", so the unit falls back to its idle pose after the hit.
        string prev = view.CurrentAnimation ?? "";
        view.PlayAnimation("hit", 1f);
        yield return Wait.WaitForSeconds(duration);

        if (!string.IsNullOrEmpty(prev))
        {
            view.PlayAnimation(prev, 1f);
        }
        else
        {
            view.PlayIdlePose();
        }
    }

    // Death / movement / row changes
    public void AddUnit(BattleEnemy enemy)
    {
        // Ask the stage for the new unit's home (which re-tiers the row) or it
        // would be placed with the old positions.
        Stage.AddUnit(enemy);
        // The HUD entry is added between stage placement and snapping the actor to its home.
        BattleView.Instance.AddUnitHud(enemy);
        Stage.SnapHome(enemy);

        if (BattleStage.ViewFor(enemy) is MonoBehaviour enemyView)
        {
            // The enemy becomes hoverable only if its view is a MonoBehaviour.
            BattleView.Instance.CursorNavigator?.AddHoverTarget(enemyView);
        }
    }

    public void PlayUnitIntroAsync(BattleEnemy enemy)
    {
        // Runs on BattleView without being awaited, so the caller continues at once.
        BattleView.Instance.StartCoroutine(Stage.PlayUnitIntro(enemy));
    }

    /// <summary>
    /// Snaps the actor to its actual row/tier position without animation.
    /// </summary>
    public void SnapActorToPosition(BattleEnemy enemy)
    {
        Stage.SnapHome(enemy);
    }

    public IEnumerator PlayDeathSequence(BattleUnit unit)
    {
        // The death sound plays for every unit, but only enemies with a view animate and get a
        // placeholder.
        BattleSounds.PlayDefault("death");

        if (!unit.IsEnemy)
        {
            yield break;
        }

        if (BattleStage.ViewFor(unit) == null)
        {
            yield break;
        }

        yield return Stage.PlayDeath(unit);
        // One frame passes after the death animation before the turn-list entry becomes a
        // placeholder.
        yield return null;
        BattleView.Instance?.ReplaceEnemyEntryWithPlaceholder(unit);
    }

    public IEnumerator MoveEnemyToRow(BattleEnemy enemy, int newRow)
    {
        IBattleUnitView view = BattleStage.ViewFor(enemy);
        if (view == null)
        {
            yield break;
        }

        // Update the left turn-list position immediately
        BattleView.Instance.UpdateEnemyEntryPosition(enemy);

        // Returns the actor to its home over 0.25 s; the row argument itself is not read here.
        yield return view.MoveHome(0.25f);
    }

    public void RemoveUnit(BattleUnit unit)
    {
        // A unit without a view is left entirely alone, including its HUD.
        if (BattleStage.ViewFor(unit) == null)
        {
            return;
        }

        // Hover state is cleared before the HUD and the stage drop the unit.
        RemoveHoverTarget(unit);
        ClearHover();

        BattleView.Instance?.RemoveUnitHud(unit);
        Stage.RemoveUnit(unit);
    }

    // Victory / defeat
    public void OnVictory(
        List<(PartyMember member, int xpAwarded)> xpAllocations,
        List<(PartyMember member, int jpAwarded)> jpAllocations,
        int totalXp,
        int totalJp,
        int totalGold,
        List<string> loot)
    {
        BattleView.Instance.OnVictory(xpAllocations, jpAllocations, totalXp, totalJp, totalGold, loot);
    }

    public bool IsInteractive => true;

    public void OnDefeat()
    {
        // Scaled time is frozen before the game-over window is shown.
        Time.timeScale = 0f;
        GameOverWindow.Show();
    }

    public void ClearLevelUpHighlight()
    {
        BattleView.Instance.ClearLevelUpHighlight();
    }

    public void OnVictoryContinueClicked()
    {
        BattleView.Instance.OnVictoryContinueClicked();
    }

    public void HighlightMemberForLevelUp(PartyMember member)
    {
        BattleView.Instance.HighlightMemberForLevelUp(member);
    }
}
