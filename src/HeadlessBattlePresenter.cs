/*
 * Wraps one UnityBattlePresenter and hands it almost every call unchanged, returning its
 * coroutines as they are, so animations and UI run exactly as the inner presenter plays them. The
 * wrapper adds its own state only in the PlayerInputOpen flag, which the intro and the turn
 * callbacks set before passing on. Its two other members, IsInteractive and OnDefeat, answer for
 * themselves without reaching the inner presenter.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The battle presenter used when no one is watching. It forwards every cue to an inner
/// <see cref="UnityBattlePresenter"/>, reports itself as non-interactive, and tracks
/// whether the player's input is open.
/// </summary>
public class HeadlessBattlePresenter : IBattlePresenter
{
    /// <summary>
    /// Created with the wrapper and never replaced, so every forwarded call reaches the same inner
    /// instance and its state.
    /// </summary>
    private readonly UnityBattlePresenter inner = new UnityBattlePresenter();

    /// <summary>
    /// Fixed at false; the inner presenter is not consulted.
    /// </summary>
    public bool IsInteractive => false;

    /// <summary>
    /// Unlike the other cues, a defeat is not passed on, so the inner presenter gets no defeat call
    /// through this wrapper.
    /// </summary>
    public void OnDefeat() { }

    /// <summary>
    /// The intro: player input stays closed while it plays.
    /// </summary>
    public IEnumerator PlayIntro()
    {
        // The flag closes before the inner enumerator is returned, so it is already false when the
        // caller starts the intro. The enumerator is returned as is, so nothing here reopens input
        // when the intro finishes.
        PlayerInputOpen = false;
        return inner.PlayIntro();
    }

    public void BuildBattlefield(IReadOnlyList<BattleUnit> roster, string backgroundId) => inner.BuildBattlefield(roster, backgroundId);

    public void ShowScreenUI() => inner.ShowScreenUI();

    public void SnapAllActorsToPosition() => inner.SnapAllActorsToPosition();

    public int TurnListLength => inner.TurnListLength;

    public void HideCommandMenu() => inner.HideCommandMenu();

    public void OnActionBegin(BattleUnit caster) => inner.OnActionBegin(caster);

    public void OnTurnBegin(BattleUnit unit) => inner.OnTurnBegin(unit);

    /// <summary>True from the start of a player's turn until that turn ends.</summary>
    public bool PlayerInputOpen { get; private set; }

    public void OnPlayerTurnBegin(BattlePlayer player)
    {
        // Input opens before the inner presenter handles the turn start, so anything that handler
        // triggers already sees the flag true.
        PlayerInputOpen = true;
        inner.OnPlayerTurnBegin(player);
    }

    public void OnPlayerTurnEnd(BattlePlayer player)
    {
        // Closed before forwarding, mirroring OnPlayerTurnBegin, so the inner handler runs with
        // input already shut.
        PlayerInputOpen = false;
        inner.OnPlayerTurnEnd(player);
    }

    public void OnTurnEnd(BattleUnit unit)
    {
        // Any unit's turn end also closes input. If a player turn ends through both this and
        // OnPlayerTurnEnd, the second false is harmless, and a turn that never gets
        // OnPlayerTurnEnd still ends with input closed.
        PlayerInputOpen = false;
        inner.OnTurnEnd(unit);
    }

    public void ClearHover() => inner.ClearHover();

    public void SetHoverTargets(IEnumerable<BattleUnit> units) => inner.SetHoverTargets(units);

    public void ForceHover(BattleUnit unit) => inner.ForceHover(unit);

    public void RemoveHoverTarget(BattleUnit unit) => inner.RemoveHoverTarget(unit);

    public void UpdateTurnList(IReadOnlyList<ForecastEvent> events, BattleUnit previewedUnit = null) => inner.UpdateTurnList(events, previewedUnit);

    public void SetLockedMessage(string message) => inner.SetLockedMessage(message);

    public void ClearLockedMessage() => inner.ClearLockedMessage();

    public IEnumerator PlayIntentAnimation(ActionInstance action) => inner.PlayIntentAnimation(action);

    public void UpdateFingerPosition(BattleUnit hovered) => inner.UpdateFingerPosition(hovered);

    public void FlashUnit(BattleUnit unit, Color color, float duration, float strength) => inner.FlashUnit(unit, color, duration, strength);

    public void PlayReadyAnimation(BattleUnit unit) => inner.PlayReadyAnimation(unit);

    public void SetOverrideMessage(string message) => inner.SetOverrideMessage(message);

    public void ClearOverrideMessage(bool instantHide = false) => inner.ClearOverrideMessage(instantHide);

    public IEnumerator StepForward(BattleUnit unit) => inner.StepForward(unit);

    public IEnumerator StepBack(BattleUnit unit) => inner.StepBack(unit);

    public IEnumerator PlayEnemyAttackFlash(BattleUnit unit) => inner.PlayEnemyAttackFlash(unit);

    public void FlashScreen(Color color) => inner.FlashScreen(color);

    public IEnumerator PlayHealAnimation(BattleUnit unit, float duration, int amount, bool isCrit) => inner.PlayHealAnimation(unit, duration, amount, isCrit);

    public IEnumerator ShowMissText(BattleUnit unit) => inner.ShowMissText(unit);

    public void PlayDodgeText(BattleUnit unit) => inner.PlayDodgeText(unit);

    /// <summary>
    /// Damage, hit type and crit flag reach the inner presenter unchanged, and its coroutine is
    /// returned without being wrapped or awaited here.
    /// </summary>
    public IEnumerator PlayHitAnimation(BattleUnit unit, float duration, int damage, BattleController.HitType hitType, bool isCrit) =>
        inner.PlayHitAnimation(unit, duration, damage, hitType, isCrit);

    public void AddUnit(BattleEnemy enemy) => inner.AddUnit(enemy);

    public void PlayUnitIntroAsync(BattleEnemy enemy) => inner.PlayUnitIntroAsync(enemy);

    public void SnapActorToPosition(BattleEnemy enemy) => inner.SnapActorToPosition(enemy);

    public IEnumerator PlayDeathSequence(BattleUnit unit) => inner.PlayDeathSequence(unit);

    public IEnumerator MoveEnemyToRow(BattleEnemy enemy, int newRow) => inner.MoveEnemyToRow(enemy, newRow);

    public void RemoveUnit(BattleUnit unit) => inner.RemoveUnit(unit);

    /// <summary>
    /// Victory totals and loot go to the inner presenter untouched; the wrapper keeps no copy and
    /// changes no flag on victory.
    /// </summary>
    public void OnVictory(List<(PartyMember, int)> xpAllocations, List<(PartyMember, int)> jpAllocations, int totalXp, int totalJp, int totalGold, List<string> loot) =>
        inner.OnVictory(xpAllocations, jpAllocations, totalXp, totalJp, totalGold, loot);

    public void ClearLevelUpHighlight() => inner.ClearLevelUpHighlight();

    public void OnVictoryContinueClicked() => inner.OnVictoryContinueClicked();

    public void HighlightMemberForLevelUp(PartyMember member) => inner.HighlightMemberForLevelUp(member);
}
