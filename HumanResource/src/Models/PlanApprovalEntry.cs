using System.ComponentModel.DataAnnotations;

namespace HumanResource.Models;

/// <summary>
/// One stage of the plan's approval chain — when it was sent, received, and whether it escalated.
/// </summary>
public class PlanApprovalEntry : HrEntity
{
    [Range(1, int.MaxValue, ErrorMessage = "The Development Plan field is required.")]
    public int DevelopmentPlanId { get; set; }
    public DevelopmentPlan? DevelopmentPlan { get; set; }

    /// <summary>The approval step this entry records — where the plan stood in the chain.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Step field is required.")]
    public PlanApprovalStep Step { get; set; }

    /// <summary>When the step was done.</summary>
    public DateTime? StepDate { get; set; }
    /// <summary>
    /// Sent, received and each escalation are dated separately; null means not yet.
    /// </summary>
    public DateTime? SentOn { get; set; }
    public DateTime? ReceivedOn { get; set; }
    public DateTime? Escalation1On { get; set; }
    public DateTime? Escalation2On { get; set; }

    [StringLength(1000)]
    public string? Comments { get; set; }
}
