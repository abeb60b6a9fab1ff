using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// One job in the jobs panel: its name and job level, marked when it is the member's current job.
/// Hovering it previews the job's sigils and description through the panel; clicking it asks the
/// menu to make it the member's job.
/// </summary>
public class JobEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    public JobInstance Job { get; private set; }

    private PartyMember member;
    private AdvancedTextDisplayer infoDisplayer;
    private TextMeshProUGUI label;
    private bool isEquipped;

    /// <summary>Builds the label on first use, so a blank prefab instance works.</summary>
    public void Initialize(JobInstance job, bool equipped, AdvancedTextDisplayer displayer, PartyMember owner)
    {
        Job = job;
        member = owner;
        infoDisplayer = displayer;
        if (label == null)
        {
            CodeUIBuilder.MakeSelectable(gameObject);
            label = CodeUIBuilder.CreateText(transform, "Label", "", 28f, Color.white, TextAlignmentOptions.Left);
            CodeUIBuilder.Stretch(label.rectTransform);
        }
        SetEquipped(equipped);
    }

    public void SetEquipped(bool equipped)
    {
        isEquipped = equipped;
        label.text = $"{Job.GetDisplayName()}  Lv {Job.jobLevel}" + (isEquipped ? "  (equipped)" : "");
    }

    /// <summary>The job's name, job level and JP, then its description.</summary>
    public static string BuildJobInfo(JobInstance job)
    {
        string description = job.GetHeader()?.description;
        string info = $"<b>{job.GetDisplayName()}</b>  Job Lv {job.jobLevel}  ({job.jobPoints} JP)";
        return string.IsNullOrEmpty(description) ? info : info + "\n" + description;
    }

    public void OnHovered()
    {
        var panel = GetComponentInParent<JobsPanel>();
        if (panel != null)
            panel.HandleEntryHovered(this, member);
        else
            infoDisplayer?.DisplayText(BuildJobInfo(Job));
    }

    public void OnUnhovered()
    {
        GetComponentInParent<JobsPanel>()?.HandleEntryUnhovered(this, member);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        FieldMenu.For(this)?.ChangeJob(member, Job);
    }
}
