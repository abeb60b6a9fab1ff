/*
 * Presentation contract that battle logic drives: it builds the battlefield from a roster and
 * background id, reacts to turn and action hooks, tracks hover targets, shows locked and override
 * messages and the turn-order forecast, and plays unit animations, deaths, row moves and the
 * victory or defeat screens. Members returning IEnumerator are Unity coroutine routines that a
 * caller can yield on to wait for the visual to finish, while void members offer no such wait.
 * Units that join or leave mid-battle go through AddUnit and RemoveUnit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public interface IBattlePresenter {
    void BuildBattlefield(IReadOnlyList<BattleUnit> roster, string backgroundId);
    IEnumerator PlayIntro();
    void ShowScreenUI();
    void SnapAllActorsToPosition();
    int TurnListLength { get; }
    void HideCommandMenu ();
    void OnActionBegin (BattleUnit caster);
    void OnTurnBegin(BattleUnit unit);
    void OnPlayerTurnBegin(BattlePlayer player);
    void OnPlayerTurnEnd(BattlePlayer player);
    void OnTurnEnd (BattleUnit unit);
    void ClearHover();
    void SetHoverTargets(IEnumerable<BattleUnit> units);
    void ForceHover(BattleUnit unit);
    void RemoveHoverTarget(BattleUnit unit);
    /// <summary>
    /// previewedUnit defaults to null, so a caller that previews no unit can pass just the forecast
    /// events.
    /// </summary>
    void UpdateTurnList (IReadOnlyList<ForecastEvent> events, BattleUnit previewedUnit = null);
    void SetLockedMessage(string message);
    void ClearLockedMessage();
    IEnumerator PlayIntentAnimation(ActionInstance action);
    void UpdateFingerPosition(BattleUnit hovered);
    void PlayReadyAnimation(BattleUnit unit);
    void FlashUnit(BattleUnit unit, Color color, float duration, float strength);
    void SetOverrideMessage(string message);
    /// <summary>
    /// instantHide defaults to false, so a plain call asks for the non-instant hide.
    /// </summary>
    void ClearOverrideMessage(bool instantHide = false);
    IEnumerator StepForward(BattleUnit unit);
    IEnumerator StepBack(BattleUnit unit);
    IEnumerator PlayEnemyAttackFlash(BattleUnit unit);
    void FlashScreen(Color color);
    IEnumerator PlayHealAnimation(BattleUnit unit, float duration, int amount, bool isCrit);
    IEnumerator ShowMissText(BattleUnit unit);
    /// <summary>Shows a miss over the unit without holding up the hit that missed.</summary>
    void PlayDodgeText(BattleUnit unit);
    IEnumerator PlayHitAnimation(BattleUnit unit, float duration, int damage, BattleController.HitType hitType, bool isCrit);
    void AddUnit(BattleEnemy enemy);
    void PlayUnitIntroAsync(BattleEnemy enemy);
    void SnapActorToPosition(BattleEnemy enemy);
    IEnumerator PlayDeathSequence(BattleUnit unit);
    IEnumerator MoveEnemyToRow(BattleEnemy enemy, int newRow);
    void RemoveUnit(BattleUnit unit);

    /// <summary>
    /// Each allocation list pairs a party member with the amount it was awarded, and the totals
    /// come as separate arguments alongside those lists.
    /// </summary>
    void OnVictory(List<(PartyMember member, int xpAwarded)> xpAllocations,
        List<(PartyMember member, int jpAwarded)> jpAllocations,
        int totalXp, int totalJp, int totalGold, List<string> loot);

    bool IsInteractive { get; }
    void OnDefeat();
    void ClearLevelUpHighlight();
    void OnVictoryContinueClicked();
    void HighlightMemberForLevelUp(PartyMember member);
}
