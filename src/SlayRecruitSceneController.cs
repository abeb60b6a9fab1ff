/*
 * Runs a two-offer recruit screen. It generates two candidate party members, clones the existing
 * offer menu into a right-hand copy with its own controller, places the two menus side by side,
 * shows one candidate in each with a callback, and joins both menus into one shared cursor
 * navigator. The first accepted offer adds that candidate to the expedition party and leaves for
 * the slay map; declines and later results are ignored. IsInitialized turns true when Start ends,
 * including on its error exits. The 200 execution order and a one-frame wait let other objects
 * finish their own setup before this runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

[DefaultExecutionOrder(200)]
public class SlayRecruitSceneController : MonoBehaviour
{
    /// <summary>
    /// The setup assumes exactly two offers: the template is the left menu and a single clone is
    /// the right.
    /// </summary>
    private const int OfferCount = 2;

    [Header("Offer Template")]
    [SerializeField] private RecruitSlayMenu menuTemplate;
    [SerializeField] private RecruitSlayMenuController primaryController;
    [Header("Layout")]
    [SerializeField] private float horizontalOffset = 430f;

    private bool resolved;

    public bool IsInitialized { get; private set; }

    private IEnumerator Start()
    {
        // By the next frame, the template's controller has run Start. Its Start has already hidden
        // the menu, so the show below is not undone.
        yield return null;

        if (menuTemplate == null)
        {
            menuTemplate = FindFirstObjectByType<RecruitSlayMenu>(FindObjectsInactive.Include);
        }

        if (primaryController == null)
        {
            primaryController = FindFirstObjectByType<RecruitSlayMenuController>(FindObjectsInactive.Include);
        }

        if (menuTemplate == null || primaryController == null)
        {
            Debug.LogError("[SlayRecruitSceneController] Recruit offer template is not wired.");
            // IsInitialized is set even when setup stops, so it reports that Start finished rather
            // than that offers exist.
            IsInitialized = true;
            yield break;
        }

        List<PartyMember> candidates = GenerateCandidates(OfferCount);
        if (candidates.Count < OfferCount)
        {
            Debug.LogError($"[SlayRecruitSceneController] Expected {OfferCount} recruit candidates, generated {candidates.Count}.");
            IsInitialized = true;
            yield break;
        }

        // The clone shares the template's parent. The added controller's Awake hooks the clone's
        // buttons once the object is active, either right away or at the SetActive call below,
        // which happens before ShowRecruit.
        GameObject offerObject = Instantiate(menuTemplate.gameObject, menuTemplate.transform.parent);
        offerObject.name = "RecruitMenu Right";
        RecruitSlayMenu rightMenu = offerObject.GetComponent<RecruitSlayMenu>();
        RecruitSlayMenuController rightController = offerObject.AddComponent<RecruitSlayMenuController>();

        // With the default offset of 430, the menus sit at x = -430 and +430 and keep their y
        // positions.
        PositionMenu(menuTemplate, -horizontalOffset);
        PositionMenu(rightMenu, horizontalOffset);
        if (HandheldUi.Active)
        {
            FitSideBySideForHandheld(menuTemplate, rightMenu);
        }

        if (!offerObject.activeSelf)
        {
            offerObject.SetActive(true);
        }

        // Each callback reads its own candidate when the decision arrives. The list is not changed
        // after this point.
        primaryController.ShowRecruit(candidates[0], accepted => ResolveOffer(candidates[0], accepted));
        rightController.ShowRecruit(candidates[1], accepted => ResolveOffer(candidates[1], accepted));
        // Navigation is wired after both menus are shown, and Canvas.ForceUpdateCanvases inside it
        // refreshes layout before targets are collected.
        ConfigureSharedNavigation(menuTemplate, rightMenu);
        IsInitialized = true;
    }

    private static void ConfigureSharedNavigation(RecruitSlayMenu leftMenu, RecruitSlayMenu rightMenu)
    {
        if (leftMenu == null || rightMenu == null)
        {
            return;
        }

        leftMenu.UseSharedNavigator();
        rightMenu.UseSharedNavigator();

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        Canvas.ForceUpdateCanvases();

        // Left targets come first, then right; nulls and duplicates are dropped.
        var allTargets = leftMenu.GetNavigationTargets()
            .Concat(rightMenu.GetNavigationTargets())
            .Where(target => target != null)
            .Distinct()
            .ToList();

        navigator.SetHoverTargets(allTargets);

        // The cursor starts on the left menu's default target, or on the first merged target if
        // that one is missing.
        MonoBehaviour startTarget = leftMenu.DefaultNavigationTarget;
        if (startTarget == null || !allTargets.Contains(startTarget))
        {
            startTarget = allTargets.FirstOrDefault();
        }

        if (startTarget != null)
        {
            navigator.ForceHover(startTarget, true);
        }
    }

    private static List<PartyMember> GenerateCandidates(int count)
    {
        List<PartyMember> candidates = new List<PartyMember>(count);
        // Jobs with no id are dropped, and ids that differ only by letter case collapse to the
        // first job in the group.
        List<JobJson> allJobs = GameDatabase.Instance.GetAll<JobJson>()
            .Where(job => job != null && !string.IsNullOrEmpty(job.id))
            .GroupBy(job => job.id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        List<JobJson> jobPool = new List<JobJson>(allJobs);
        HashSet<string> unlockedJobs = GetUnlockedJobIds();
        // Jobs not yet unlocked globally or by any party member are preferred when choosing.
        List<JobJson> unseenJobs = allJobs.Where(job => !unlockedJobs.Contains(job.id)).ToList();
        int cycles = 0;
        // Caps the number of attempts: two offers and five jobs allow 20. With no jobs the loop
        // never starts, and fewer than two candidates are returned.
        int maxCycles = Math.Max(count * jobPool.Count * 2, count);

        while (candidates.Count < count && jobPool.Count > 0 && cycles++ < maxCycles)
        {
            // Each pick removes that job from both lists, so jobs do not repeat until all have
            // been used. allJobs is then refilled from the full pool and the unseen list
            // recomputed, so with one job both candidates share it.
            if (allJobs.Count == 0)
            {
                allJobs = new List<JobJson>(jobPool);
                unseenJobs = allJobs.Where(job => !unlockedJobs.Contains(job.id)).ToList();
            }

            List<JobJson> source = unseenJobs.Count > 0 ? unseenJobs : allJobs;
            // The index comes from ExpeditionRNG's Job stream with bounds 0 and source.Count.
            int jobIndex = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, source.Count);
            JobJson selectedJob = source[jobIndex];
            unseenJobs.RemoveAll(job => string.Equals(job.id, selectedJob.id, StringComparison.OrdinalIgnoreCase));
            allJobs.RemoveAll(job => string.Equals(job.id, selectedJob.id, StringComparison.OrdinalIgnoreCase));

            PartyMember candidate = PartyMemberGenerator.CreateRecruitAtCurrentProgress(selectedJob.id);
            // A failed creation still uses up its job and one attempt.
            if (candidate == null)
            {
                continue;
            }

            // A case-insensitive name clash with an earlier candidate gets a new name from
            // NameManager, given the names already taken.
            if (candidates.Any(other => string.Equals(other.Name, candidate.Name, StringComparison.OrdinalIgnoreCase)))
            {
                candidate.Name = NameManager.Instance.GetUniqueName(false, candidates.Select(other => other.Name));
            }

            candidates.Add(candidate);
        }

        return candidates;
    }

    private static HashSet<string> GetUnlockedJobIds()
    {
        // Case-insensitive union of global unlocks with each party member's current and available
        // jobs, leaving out temporary ones.
        HashSet<string> unlockedJobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ExpeditionState state = ExpeditionState.Instance;

        if (state?.GloballyUnlockedJobs != null)
        {
            foreach (string jobId in state.GloballyUnlockedJobs)
            {
                if (!string.IsNullOrEmpty(jobId))
                {
                    unlockedJobs.Add(jobId);
                }
            }
        }

        // Without a party, only global unlocks count.
        if (state?.party?.PartyMembers == null)
        {
            return unlockedJobs;
        }

        foreach (PartyMember member in state.party.PartyMembers)
        {
            if (member?.currentJob != null && !member.currentJob.isTemporary && !string.IsNullOrEmpty(member.currentJob.jobId))
            {
                unlockedJobs.Add(member.currentJob.jobId);
            }

            if (member?.AvailableJobs == null)
            {
                continue;
            }

            foreach (JobInstance availableJob in member.AvailableJobs)
            {
                if (availableJob != null && !availableJob.isTemporary && !string.IsNullOrEmpty(availableJob.jobId))
                {
                    unlockedJobs.Add(availableJob.jobId);
                }
            }
        }

        return unlockedJobs;
    }

    private static void FitSideBySideForHandheld(RecruitSlayMenu left, RecruitSlayMenu right)
    {
        RectTransform leftRect = (RectTransform)left.transform;
        SmoothScaler leftScaler = left.GetComponent<SmoothScaler>();
        SmoothScaler rightScaler = right.GetComponent<SmoothScaler>();
        if (leftScaler == null || rightScaler == null || leftRect.rect.width <= 0f)
        {
            return;
        }

        // Fits two menus and a 56-unit gap into the canvas width minus 24, never above the current
        // shown scale. For a canvas 1280 wide, a menu 700 wide and a shown scale of 1:
        // (1256-56)/1400 ≈ 0.857 and offset ≈ (600+56)/2 = 328, so centres at ±328 replace ±430.
        float menuWidth = leftRect.rect.width;
        float usableWidth = CodeUIBuilder.CanvasSize(leftRect).x - 24f;
        float gap = 56f;
        float allowedScale = Mathf.Min(leftScaler.ShownScale.x, (usableWidth - gap) / (2f * menuWidth));
        float offset = (menuWidth * allowedScale + gap) / 2f;

        leftScaler.SetShownScale(allowedScale);
        rightScaler.SetShownScale(allowedScale);
        PositionMenu(left, -offset);
        PositionMenu(right, offset);
    }

    private static void PositionMenu(RecruitSlayMenu menu, float x)
    {
        if (menu == null)
        {
            return;
        }

        if (menu.transform is RectTransform rectTransform)
        {
            rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
        }
    }

    private void ResolveOffer(PartyMember candidate, bool accepted)
    {
        // Only the first acceptance counts. A decline only closes that menu, leaving the other
        // offer open.
        if (resolved || !accepted || candidate == null)
        {
            return;
        }

        resolved = true;

        ExpeditionState state = ExpeditionState.Instance;
        // Creates the party and member list if they are missing, so the add has somewhere to go.
        state.party ??= new Party { PartyMembers = new List<PartyMember>() };
        state.party.PartyMembers ??= new List<PartyMember>();
        state.AddPartyMember(candidate);

        BootstrapSettings.DisableBootstraps = true;

        // Leaves through GameFlowController when one exists, otherwise loads "SlayMapScene" by
        // name.
        if (GameFlowController.Instance != null)
        {
            GameFlowController.Instance.ReturnToSlayMapFromRecruit();
            return;
        }

        SceneManager.LoadScene("SlayMapScene");
    }
}
