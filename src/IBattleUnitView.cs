using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A battle unit's presentation: everything battle logic can do to, or ask of,
/// one battler's figure.
/// </summary>
public interface IBattleUnitView : IHoverTarget
{
    /// <summary>
    /// The battle unit this figure presents.
    /// </summary>
    BattleUnit Unit { get; }
    Transform Root { get; }
    /// <summary>Anchor by BattleAnchor id.</summary>
    Transform GetAnchor(BattleAnchor anchor);

    /// <summary>Coroutine host for routines that drive this unit's presentation.</summary>
    Coroutine StartCoroutine(IEnumerator routine);

    // ---- animation
    void PlayAnimation(string clip, float speed = 1f);
    /// <summary>Plays the clip for duration seconds; the routine runs until done.</summary>
    IEnumerator PlayAnimationForDurationBlocking(string clip, float duration, float speed = 1f);
    /// <summary>Plays the clip for duration seconds, then reverts to revertTo.
    /// The non-blocking counterpart of PlayAnimationForDurationBlocking.</summary>
    void PlayAnimationWithDuration(string clip, float duration, float speed = 1f, string revertTo = "");
    /// <summary>
    /// Coroutine that returns once the named clip stops playing.
    /// </summary>
    IEnumerator WaitForAnimationEnd(string clip);
    string CurrentAnimation { get; }
    /// <summary>Snaps to the idle pose.</summary>
    void PlayIdlePose();
    /// <summary>Refreshes the unit's appearance.</summary>
    void RefreshAppearance();
    /// <summary>The unit's portrait sprite, in the idle pose when asked.</summary>
    Sprite GetPortrait(bool idlePose);

    // ---- color effects
    IEnumerator FlashColor(Color color, float duration, float strength);
    /// <summary>
    /// SetTint and ClearTint replace the base tint, while PushTint and PopTint stack over it; each
    /// push needs a matching pop.
    /// </summary>
    void SetTint(Color tint);
    void ClearTint();
    void PushTint(Color tint);
    void PopTint();
    /// <summary>Adds a pulsing outline tint under the given id.</summary>
    void AddOutlinePulse(string id, Color color);
    /// <summary>
    /// Takes the same id given to AddOutlinePulse, so several pulses can coexist and be removed
    /// separately.
    /// </summary>
    void RemoveOutlinePulse(string id);
    void SetHoverTint(bool on);
    void SetHoverRaise(bool raised);
    void SetTargetHighlight(bool on);
    void SetTurnMarker(bool on);

    // ---- position
    Vector3 Position { get; }
    /// <summary>
    /// World position offset from the figure by the given 2D amount, without moving it.
    /// </summary>
    Vector3 GetOffsetPosition(Vector2 offset);
    IEnumerator MoveByOffset(Vector2 offset, float duration);
    IEnumerator MoveToPosition(Vector3 position, float duration);
    /// <summary>
    /// height is the arc's peak above the straight path between start and end.
    /// </summary>
    IEnumerator MoveArcToPosition(Vector3 position, float height, float duration);
    IEnumerator MoveHome(float duration);
    /// <summary>Offset applied on top of the unit's home position.</summary>
    void SetBodyOffset(Vector2 offset);
    /// <summary>
    /// Puts the figure back on its home position with no body offset.
    /// </summary>
    void ResetBodyOffset();
    /// <summary>
    /// Bobs the figure around baseOffset at the given speed and amplitude until DisableFlightHover.
    /// </summary>
    void EnableFlightHover(float speed, float amplitude, float baseOffset);
    void DisableFlightHover();

    /// <summary>One entry per visible effect icon.</summary>
    List<BattleEffectIconHoverTarget> GetActiveEffectIconHoverTargets();
    /// <summary>
    /// Bars drawn in world space over the figure.
    /// </summary>
    BattleBarWidget WorldBars { get; }
}
