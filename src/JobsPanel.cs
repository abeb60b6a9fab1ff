/*
 * Lists a party member's jobs and the sigils of one job, spawning entry prefabs and registering
 * them with the shared FieldCursorNavigator. The equipped job is "locked" as the default shown in
 * the sigil list and info text. Hovering a job entry temporarily shows that job's sigils, info and
 * sprite, and unhovering restores the locked job once no entry is recorded as hovered. Sigil
 * entries are rebuilt only when the job id or member changes, and their hover targets are added
 * alongside the job entries rather than replacing them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class JobsPanel : FieldMenuSubPanelBottom
{
    [Header("UI References")]
    [SerializeField] private Transform jobContentRoot;
    [SerializeField] private Transform sigilContentRoot;
    [SerializeField] private GameObject jobEntryPrefab;
    [SerializeField] private GameObject sigilEntryPrefab;
    [SerializeField] private AdvancedTextDisplayer jobInfoDisplayer;

    private readonly List<GameObject> spawnedJobEntries = new List<GameObject>();
    private readonly List<GameObject> spawnedSigilEntries = new List<GameObject>();
    /// <summary>
    /// Set by ShowJobs to the first job entry's hover target object, so OnEnable can hover it again
    /// when the panel reopens.
    /// </summary>
    private GameObject firstEntry;
    /// <summary>
    /// The job and member whose sigils are currently spawned. ShowSigils compares against them to
    /// skip a rebuild, and ClearSigilEntries resets both to null.
    /// </summary>
    private JobInstance currentSigilJob;
    private PartyMember currentSigilMember;
    /// <summary>
    /// The job shown when nothing is hovered. ShowLockedJob falls back to member.currentJob when
    /// this is null.
    /// </summary>
    private JobInstance lockedJob;
    private JobEntry hoveredJobEntry;

    /// <summary>
    /// The first entry is hovered only under keyboard input, and only one frame later through the
    /// coroutine.
    /// </summary>
    private void OnEnable()
    {
        if (firstEntry != null)
        {
            FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
            if (navigator != null)
            {
                StartCoroutine(SelectFirstEntryNextFrame(navigator, HoverTargetUtils.GetHoverTarget(firstEntry)));
            }
        }

        // Prevent scrollbar anchors from stealing gamepad navigation.
        DisableScrollbars();
    }

    /// <summary>
    /// A null member leaves the job list empty and returns before the lock step, so the sigil
    /// entries are left untouched. SetHoverTargets below replaces the navigator's whole list with
    /// job entries. Sigil targets are therefore dropped from it, and LockToEquippedJob re-adds them
    /// through ShowSigils.
    /// </summary>
    public void ShowJobs(PartyMember member)
    {
        ClearJobEntries();
        if (member == null)
        {
            return;
        }

        foreach (var job in member.AvailableJobs)
        {
            var entryGO = Instantiate(jobEntryPrefab, jobContentRoot);
            var jobEntry = entryGO.GetComponent<JobEntry>();
            if (jobEntry == null)
            {
                jobEntry = entryGO.AddComponent<JobEntry>();
            }

            bool isEquipped = member.currentJob != null && member.currentJob.jobId == job.jobId;
            jobEntry.Initialize(job, isEquipped, jobInfoDisplayer, member);
            spawnedJobEntries.Add(entryGO);
        }

        var navigator = FieldCursorNavigator.Instance;
        if (navigator != null)
        {
            var targets = spawnedJobEntries
                .Select(go => HoverTargetUtils.GetHoverTarget(go))
                .Where(mb => mb != null)
                .ToList();
            navigator.SetHoverTargets(targets);

            // This local shadows the field and is copied into it on the next line. It ends up null
            // when no entry has a hover target.
            GameObject firstEntry = targets.FirstOrDefault() ? targets.FirstOrDefault().gameObject : null;
            this.firstEntry = firstEntry;
            if (firstEntry != null && FieldCursorNavigator.UsingKeyboard)
            {
                navigator.ForceHover(HoverTargetUtils.GetHoverTarget(firstEntry), false);
            }
        }

        LockToEquippedJob(member);
    }

    /// <summary>
    /// Reuses the spawned sigils when the job id and member match and entries exist, only swapping
    /// in the new job instance. A null member or job clears everything but still records both
    /// values. A job with no header returns before any targets are added, with the cache left
    /// reset.
    /// </summary>
    public void ShowSigils(PartyMember member, JobInstance job, MonoBehaviour keepHover = null)
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;

        if (currentSigilJob != null
            && job != null
            && currentSigilJob.jobId == job.jobId
            && currentSigilMember == member
            && spawnedSigilEntries.Count > 0)
        {
            if (job != null)
            {
                currentSigilJob = job;
            }
        }
        else
        {
            ClearSigilEntries();
            if (member == null || job == null)
            {
                currentSigilJob = job;
                currentSigilMember = member;
                return;
            }

            JobJson header = job.GetHeader();
            if (header == null)
            {
                return;
            }

            // Actives come before passives, so the list shows them in that order.
            List<string> sigilIds = new List<string>();
            if (header.actives != null)
            {
                sigilIds.AddRange(header.actives);
            }
            if (header.passives != null)
            {
                sigilIds.AddRange(header.passives);
            }

            var sigils = BattleController.BuildSigilsFromIds(sigilIds);
            foreach (var sigil in sigils)
            {
                var entryGO = Instantiate(sigilEntryPrefab, sigilContentRoot);
                var sigilEntry = entryGO.GetComponent<JobSigilEntry>();
                if (sigilEntry == null)
                {
                    sigilEntry = entryGO.AddComponent<JobSigilEntry>();
                }

                // A sigil missing from the member's dictionaries counts as unlearned. An action
                // also needs to be non-temporary to count as learned.
                bool isLearned = sigil.Type == Sigil.SigilType.Passive
                    ? member.AllKnownPassives.TryGetValue(sigil.SigilId, out var passive) && passive.learned
                    : member.AllKnownActions.TryGetValue(sigil.SigilId, out var action) && action.learned && !action.isTemporary;

                sigilEntry.Initialize(member, sigil, isLearned);
                spawnedSigilEntries.Add(entryGO);
            }

            currentSigilJob = job;
            currentSigilMember = member;
        }

        // Runs for reused entries too. This matters after ShowJobs has replaced the navigator's
        // list with job entries only.
        if (navigator != null)
        {
            foreach (var go in spawnedSigilEntries)
            {
                var mb = HoverTargetUtils.GetHoverTarget(go);
                if (mb != null)
                {
                    navigator.AddHoverTarget(mb);
                }
            }

            if (keepHover != null && FieldCursorNavigator.UsingKeyboard)
            {
                navigator.ForceHover(keepHover, false);
            }
        }
    }

    /// <summary>
    /// Does not touch the navigator; ShowJobs' later SetHoverTargets call replaces the stale
    /// targets.
    /// </summary>
    private void ClearJobEntries()
    {
        foreach (var go in spawnedJobEntries)
        {
            if (go != null)
            {
                Destroy(go);
            }
        }
        spawnedJobEntries.Clear();
    }

    /// <summary>
    /// Resetting the cached job and member forces the next ShowSigils call to rebuild.
    /// </summary>
    private void ClearSigilEntries()
    {
        var navigator = FieldCursorNavigator.Instance;
        foreach (var go in spawnedSigilEntries)
        {
            if (navigator != null && go != null)
            {
                navigator.RemoveHoverTarget(HoverTargetUtils.GetHoverTarget(go));
            }
            if (go != null)
            {
                Destroy(go);
            }
        }
        spawnedSigilEntries.Clear();
        currentSigilJob = null;
        currentSigilMember = null;
    }

    /// <summary>
    /// Navigation is a struct, so each scrollbar's copy is edited and assigned back.
    /// GetComponentInParent also checks the content root itself.
    /// </summary>
    private void DisableScrollbars()
    {
        void Disable(Transform root)
        {
            var scroll = root.GetComponentInParent<UnityEngine.UI.ScrollRect>();
            if (scroll == null)
            {
                return;
            }
            if (scroll.verticalScrollbar != null)
            {
                var nav = scroll.verticalScrollbar.navigation;
                nav.mode = UnityEngine.UI.Navigation.Mode.None;
                scroll.verticalScrollbar.navigation = nav;
            }
            if (scroll.horizontalScrollbar != null)
            {
                var nav = scroll.horizontalScrollbar.navigation;
                nav.mode = UnityEngine.UI.Navigation.Mode.None;
                scroll.horizontalScrollbar.navigation = nav;
            }
        }

        if (jobContentRoot != null)
        {
            Disable(jobContentRoot);
        }
        if (sigilContentRoot != null)
        {
            Disable(sigilContentRoot);
        }
    }

    /// <summary>
    /// Keyboard use is checked again after the wait, since input may have changed during that
    /// frame.
    /// </summary>
    private IEnumerator SelectFirstEntryNextFrame(FieldCursorNavigator nav, MonoBehaviour target)
    {
        yield return null;
        if (nav != null && target != null && FieldCursorNavigator.UsingKeyboard)
        {
            nav.ForceHover(target, false);
        }
    }

    public void ShowInnOnlyNotice()
    {
        jobInfoDisplayer?.DisplayText("Jobs can only be changed at an inn.");
    }

    /// <summary>
    /// Updates the equipped flags on the existing entries without respawning them, then re-locks.
    /// </summary>
    public void RefreshEquippedJob(PartyMember member)
    {
        if (member == null)
        {
            return;
        }

        foreach (var go in spawnedJobEntries)
        {
            if (go == null)
            {
                continue;
            }

            var entry = go.GetComponent<JobEntry>();
            if (entry == null)
            {
                continue;
            }

            bool isEquipped = member.currentJob != null && member.currentJob.jobId == entry.Job?.jobId;
            entry.SetEquipped(isEquipped);
        }

        LockToEquippedJob(member);
    }

    /// <summary>
    /// Passing the equipped job's entry as keepHover moves a keyboard cursor onto it. For example,
    /// with jobs A, B and C and B equipped, B's entry is hovered and B's sigils are shown. Clearing
    /// hoveredJobEntry makes a later unhover restore this lock.
    /// </summary>
    public void LockToEquippedJob(PartyMember member)
    {
        if (member == null)
        {
            jobInfoDisplayer?.Clear();
            return;
        }

        hoveredJobEntry = null;
        lockedJob = member?.currentJob;

        var equippedEntry = member?.currentJob != null
            ? spawnedJobEntries
                .Select(go => go.GetComponent<JobEntry>())
                .FirstOrDefault(e => e != null && e.Job?.jobId == member.currentJob.jobId)
            : null;

        ShowLockedJob(member, equippedEntry);

        if (lockedJob == null)
        {
            jobInfoDisplayer?.Clear();
        }
    }

    private void ShowLockedJob(PartyMember member, MonoBehaviour keepHover = null)
    {
        if (member == null)
        {
            ClearSigilEntries();
            jobInfoDisplayer?.Clear();
            return;
        }

        var jobToShow = lockedJob ?? member.currentJob;
        if (jobToShow == null)
        {
            ClearSigilEntries();
            jobInfoDisplayer?.Clear();
            return;
        }

        ShowSigils(member, jobToShow, keepHover);
        jobInfoDisplayer?.DisplayText(JobEntry.BuildJobInfo(jobToShow));
    }

    /// <summary>
    /// Records the entry without any of the pointer, sigil or sprite updates that
    /// HandleEntryHovered performs.
    /// </summary>
    public void SetHoveredEntry(JobEntry entry)
    {
        hoveredJobEntry = entry;
    }

    /// <summary>
    /// The hovered entry is passed as keepHover, so rebuilding sigils for a new job keeps the
    /// keyboard cursor on this entry. The party sprite changes only when the menu's selected entry
    /// is a FieldMenuPartyEntry.
    /// </summary>
    public void HandleEntryHovered(JobEntry entry, PartyMember member)
    {
        if (entry == null || member == null)
        {
            return;
        }

        var job = entry.Job;
        if (job == null)
        {
            return;
        }

        hoveredJobEntry = entry;

        var pointerManager = FieldMenuPointerManager.Instance;
        pointerManager?.ShowPointer(entry.transform as RectTransform);

        ShowSigils(member, job, entry);

        var fieldMenu = FieldMenu.For(this);
        if (fieldMenu?.selectedEntry is FieldMenuPartyEntry partyEntry)
        {
            partyEntry.ShowSpriteForJob(job.jobId);
        }

        jobInfoDisplayer?.DisplayText(JobEntry.BuildJobInfo(job));
    }

    /// <summary>
    /// If another entry was recorded as hovered before this unhover arrived, that entry's display
    /// is kept. For example, moving from A to B with B's hover firing first leaves hoveredJobEntry
    /// at B, so this returns early. Otherwise the lock falls back to the member's current job,
    /// shown without moving the cursor.
    /// </summary>
    public void HandleEntryUnhovered(JobEntry entry, PartyMember member)
    {
        if (entry == null)
        {
            return;
        }

        if (hoveredJobEntry == entry)
        {
            hoveredJobEntry = null;
        }

        if (hoveredJobEntry != null)
        {
            return;
        }

        var pointerManager = FieldMenuPointerManager.Instance;
        pointerManager?.ClearPointer(entry.transform as RectTransform);

        var fieldMenu = FieldMenu.For(this);
        fieldMenu?.selectedEntry?.RefreshSprite();

        lockedJob = member != null ? member.currentJob : null;
        ShowLockedJob(member);
    }
}
