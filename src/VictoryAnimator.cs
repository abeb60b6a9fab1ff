using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class VictoryAnimator : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private Image expBar;              // “fill”‐type Image
    [SerializeField] private Text expText;              // shows “1234” countdown
    [SerializeField] private Image jpBar;
    [SerializeField] private Text jpText;
    
    /// <summary>
    /// Both bars share one duration and the texts count down from the totals to zero. Example: 300
    /// EXP and 100 JP over 2 s; at 1 s overall progress is 200, shown as EXP 150 and JP 50.
    /// </summary>
    public IEnumerator AnimateGainedRewards(int totalExpGained, List<int> expPerLevel,
                                  int totalJpGained, List<int> jpPerLevel,
                                  float totalDuration)
        {
            // copy lists
            var expSegments = new List<int>(expPerLevel);
            var jpSegments  = new List<int>(jpPerLevel);

            // we’ll run both bars over the same total duration
            float t = 0f;
            // Summed as a float so the per-meter shares below divide in floating point rather than
            // as integers.
            float totalAll = totalExpGained + totalJpGained;

            while (t < totalDuration)
            {
                t += Time.deltaTime;
                float u = Mathf.Clamp01(t / totalDuration);

                // overall “time” progress for both meters
                float overallProgress = Mathf.Lerp(totalAll, 0f, u);

                // split that back into EXP vs JP progress
                float expProgress = totalAll > 0f ? overallProgress * (totalExpGained / totalAll) : 0f;
                float jpProgress  = totalAll > 0f ? overallProgress * (totalJpGained  / totalAll) : 0f;

                // update text
                expText.text = Mathf.CeilToInt(expProgress).ToString();
                jpText.text  = Mathf.CeilToInt(jpProgress).ToString();

                // now animate each bar over its level-by-level segments
                expBar.fillAmount = ComputeMultiSegmentFill(expSegments, totalExpGained, u);
                jpBar.fillAmount  = ComputeMultiSegmentFill(jpSegments,  totalJpGained,  u);

                yield return null;
            }

            // final snap
            expText.text        = "0";
            jpText.text         = "0";
            // Both bars end full after the loop regardless of where the per-segment fill stopped.
            expBar.fillAmount   = 1f;
            jpBar.fillAmount    = 1f;
        }

        /// <summary>
        /// Given a list of segment amounts and your overall total,
        /// returns the fill (0–1) at normalized time 'u' (0–1).
        /// </summary>
        private float ComputeMultiSegmentFill(List<int> segments, int total, float u)
        {
            // how many units we should have shown by now
            float targetAmount = u * total;
            float accumulated    = 0f;

            for (int i = 0; i < segments.Count; i++)
            {
                float segSize = (float)segments[i];

                // A zero-sized segment is always treated as passed, so it never reaches the
                // division by segSize.
                if (targetAmount >= accumulated + segSize)
                {
                    // we’ve overshot this segment: mark it full
                    accumulated += segSize;
                    continue;
                }

                // we’re inside this segment: lerp between accumulated/total and (accumulated+segSize)/total
                float segU = (targetAmount - accumulated) / segSize;
                float baseFill = accumulated / total;
                float segmentFill = segU * (segSize / total);
                return baseFill + segmentFill;
            }

            // if we somehow exceeded all segments, it’s full
            return 1f;
        }
}
