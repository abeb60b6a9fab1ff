/*
 * Shows a status icon's description on the shared info bar, the inspect menu and a pointing finger
 * while the icon is hovered. Hover can start from pointer enter, from the accessibility cursor
 * through OnHovered, or from a manual hit test in TryForceHoverAtPointer. Every path ends in
 * ShowHover or EndHover. All instances share a set of enabled targets and one hoveredTarget, so at
 * most one icon owns the shared UI at a time. ShowHover does nothing until SetOwner and SetStatus
 * have supplied a unit and a status with header JSON.
 */
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// 2D collider hover target that shows status descriptions on the top info bar.
/// Configured per-icon via SetStatus.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class BattleEffectIconHoverTarget : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Enabled instances, added in OnEnable and removed in OnDisable. GetHoveredTarget scans this
    /// set for pointer hit tests.
    /// </summary>
    private static readonly HashSet<BattleEffectIconHoverTarget> ActiveTargets = new HashSet<BattleEffectIconHoverTarget>();
    private static readonly Vector2 ColliderSize = new Vector2(0.24f, 0.24f);
    /// <summary>
    /// Local offset of the finger anchor, 0.2 units to the right of the icon.
    /// </summary>
    private static readonly Vector3 FingerOffset = new Vector3(0.2f, 0f, 0f);
    /// <summary>
    /// The icon that currently owns the info bar, tooltip and finger. ShowHover sets it and
    /// EndHover clears it only when called on this instance.
    /// </summary>
    private static BattleEffectIconHoverTarget hoveredTarget;

    /// <summary>
    /// True only while the global target also has its own flag set.
    /// </summary>
    public static bool IsAnyIconHovered => hoveredTarget != null && hoveredTarget.isHovered;

    private IBattleUnitView owner;
    private StatusInstance status;
    private bool isHovered;
    private Transform fingerAnchor;

    /// <summary>
    /// Same check ShowHover makes on the status; when this is false, hovering shows nothing.
    /// </summary>
    public bool HasStatus => status != null && status.Header != null && status.Header.Json != null;
    public StatusInstance Status => status;

    public void SetOwner(IBattleUnitView view)
    {
        owner = view;
    }

    public void SetStatus(StatusInstance statusInstance)
    {
        status = statusInstance;
    }

    /// <summary>
    /// Reset runs in the editor when the component is added or reset, so the collider is set up
    /// outside play mode too.
    /// </summary>
    private void Reset()
    {
        EnsureCollider();
    }

    private void Awake()
    {
        EnsureCollider();
    }

    private void OnEnable()
    {
        ActiveTargets.Add(this);
    }

    private void OnDisable()
    {
        ActiveTargets.Remove(this);
        // Ends any hover so a disabled icon cannot leave its description and finger on screen.
        EndHover();
    }

    private void EnsureCollider()
    {
        // If the existing Collider2D is not a box, the cast yields null and a BoxCollider2D is
        // added next to it.
        BoxCollider2D box = GetComponent<Collider2D>() as BoxCollider2D;
        if (box == null)
        {
            box = gameObject.AddComponent<BoxCollider2D>();
        }

        // A trigger collider has no physical collision response, but OverlapPoint and pointer
        // events can still hit it.
        box.isTrigger = true;
        box.size = ColliderSize;
    }

    private Transform GetOrCreateFingerAnchor()
    {
        // The anchor is created once per icon and then reused.
        if (fingerAnchor != null)
        {
            return fingerAnchor;
        }

        GameObject anchorObj = new GameObject("FingerAnchor");
        // worldPositionStays is false, so FingerOffset is applied in the icon's local space.
        anchorObj.transform.SetParent(transform, false);
        anchorObj.transform.localPosition = FingerOffset;
        fingerAnchor = anchorObj.transform;
        return fingerAnchor;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        ShowHover(eventData);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        EndHover();
    }

    public static void ClearActiveHover()
    {
        if (hoveredTarget == null)
        {
            hoveredTarget = null;
            return;
        }

        // Ending the global target's hover also clears the shared UI.
        hoveredTarget.EndHover();
    }

    /// <summary>
    /// Prime hover state from the icon currently under the pointer.
    /// </summary>
    public static bool TryForceHoverAtPointer(PointerEventData eventData)
    {
        if (eventData == null)
        {
            return false;
        }

        BattleEffectIconHoverTarget target = GetHoveredTarget(eventData);
        if (target == null)
        {
            return false;
        }

        target.ShowHover(eventData);
        return true;
    }

    public static bool IsPointerOverAnyIcon(PointerEventData eventData)
    {
        return GetHoveredTarget(eventData) != null;
    }

    private static BattleEffectIconHoverTarget GetHoveredTarget(PointerEventData eventData)
    {
        if (eventData == null || ActiveTargets.Count == 0)
        {
            return null;
        }

        // Camera fallback order: enter camera, then press camera, then Camera.main. With no
        // camera, nothing can be hit.
        Camera eventCamera = eventData.enterEventCamera ?? eventData.pressEventCamera ?? Camera.main;
        if (eventCamera == null)
        {
            return null;
        }

        Vector3 worldPoint = eventCamera.ScreenToWorldPoint(eventData.position);
        // Only x and y are used, because the colliders are 2D.
        Vector2 point2d = new Vector2(worldPoint.x, worldPoint.y);
        // HashSet order is unspecified, so when icons overlap, the code does not define which one
        // wins.
        foreach (BattleEffectIconHoverTarget target in ActiveTargets)
        {
            // The null check also covers destroyed objects that are still in the set.
            if (target == null || !target.isActiveAndEnabled)
            {
                continue;
            }

            Collider2D collider = target.GetComponent<Collider2D>();
            if (collider != null && collider.OverlapPoint(point2d))
            {
                return target;
            }
        }

        return null;
    }

    // Accessibility cursor — mirrors the OnPointerEnter/Exit path above.
    public void OnHovered()
    {
        // There is no pointer event to consume, and passing true bypasses the keyboard-mode block.
        ShowHover(null, true);
    }

    public void OnUnhovered()
    {
        EndHover();
    }

    private void EndHover()
    {
        bool wasGlobalHover = hoveredTarget == this;
        // Returns early when this icon has neither flag set. If only the local flag is set, it is
        // cleared without touching shared UI that may belong to another icon.
        if (!isHovered && !wasGlobalHover)
        {
            return;
        }

        isHovered = false;
        if (!wasGlobalHover)
        {
            return;
        }

        hoveredTarget = null;
        InfoBoxController.Instance?.ClearHoverMessage();
        // Switches the inspect menu back from the tooltip to metadata.
        BattleInspectMenu.Instance?.ShowMetaData();
        BattleFingersManager.Instance?.ClearAllFingers();
    }

    // allowKeyboardNavigation: true only when the accessibility cursor is what
    // triggered this (OnHovered), so the KB-mode block below doesn't suppress it.
    private void ShowHover(PointerEventData eventData, bool allowKeyboardNavigation = false)
    {
        // While keyboard mode is active, pointer-driven hovers are ignored; only the accessibility
        // path gets through.
        if (!allowKeyboardNavigation && CursorModeService.IsKeyboardModeActive)
        {
            return;
        }

        // A player turn means a unit is taking its turn and that unit is not an enemy.
        if (!IsPlayerTurn())
        {
            return;
        }

        if (owner == null || owner.Unit == null)
        {
            return;
        }

        if (status == null || status.Header == null || status.Header.Json == null)
        {
            return;
        }

        // Clear prior hover if we moved directly between targets.
        if (hoveredTarget != null && hoveredTarget != this)
        {
            // The previous owner's EndHover clears the info bar and fingers before this icon
            // writes its own.
            hoveredTarget.EndHover();
        }

        hoveredTarget = this;
        isHovered = true;

        if (eventData != null)
        {
            // Marks the pointer event as used.
            eventData.Use();
        }

        // A Lua override description comes first; a null or empty result falls back to the JSON
        // text. If both are empty, no message is set, but the hover state and finger still apply.
        string description = LuaJsonOverrides.GetDescription(status.Header, new StatusLua(status));
        if (string.IsNullOrEmpty(description))
        {
            description = status.Header.Json.description;
        }

        if (!string.IsNullOrEmpty(description))
        {
            InfoBoxController.Instance?.SetHoverMessage(description);
            BattleInspectMenu.Instance?.ShowTooltip(description);
        }

        BattleFingersManager fingers = BattleFingersManager.Instance;
        if (fingers != null)
        {
            // Clearing first leaves only this icon's finger showing.
            fingers.ClearAllFingers();
            fingers.ShowFinger(GetOrCreateFingerAnchor());
        }
    }

    private static bool IsPlayerTurn()
    {
        BattleController controller = BattleController.Instance;
        return controller != null
            && controller.isTakingTurn
            && controller.currentUnit != null
            && !controller.currentUnit.IsEnemy;
    }
}
