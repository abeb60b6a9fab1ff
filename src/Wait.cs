using System.Collections;
using UnityEngine;

/// <summary>Waits written as enumerators, so they can be nested and run inline
/// (see <see cref="InlineCoroutine"/>) like any other step of a presentation.</summary>
public static class Wait
{
    /// <summary>Waits <paramref name="seconds"/> of game time; the time scale speeds or pauses it.</summary>
    public static IEnumerator WaitForSeconds(float seconds)
    {
        for (float waited = 0f; waited < seconds; waited += Time.deltaTime)
            yield return null;
    }
}
