/*
 * Fills one party member's row on the victory screen: name, job, level labels, points-remaining
 * counts and two progress bars. Each bar is a RectTransform whose x scale, from 0 to 1, is current
 * divided by max, which is why the pivot sits at the left. The three Initialize variants set the
 * starting state and differ only in which level labels they write. The two coroutines then tween
 * one bar and its remaining count from an old value to a new one.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(CanvasGroup))]
public class VictoryPartyEntry : MonoBehaviour
{
    [Header("Bars (pivot at left)")]
    [SerializeField] private RectTransform xpFillBar;
    [SerializeField] private RectTransform jpFillBar;

    [Header("Labels")]
    [SerializeField] public TMP_Text levelText;
    [SerializeField] public TMP_Text jobLevelText;
    [SerializeField] public TMP_Text xpRemainingText;
    [SerializeField] public TMP_Text jpRemainingText;
    [SerializeField] public TMP_Text nameText;
    [SerializeField] public TMP_Text jobText;

    public void Initialize(
        string name, string job,
        int level, int jobLevel,
        int currXp, int xpToNext,
        int currJp, int jpToNext
    )
    {
        nameText.text = name;
        jobText.text = job;
        levelText.text = $"LV {level}";
        jobLevelText.text = $"JL {jobLevel}";
        // Remaining is the plain difference, for example 30 of 100 shows "70"; it is not clamped,
        // so it goes negative if current exceeds the target.
        xpRemainingText.text = $"{xpToNext - currXp}";
        jpRemainingText.text = $"{jpToNext - currJp}";

        // immediately set both bars below:
        SetFill(xpFillBar, currXp, xpToNext);
        SetFill(jpFillBar, currJp, jpToNext);
    }

    /// <summary>
    /// Leaves levelText as it was.
    /// </summary>
    public void InitializeWithJL(
        string name, string job,
        int jobLevel,
        int currXp, int xpToNext,
        int currJp, int jpToNext)
    {
        nameText.text = name;
        jobText.text = job;
        jobLevelText.text = $"JL {jobLevel}";
        xpRemainingText.text = $"{xpToNext - currXp}";
        jpRemainingText.text = $"{jpToNext - currJp}";

        // immediately set both bars below:
        SetFill(xpFillBar, currXp, xpToNext);
        SetFill(jpFillBar, currJp, jpToNext);
    }

    /// <summary>
    /// Leaves jobLevelText as it was.
    /// </summary>
    public void InitializeWithLV(
        string name, string job,
        int level,
        int currXp, int xpToNext,
        int currJp, int jpToNext)
    {
        nameText.text = name;
        jobText.text = job;
        levelText.text = $"LV {level}";
        xpRemainingText.text = $"{xpToNext - currXp}";
        jpRemainingText.text = $"{jpToNext - currJp}";

        // immediately set both bars below:
        SetFill(xpFillBar, currXp, xpToNext);
        SetFill(jpFillBar, currJp, jpToNext);
    }

    /// <summary>
    /// Coroutine that tweens the XP bar and count. Example: fromXp 20, toXp 80, xpMax 100; at t 0.5
    /// the scale is 0.5 and the text reads "50". Only the bar is clamped to 0 to 1, and a zero
    /// duration skips the loop and snaps straight to the end.
    /// </summary>
    public IEnumerator AnimateXpGains(
        int fromXp, int toXp, int xpMax, float duration = 0.6f)
    {
        float elapsed = 0f;
        float xpStartNorm = Mathf.Clamp01((float)fromXp / xpMax);
        float xpEndNorm = Mathf.Clamp01((float)toXp / xpMax);
        // Copies the whole scale so y and z stay unchanged while x is tweened.
        var scale = xpFillBar.localScale;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            scale.x = Mathf.Lerp(xpStartNorm, xpEndNorm, t);
            xpFillBar.localScale = scale;
            
            int displayedXp = Mathf.FloorToInt(Mathf.Lerp(fromXp, toXp, t));
            xpRemainingText.text = $"{xpMax - displayedXp}";

            yield return null;
        }

        // snap exact
        scale.x = xpEndNorm;
        // Sets the exact end values whether or not the loop ran.
        xpFillBar.localScale = scale;
        xpRemainingText.text = $"{xpMax - toXp}";
    }

    /// <summary>
    /// Same tween as AnimateXpGains, applied to the JP bar and text.
    /// </summary>
    public IEnumerator AnimateJpGains(
        int fromJp, int toJp, int jpMax, float duration = 0.6f)
    {
        float elapsed = 0f;
        float jpStartNorm = Mathf.Clamp01((float)fromJp / jpMax);
        float jpEndNorm = Mathf.Clamp01((float)toJp / jpMax);
        var scale = jpFillBar.localScale;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            scale.x = Mathf.Lerp(jpStartNorm, jpEndNorm, t);
            jpFillBar.localScale = scale;
            
            int displayedJp = Mathf.FloorToInt(Mathf.Lerp(fromJp, toJp, t));
            jpRemainingText.text = $"{jpMax - displayedJp}";

            yield return null;
        }

        // snap exact
        scale.x = jpEndNorm;
        jpFillBar.localScale = scale;
        jpRemainingText.text = $"{jpMax - toJp}";
    }

    private void SetFill(RectTransform bar, int value, int max)
    {
        // A missing bar or a max of zero or less leaves the scale untouched, which also avoids
        // dividing by zero.
        if (bar == null || max <= 0) return;
        
        var scale = bar.localScale;
        // Overflow is capped: 150 of 100 fills to 1.
        scale.x = Mathf.Clamp01((float)value / max);
        bar.localScale = scale;
    }
}
