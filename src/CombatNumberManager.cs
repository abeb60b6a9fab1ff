/*
 * Spawns floating combat numbers and short text messages on a UI canvas, with one child object per
 * character, each colored and given an entrance animation through DigitBounce. CreateNumberGroup
 * and CreateTextGroup build a group and return a hold time divided by the global animation speed.
 * The OnExit coroutine waits that hold, fades and/or shrinks the group according to exitAnim, and
 * then destroys it. Show and ShowText start OnExit on this component and return at once, while the
 * blocking variants are coroutines that a caller yields on.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class CombatNumberManager : MonoBehaviour
{
    [Header("Prefabs & Canvas")]
    [SerializeField] private GameObject numberGroupPrefab;
    [SerializeField] private GameObject digitPrefab;
    [SerializeField] private Transform combatNumbersContainer;

    [Header("Positioning")]
    [SerializeField] private float zOffset = -0.1f;

    [Header("Animation Settings")]
    [SerializeField] private DigitEnterAnimation enterAnim = DigitEnterAnimation.PositionBounce;
    [SerializeField] private DigitExitAnimation exitAnim = DigitExitAnimation.FadeAndShrink;

    /// <summary>
    /// These three values are copied onto every DigitBounce, with enterDuration first divided by
    /// the animation speed.
    /// </summary>
    [SerializeField] private float bounceScale = 1.4f;
    [SerializeField] private float bounceHeight = 25f;
    [SerializeField] private float enterDuration = 0.25f;

    /// <summary>
    /// Both are divided by the animation speed before use, so a holdDuration of 0.25 at speed 2
    /// becomes 0.125 s.
    /// </summary>
    [SerializeField] private float holdDuration = 0.25f;
    [SerializeField] private float fadeDuration = 0.25f;

    /// <summary>
    /// Set by Awake and never cleared, so the last instance to wake is the one callers reach.
    /// </summary>
    public static CombatNumberManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;

        // Ensure the canvas renders over 3D sprites / cards
        Canvas canvas = combatNumbersContainer.GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            canvas.overrideSorting = true;
            // 32767 is the largest value that Canvas.sortingOrder can hold.
            canvas.sortingOrder = 32767; // Render above most UI
        }
    }

    /// <summary>
    /// OnExit runs as a coroutine on this manager, so deactivating or destroying this object stops
    /// it before the group is destroyed.
    /// </summary>
    public void Show(Vector3 worldPosition, int amount, BattleController.HitType type, bool isCrit = false)
    {

        var (group, delay) = CreateNumberGroup(worldPosition, amount, type, isCrit);

        StartCoroutine(OnExit(group, delay));
    }

    /// <summary>
    /// Yields only for the hold delay, so the caller resumes as the fade begins, while OnExit
    /// finishes the fade and the destroy on its own.
    /// </summary>
    public IEnumerator ShowBlocking(Vector3 worldPosition, int amount, BattleController.HitType type, bool isCrit = false)
    {

        var (group, delay) = CreateNumberGroup(worldPosition, amount, type, isCrit);

        StartCoroutine(OnExit(group, delay));

        yield return new WaitForSeconds(delay);
    }

    /// <summary>
    /// The sign is dropped, so -42 and 42 both display "42", and only the color from
    /// GetColorForType tells the hit type.
    /// </summary>
    private (GameObject group, float displayDelay) CreateNumberGroup(Vector3 worldPosition, int amount, BattleController.HitType type, bool isCrit)
    {
        var group = Instantiate(numberGroupPrefab, combatNumbersContainer);
        worldPosition.z += zOffset;
        group.transform.position = worldPosition;

        // The crit factor multiplies the prefab's own scale, and OnExit caches this scaled value
        // as the starting size for its shrink.
        float scale = isCrit ? 1.5f : 1f;
        group.transform.localScale *= scale;

        string numberString = Mathf.Abs(amount).ToString();
        Color color = GetColorForType(type);

        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        // At animation speed 2, the default enter time of 0.25 s becomes 0.125 s.
        float adjustedEnterDuration = enterDuration * (1f / animSpeed);

        // The whole entrance is spread over the digits: for "123" with 0.25 s, each digit gets a
        // delay step of about 0.083 s.
        float perDigitDelay = numberString.Length > 0
            ? adjustedEnterDuration / numberString.Length
            : 0f;

        for (int i = 0; i < numberString.Length; i++)
        {
            var digitObj = Instantiate(digitPrefab, group.transform);
            var digitText = digitObj.GetComponentInChildren<TextMeshProUGUI>();

            if (digitText == null)
            {
                Debug.LogWarning("Digit prefab missing TextMeshProUGUI!");
                // Skipping a digit does not shift the others, because each later digit still
                // passes its own index i to Play.
                continue;
            }

            digitText.text = numberString[i].ToString();
            digitText.color = color;

            var bounce = digitObj.GetComponentInChildren<DigitBounce>();
            if (bounce != null)
            {
                bounce.delayPerDigit = perDigitDelay;

                bounce.bounceScale = bounceScale;
                bounce.bounceHeight = bounceHeight;
                bounce.duration = adjustedEnterDuration;

                bounce.Play(i, enterAnim);
            }
        }

        float adjustedHoldDuration = holdDuration * (1f / animSpeed);

        // Only the hold is returned and the enter time is not added, so the hold countdown in
        // OnExit runs at the same time as the entrance.
        return (group, adjustedHoldDuration);
    }

    /// <summary>
    /// Text colors and scale are captured before the wait, so later changes to them during the hold
    /// are overwritten by the fade.
    /// </summary>
    private IEnumerator OnExit(GameObject group, float delay)
    {
        // Cache original colors and scale
        TMP_Text[] texts = group.GetComponentsInChildren<TMP_Text>();
        Color[] originalColors = new Color[texts.Length];
        for (int i = 0; i < texts.Length; i++)
        {
            originalColors[i] = texts[i].color;
        }
        Vector3 originalScale = group.transform.localScale;

        yield return new WaitForSeconds(delay);

        float timer = 0f;

        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        float modifiedFadeDuration = fadeDuration * (1f / animSpeed);

        // Alpha is rebuilt each frame from the cached color rather than from the current one, so
        // the fade does not compound. Alpha starts from 1, not from the text's original alpha.
        while (timer < modifiedFadeDuration)
        {
            timer += Time.deltaTime;
            // t can pass 1 on the last frame. Mathf.Lerp clamps it, so alpha ends at 0 and the
            // loop then exits.
            float t = timer / modifiedFadeDuration;

            // FADE OUT
            if (exitAnim == DigitExitAnimation.Fade || exitAnim == DigitExitAnimation.FadeAndShrink)
            {
                float alpha = Mathf.Lerp(1f, 0f, t);
                for (int i = 0; i < texts.Length; i++)
                {
                    // Children destroyed during the hold are skipped.
                    if (texts[i] != null)
                    {
                        Color c = originalColors[i];
                        c.a = alpha;
                        texts[i].color = c;
                    }
                }
            }

            // SHRINK OUT
            if (exitAnim == DigitExitAnimation.Shrink || exitAnim == DigitExitAnimation.FadeAndShrink)
            {
                // Ease-out curve for smooth shrinking
                float curve = 1f - Mathf.Pow(1f - t, 2);
                float scale = Mathf.Lerp(1f, 0f, curve);
                group.transform.localScale = originalScale * scale;
            }

            yield return null;
        }

        if (group != null)
            Destroy(group);
    }

    /// <summary>
    /// Derives the delay from holdDuration and the current animation speed, then hands over to the
    /// two-argument overload.
    /// </summary>
    private IEnumerator OnExit(GameObject group)
    {
        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        float delay = holdDuration * (1f / animSpeed);
        return OnExit(group, delay);
    }

    /// <summary>
    /// Builds the same per-digit group as CreateNumberGroup but with no crit scaling, and yields
    /// OnExit directly, so the caller waits through hold, fade and destroy.
    /// </summary>
    public IEnumerator ShowTextBlocking(Vector3 worldPosition, int amount, BattleController.HitType type)
    {
        GameObject group = Instantiate(numberGroupPrefab, combatNumbersContainer);
        worldPosition.z += zOffset;
        group.transform.position = worldPosition;

        string numberString = Mathf.Abs(amount).ToString();
        Color color = GetColorForType(type);

        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        float adjustedEnterDuration = enterDuration * (1f / animSpeed);
        float adjustedHoldDuration = holdDuration * (1f / animSpeed);

        float perDigitDelay = numberString.Length > 0
            ? adjustedEnterDuration / numberString.Length
            : 0f;

        for (int i = 0; i < numberString.Length; i++)
        {
            var digitObj = Instantiate(digitPrefab, group.transform);
            var digitText = digitObj.GetComponentInChildren<TextMeshProUGUI>();

            if (digitText == null)
                continue;

            digitText.text = numberString[i].ToString();
            digitText.color = color;

            var bounce = digitObj.GetComponentInChildren<DigitBounce>();
            if (bounce != null)
            {
                bounce.delayPerDigit = perDigitDelay;
                bounce.bounceScale = bounceScale;
                bounce.bounceHeight = bounceHeight;
                bounce.duration = adjustedEnterDuration;

                bounce.Play(i, enterAnim);
            }
        }

        // Wait for full display time
        yield return OnExit(group, adjustedHoldDuration);
    }

    /// <summary>
    /// The caller resumes only after the group has faded and been destroyed.
    /// </summary>
    public IEnumerator ShowTextBlocking(Vector3 worldPosition, string message, Color color, float durationOverride = -1f)
    {
        var (group, displayDelay) = CreateTextGroup(worldPosition, message, color, durationOverride);
        yield return OnExit(group, displayDelay);
    }

    public void ShowText(Vector3 worldPosition, string message, Color color, float durationOverride = -1f)
    {
        var (group, displayDelay) = CreateTextGroup(worldPosition, message, color, durationOverride);
        StartCoroutine(OnExit(group, displayDelay));
    }

    /// <summary>
    /// Each character of message gets its own object, spaces included. An empty message produces an
    /// empty group that is still held, faded and destroyed.
    /// </summary>
    private (GameObject group, float displayDelay) CreateTextGroup(Vector3 worldPosition, string message, Color color, float durationOverride = -1f)
    {
        var group = Instantiate(numberGroupPrefab, combatNumbersContainer);
        worldPosition.z += zOffset;
        group.transform.position = worldPosition;

        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        float effectiveEnterDuration = enterDuration * (1f / animSpeed);
        // A positive override replaces holdDuration before the speed scaling, so an override of 1
        // s at speed 2 gives 0.5 s. Zero or a negative value falls back to holdDuration.
        float effectiveHoldDuration = (durationOverride > 0 ? durationOverride : holdDuration)
                * (1f / animSpeed);

        // Per-digit delay like showing digits earlier
        float perCharDelay = message.Length > 0
            ? effectiveEnterDuration / message.Length
            : 0f;

        for (int i = 0; i < message.Length; i++)
        {
            var digitObj = Instantiate(digitPrefab, group.transform);
            var digitText = digitObj.GetComponentInChildren<TextMeshProUGUI>();
            if (digitText == null)
            {
                Debug.LogWarning("Digit prefab is missing a TextMeshProUGUI component!");
                continue;
            }

            digitText.text = message[i].ToString();
            digitText.color = color;

            var bounce = digitObj.GetComponentInChildren<DigitBounce>();
            if (bounce != null)
            {
                bounce.delayPerDigit = perCharDelay;

                bounce.bounceScale = bounceScale;
                bounce.bounceHeight = bounceHeight;
                bounce.duration = effectiveEnterDuration;

                bounce.Play(i, enterAnim);
            }
        }

        return (group, effectiveHoldDuration);
    }

    /// <summary>
    /// Colors are read from MasterSettings on each call. OTHER and any unlisted value fall through
    /// to the "other" color.
    /// </summary>
    private Color GetColorForType(BattleController.HitType type)
    {
        switch (type)
        {
            case BattleController.HitType.PHYSICAL:
                return MasterSettings.Instance.colorSettings.combatNumberPhysicalColor;
            case BattleController.HitType.HEAL:
                return MasterSettings.Instance.colorSettings.combatNumberHealColor;
            case BattleController.HitType.MISS:
                return MasterSettings.Instance.colorSettings.combatNumberMissColor;
            case BattleController.HitType.IMMUNE:
                return MasterSettings.Instance.colorSettings.combatNumberImmuneColor;
            case BattleController.HitType.MAGIC:
                return MasterSettings.Instance.colorSettings.combatNumberMagicColor;
            case BattleController.HitType.TRUE:
                return MasterSettings.Instance.colorSettings.combatNumberTrueDamageColor;
            case BattleController.HitType.OTHER:
            default:
                return MasterSettings.Instance.colorSettings.combatNumberOtherColor;
        }
    }
}
