using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The tutorial tip, status and event steps of the harness flows.</summary>
public static partial class HarnessFlows
{
    /// <summary>Puts a status on a unit through the battle's own path, hooks and all.</summary>
    public static IEnumerator ApplyStatus(BattleEnemy unit, string statusId)
    {
        return unit.member.BattleApplyStatus(new StatusInstance(GameDatabase.Instance.GetStatus(statusId)), unit);
    }

    /// <summary>Waits for the tip <paramref name="id"/> to be on screen, as a check of the running
    /// scenario.</summary>
    public static IEnumerator WaitForTutorial(string id, float timeout)
    {
        return HarnessContext.Current.WaitUntil(() => TutorialTips.CurrentTipId == id, timeout,
            $"the '{id}' tip comes up");
    }

    /// <summary>Turns the tip's pages with Confirm up to its last one, leaving it open there.</summary>
    public static IEnumerator ReadTutorialTip(HarnessContext ctx, string id)
    {
        if (!ctx.Check(TutorialTips.CurrentTipId == id, $"the '{id}' tip is up", TutorialTips.CurrentTipId ?? "none"))
            yield break;
        for (int i = 0; i < 8 && TutorialTipPopup.CurrentPage < TutorialTipPopup.PageCount - 1; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 2);
        ctx.Check(TutorialTips.CurrentTipId == id && TutorialTipPopup.CurrentPage == TutorialTipPopup.PageCount - 1,
            $"the '{id}' tip reads to its last page",
            $"page {TutorialTipPopup.CurrentPage + 1} of {TutorialTipPopup.PageCount}");
    }

    /// <summary>Confirms through the tip's pages until it closes.</summary>
    public static IEnumerator DismissTutorialTip(HarnessContext ctx, string id)
    {
        if (!ctx.Check(TutorialTips.CurrentTipId == id, $"the '{id}' tip is up", TutorialTips.CurrentTipId ?? "none"))
            yield break;
        for (int i = 0; i < 8 && TutorialTips.CurrentTipId == id; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 2);
        ctx.Check(TutorialTips.CurrentTipId != id, $"Confirm through its pages closes the '{id}' tip");
    }

    /// <summary>
    /// Waits <paramref name="seconds"/>, closing with Cancel any tip that comes up meanwhile; each
    /// tip id goes into <paramref name="shot"/>, with a screenshot the first time.
    /// </summary>
    public static IEnumerator WaitCatchingTips(HarnessContext ctx, HashSet<string> shot, float seconds)
    {
        float until = Time.unscaledTime + seconds;
        while (Time.unscaledTime < until)
        {
            string id = TutorialTips.CurrentTipId;
            if (id == null)
            {
                yield return null;
                continue;
            }
            if (shot.Add(id)) yield return ctx.Screenshot("tip_" + id);
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 2);
        }
    }

    /// <summary>
    /// Leaves the event on screen for the map: Confirm through its screens, first moving Up from
    /// the first choice round to the last (the way out) when <paramref name="chooseLast"/>. An event
    /// that will not let go is logged, not failed.
    /// </summary>
    public static IEnumerator LeaveEventIfPossible(HarnessContext ctx, bool chooseLast)
    {
        for (int i = 0; i < 10 && EventOpen(); i++)
        {
            if (chooseLast && EventScreenController.Instance.IsTakingInput)
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp, 2);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 2);
            yield return ctx.Wait(0.4f);
        }
        yield return ctx.WaitUntil(() => !EventOpen() && MapReady() && !Map.MapPlayerTracker.Instance.Locked, 10f,
            "the event gives way to the map", strict: false);
    }

    static bool EventOpen()
    {
        var events = EventScreenController.Instance;
        return events != null && events.isActiveAndEnabled;
    }
}
