/*
 * One row of the battle turn list, showing a single forecast event. UpdateTurnEntry fills the
 * name, portrait, action label and colors, and for a previewed action starts a slide-and-squish
 * animation. Update recomputes the tick countdown every frame from the live unit's stats rather
 * than trusting the stored forecast. Hovering arrives through OnHovered and OnUnhovered, either
 * from the pointer events here or from a HoverSelectable that manages this entry. The shared hover
 * visuals are guarded by a claim on one scope, so only the owner clears them. A right click
 * toggles the unit's status display.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(HoverSelectable))]
public class TurnEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Every entry uses this same key, so all of them compete for one hover owner through
    /// HoverStateOwnerGuard.
    /// </summary>
    private const string HoverScope = "battle.turn_list";

    public TextMeshProUGUI NameText { get; private set; }
    public TextMeshProUGUI ActionText { get; private set; }
    public TextMeshProUGUI TickText { get; private set; }
    public Image SpriteImage { get; private set; }
    public Image Background { get; private set; }
    public RectTransform ContentWrapper { get; private set; }

    [Header("Preview Settings")]
    [SerializeField] private float previewOffsetX = 30f;
    [SerializeField] private float slideSpeed = 8f;
    [SerializeField] private float squishScale = 1.1f;
    [SerializeField] private float squishDuration = 0.1f;

    /// <summary>
    /// Stays white if there is no sprite child; DisableHoverTint restores this value.
    /// </summary>
    private Color originalSpriteColor = Color.white;
    private CanvasGroup canvasGroup;
    /// <summary>
    /// Captured in Awake before any preview offset, so the slide and the reset both return to the
    /// authored position.
    /// </summary>
    private Vector2 originalContentPosition;
    private Coroutine slideCoroutine;
    private Coroutine squishCoroutine;
    private ForecastEvent currentForecast;
    private bool _isHovered;

    public ForecastEvent Forecast => currentForecast;

    /// <summary>True while this entry holds the shared hover scope.</summary>
    public bool IsHovered => _isHovered;

    private void Awake()
    {
        // Children are found by path; a missing child leaves its property null.
        ContentWrapper = transform.Find("ContentWrapper")?.GetComponent<RectTransform>();
        NameText = ContentWrapper?.Find("OffsetContainer/Name")?.GetComponent<TextMeshProUGUI>();
        ActionText = ContentWrapper?.Find("OffsetContainer/Action")?.GetComponent<TextMeshProUGUI>();
        TickText = ContentWrapper?.Find("OffsetContainer/TickText")?.GetComponent<TextMeshProUGUI>();
        SpriteImage = ContentWrapper?.Find("OffsetContainer/Sprite")?.GetComponent<Image>();
        Background = ContentWrapper?.GetComponent<Image>();

        if (SpriteImage != null)
            originalSpriteColor = SpriteImage.color;

        if (ContentWrapper != null)
            originalContentPosition = ContentWrapper.anchoredPosition;

        // Added if missing, so UpdateTurnEntry can always toggle blocksRaycasts.
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

        Selectable selectable = GetComponent<Selectable>();
        if (selectable != null)
        {
            Navigation nav = selectable.navigation;
            // With no automatic navigation, controller input never moves onto or off this entry by
            // itself.
            nav.mode = Navigation.Mode.None;
            selectable.navigation = nav;
        }
    }

    public void UpdateTurnEntry(ForecastEvent forecastEvent, bool isPreviewedAction = false)
    {
        // Empty slot: content is hidden, raycasts are blocked so it can't be hovered or clicked,
        // and the null forecast makes the hover and tick code return early.
        if (forecastEvent == null || forecastEvent.Unit == null)
        {
            currentForecast = null;
            if (ContentWrapper != null)
                ContentWrapper.gameObject.SetActive(false);

            if (canvasGroup != null)
                canvasGroup.blocksRaycasts = false;

            if (TickText != null)
                TickText.text = string.Empty;

            return;
        }

        if (ContentWrapper != null)
            ContentWrapper.gameObject.SetActive(true);

        // A previewed entry ignores the pointer while it is shown.
        if (canvasGroup != null)
            canvasGroup.blocksRaycasts = !isPreviewedAction;

        currentForecast = forecastEvent;
        RefreshTickText();
        NameText.text = forecastEvent.Unit.UnitName;
        SpriteImage.sprite = BattleStage.ViewFor(forecastEvent.Unit)?.GetPortrait(false);
        ActionText.text = "";

        if (forecastEvent.Unit.IsEnemy)
        {
            NameText.color = MasterSettings.Instance.colorSettings.turnListEnemyTextColor;
            Background.color = MasterSettings.Instance.colorSettings.turnListEnemyColor;
        }
        else
        {
            NameText.color = MasterSettings.Instance.colorSettings.turnListAllyTextColor;
            Background.color = MasterSettings.Instance.colorSettings.turnListAllyColor;
        }

        // Label precedence: a charge completing shows the action, then crowd control shows the
        // status name, and a plain ally turn swaps to the alternate portrait. Plain enemy turns
        // keep an empty label.
        if (forecastEvent.Action != null && forecastEvent.IsChargeCompletion)
        {
            ActionText.text = forecastEvent.Action.GetDisplayName();

            if (forecastEvent.Action.Source.Type == ActionType.Spell)
            {
                ActionText.color = MasterSettings.Instance.colorSettings.turnListSpellTextColor;
                Background.color = MasterSettings.Instance.colorSettings.turnListSpellColor;
            }
            else
            {
                ActionText.color = MasterSettings.Instance.colorSettings.turnListCombatArtTextColor;
                Background.color = MasterSettings.Instance.colorSettings.turnListCombatArtColor;
            }
        }
        else if (forecastEvent.CrowdControlStatus != null)
        {
            ActionText.text = forecastEvent.CrowdControlStatus.Header.Json.displayName;
            ActionText.color = MasterSettings.Instance.colorSettings.ccTextColorOpaque;
            Background.color = MasterSettings.Instance.colorSettings.turnListCcColor;
        }
        else if (!forecastEvent.Unit.IsEnemy)
        {
            SpriteImage.sprite = BattleStage.ViewFor(forecastEvent.Unit)?.GetPortrait(true);
        }

        if (ContentWrapper != null)
        {
            // Both animations are stopped first, so a refresh during a preview never leaves two
            // coroutines driving the same transform.
            if (slideCoroutine != null)
                StopCoroutine(slideCoroutine);

            if (squishCoroutine != null)
                StopCoroutine(squishCoroutine);

            if (isPreviewedAction)
            {
                // Starts previewOffsetX to the right (30 by default) and slides back, while the
                // scale pops and settles.
                ContentWrapper.anchoredPosition = originalContentPosition + new Vector2(previewOffsetX, 0f);
                ContentWrapper.localScale = Vector3.one;

                squishCoroutine = StartCoroutine(SquishEffect());
                slideCoroutine = StartCoroutine(SlideBackCoroutine());
                
                // The preview color replaces any color chosen above.
                Background.color = MasterSettings.Instance.colorSettings.turnListNewColor;
            }
            else
            {
                ContentWrapper.anchoredPosition = originalContentPosition;
                ContentWrapper.localScale = Vector3.one;
            }
        }
    }

    private IEnumerator SlideBackCoroutine()
    {
        // Each frame moves the fraction deltaTime * slideSpeed of the remaining gap. At 60 fps
        // with speed 8, that is about 13% per frame. It snaps once within 0.1 units. Lerp clamps t
        // at 1, so a long frame lands exactly.
        while (Vector2.Distance(ContentWrapper.anchoredPosition, originalContentPosition) > 0.1f)
        {
            ContentWrapper.anchoredPosition = Vector2.Lerp(
                ContentWrapper.anchoredPosition,
                originalContentPosition,
                Time.deltaTime * slideSpeed);

            yield return null;
        }

        ContentWrapper.anchoredPosition = originalContentPosition;
    }

    private IEnumerator SquishEffect()
    {
        ContentWrapper.localScale = Vector3.one * squishScale;
        float elapsed = 0f;

        // On the last frame t can pass 1, which Lerp clamps. The final assignment guarantees
        // exactly scale 1.
        while (elapsed < squishDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / squishDuration;
            ContentWrapper.localScale = Vector3.Lerp(Vector3.one * squishScale, Vector3.one, t);
            yield return null;
        }

        ContentWrapper.localScale = Vector3.one;
    }

    private void Update()
    {
        // Charge and readiness change continuously, so the countdown is refreshed every frame.
        RefreshTickText();
    }

    private void RefreshTickText()
    {
        if (TickText == null)
            return;

        if (currentForecast == null || currentForecast.Unit == null)
        {
            TickText.text = string.Empty;
            TickText.gameObject.SetActive(false);
            return;
        }

        int ticksRemaining = CalculateTicksRemaining();
        // A count of 0 hides the tick text entirely.
        TickText.text = ticksRemaining == 0 ? string.Empty : ticksRemaining.ToString();
        TickText.gameObject.SetActive(ticksRemaining != 0);

        // Same color precedence as UpdateTurnEntry: charge completion, then crowd control, then
        // readiness.
        if (currentForecast.Action != null && currentForecast.IsChargeCompletion)
        {
            TickText.color = currentForecast.Action.Source.Type == ActionType.Spell
                ? MasterSettings.Instance.colorSettings.turnListSpellTextColor
                : MasterSettings.Instance.colorSettings.turnListCombatArtTextColor;
            return;
        }

        if (currentForecast.CrowdControlStatus != null)
        {
            TickText.color = MasterSettings.Instance.colorSettings.ccTextColorOpaque;
            return;
        }

        TickText.color = MasterSettings.Instance.colorSettings.rpTextColorOpaque;
    }

    private int CalculateTicksRemaining()
    {
        if (currentForecast == null)
            return 0;

        // The forecast's stored tick count, floored at 0, is returned whenever the live
        // calculation yields nothing.
        int fallbackTicks = Mathf.Max(0, currentForecast.TicksUntilEvent);
        BattleUnit unit = ResolveLiveUnit(currentForecast.Unit);
        if (unit == null)
            return fallbackTicks;

        if (currentForecast.Action != null && currentForecast.IsChargeCompletion)
        {
            // The unit's current pending charge is preferred over the action recorded in the
            // forecast.
            ActionInstance charge = unit.PendingCharge ?? currentForecast.Action;
            float remainingCharge = Mathf.Max(UiStatPoll.ChargeTime(charge) - unit.Cp, 0f);
            float chargeSpeed = UiStatPoll.ChargeSpeed(unit, charge);
            int chargeTicks = CalculateTickCost(remainingCharge, chargeSpeed);
            if (chargeTicks > 0)
                return chargeTicks;

            return fallbackTicks;
        }

        // Missing settings make readinessMax 0, so readiness contributes no ticks and the fallback
        // decides.
        float remainingReadiness = Mathf.Max((MasterSettings.Instance?.internalSettings?.readinessMax ?? 0f) - unit.Rp, 0f);
        float readinessSpeed = UiStatPoll.Speed(unit);
        int pendingChargeTicks = 0;

        // For a charging unit, the ticks for the remaining charge are added to the readiness
        // ticks. Example: 30 charge left at speed 10 is 3 ticks; readiness 100 − 40 = 60 at speed
        // 25 is ceil(2.4) = 3 ticks; the total shown is 6.
        if (unit.IsCharging && unit.PendingCharge != null)
        {
            float remainingCharge = Mathf.Max(UiStatPoll.ChargeTime(unit.PendingCharge) - unit.Cp, 0f);
            float chargeSpeed = UiStatPoll.ChargeSpeed(unit, unit.PendingCharge);
            pendingChargeTicks = CalculateTickCost(remainingCharge, chargeSpeed);
        }

        int readinessTicks = CalculateTickCost(remainingReadiness, readinessSpeed);
        if (pendingChargeTicks > 0)
        {
            int pendingChargeThenReadiness = pendingChargeTicks + readinessTicks;
            if (pendingChargeThenReadiness > 0)
                return pendingChargeThenReadiness;

            return fallbackTicks;
        }

        if (readinessTicks > 0)
            return readinessTicks;

        return fallbackTicks;
    }

    private BattleUnit ResolveLiveUnit(BattleUnit forecastUnit)
    {
        if (forecastUnit == null)
            return null;

        // When UnpreviewedUnit is set, it is used in place of the forecast's unit, so stats come
        // from that unit.
        if (forecastUnit.UnpreviewedUnit != null)
            return forecastUnit.UnpreviewedUnit;

        return forecastUnit;
    }

    /// <summary>
    /// Returns ceil(remaining / speed); for example, 45 at speed 10 is 5 ticks. A speed of zero or
    /// less counts one unit per tick, and nothing remaining costs 0.
    /// </summary>
    private int CalculateTickCost(float remainingAmount, float speed)
    {
        if (remainingAmount <= 0f)
            return 0;

        if (speed <= 0f)
            return Mathf.CeilToInt(remainingAmount);

        return Mathf.CeilToInt(remainingAmount / speed);
    }

    /// <summary>
    /// Tints the portrait while this entry is hovered.
    /// </summary>
    public void EnableHoverTint()
    {
        if (SpriteImage != null)
            SpriteImage.color = HoverTint;
    }

    public void DisableHoverTint()
    {
        if (SpriteImage != null)
            SpriteImage.color = originalSpriteColor;
    }

    public void OnHovered()
    {
        // While the status display is locked, hover changes are ignored and _isHovered keeps its
        // value.
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked)
            return;

        if (currentForecast == null)
            return;

        // Repeated hover calls, such as pointer plus selection, apply the visuals only once.
        if (_isHovered)
            return;

        _isHovered = true;
        HoverStateOwnerGuard.Claim(HoverScope, this);

        EnableHoverTint();
        IBattleUnitView view = BattleStage.ViewFor(currentForecast.Unit);
        if (view != null)
            view.SetHoverTint(true);

        // All fingers are cleared before this entry's intent fingers are shown, so no fingers from
        // other hovers remain.
        BattleFingersManager.Instance.ClearAllFingers();

        if (currentForecast.Action != null && currentForecast.IsChargeCompletion)
            BattleUnitHover.ShowIntentFingers(currentForecast.Action);

        if (view != null)
            BattleUnitHover.HighlightWithoutTarget(view.Unit);
    }

    public void OnUnhovered()
    {
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked)
            return;

        if (currentForecast == null)
            return;

        if (!_isHovered)
            return;

        // The local flag is dropped even when this entry isn't the owner, so it can be hovered
        // again later.
        _isHovered = false;

        // Only the owning claimant clears the shared hover state, which
        // insulates it from sibling entries.
        if (!HoverStateOwnerGuard.Release(HoverScope, this))
            return;

        DisableHoverTint();
        IBattleUnitView view = BattleStage.ViewFor(currentForecast.Unit);
        if (view != null)
            view.SetHoverTint(false);

        BattleFingersManager.Instance.ClearAllFingers();

        if (view != null)
            BattleUnitHover.UnhighlightWithoutTarget(view.Unit);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only right clicks act; left clicks are left to other handlers.
        if (eventData.button != PointerEventData.InputButton.Right)
            return;

        if (currentForecast == null || currentForecast.Unit == null)
            return;

        IBattleUnitView view = BattleStage.ViewFor(currentForecast.Unit);
        if (view == null)
            return;

        BattleUnitHover.ToggleStatusDisplay(view.Unit, false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // If a HoverSelectable drives this entry, pointer events are ignored. In keyboard mode
        // they are ignored too, so the mouse can't override controller hover.
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        OnHovered();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        OnUnhovered();
    }

    // One shared tint color so mouse and controller hovered entries agree.
    private static readonly Color HoverTint = Color.black;
}
