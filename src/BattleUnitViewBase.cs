using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// What every battle figure shares: the unit it shows, its place, and how the pointer and the
/// cursor reach it. Hovering a figure hovers its unit; a left click confirms it as the target
/// being chosen, a right click toggles its status panel, as on its HUD row. How a figure looks
/// and moves is up to each kind of figure.
/// </summary>
public abstract class BattleUnitViewBase : MonoBehaviour, IBattleUnitView,
    IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler, IPointerClickHandler
{
    public BattleUnit unit;

    public void Bind(BattleUnit unit)
    {
        this.unit = unit;
    }

    public BattleUnit Unit => unit;
    public Transform Root => transform;
    public Vector3 Position => transform.position;
    public Vector3 GetOffsetPosition(Vector2 offset) => transform.position + (Vector3)offset;

    // ---- hover

    public virtual void OnHovered()
    {
        if (unit != null) BattleUnitHover.Hover(unit);
    }

    public virtual void OnUnhovered()
    {
        if (unit != null) BattleUnitHover.Unhover(unit);
    }

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        if (!CursorModeService.IsKeyboardModeActive) OnHovered();
    }

    public virtual void OnPointerMove(PointerEventData eventData)
    {
        if (!BattleCursorNavigator.UsingKeyboard && BattleUnitHover.Current != unit) OnHovered();
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        OnUnhovered();
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (unit == null || eventData.used) return;
        if (eventData.button == PointerEventData.InputButton.Right)
            BattleUnitHover.ToggleStatusDisplay(unit, false);
        else if (eventData.button == PointerEventData.InputButton.Left && BattleController.Instance != null)
        {
            eventData.Use();
            BattleUnitHover.ConfirmTarget(unit);
        }
    }

    // ---- presentation, per kind of figure

    public abstract Transform GetAnchor(BattleAnchor anchor);
    public abstract string CurrentAnimation { get; }
    public abstract void PlayAnimation(string animationName, float speed = 1f);
    public abstract IEnumerator PlayAnimationForDurationBlocking(string animationName, float duration, float speed = 1f);
    public abstract void PlayAnimationWithDuration(string animationName, float duration, float speed = 1f, string revertTo = "");
    public abstract IEnumerator WaitForAnimationEnd(string animationName);
    public abstract void PlayIdlePose();
    public abstract void RefreshAppearance();
    public abstract Sprite GetPortrait(bool idlePose);

    public abstract IEnumerator FlashColor(Color color, float duration, float flashStrength);
    public abstract void SetTint(Color tint);
    public abstract void ClearTint();
    public abstract void PushTint(Color tint);
    public abstract void PopTint();
    public abstract void AddOutlinePulse(string id, Color color);
    public abstract void RemoveOutlinePulse(string id);
    public abstract void SetHoverTint(bool on);
    public abstract void SetHoverRaise(bool on);
    public abstract void SetTargetHighlight(bool on);
    public abstract void SetTurnMarker(bool on);

    public abstract IEnumerator MoveByOffset(Vector2 offset, float duration);
    public abstract IEnumerator MoveToPosition(Vector3 position, float duration);
    public abstract IEnumerator MoveArcToPosition(Vector3 position, float height, float duration);
    public abstract IEnumerator MoveHome(float duration);
    public abstract void SetBodyOffset(Vector2 offset);
    public abstract void ResetBodyOffset();
    public abstract void EnableFlightHover(float speed, float amplitude, float baseOffset);
    public abstract void DisableFlightHover();

    public abstract List<BattleEffectIconHoverTarget> GetActiveEffectIconHoverTargets();
    public abstract BattleBarWidget WorldBars { get; }
}
