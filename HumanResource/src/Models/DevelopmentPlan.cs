using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// The development programme an employee is enrolled on — their type of plan (training or PROCLAN),
/// the timetable, and the milestones being worked through.
/// </summary>
public class DevelopmentPlan : HrEntity
{
    /// <summary>
    /// Rejects 0 so a plan always names a trainee.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Trainee field is required.")]
    public int TraineeId { get; set; }
    public Trainee? Trainee { get; set; }
    /// <summary>
    /// 0 fails the range, so a plan type must be chosen.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Plan Type field is required.")]
    public PlanType PlanType { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? FinishDate { get; set; }
    public DateTime? NoticeDate { get; set; }
    public bool RedesignationRequired { get; set; }

    /// <summary>When the plan stopped running its course — the exit event.</summary>
    public DateTime? ClosedOn { get; set; }

    [StringLength(200)]
    public string? ClosedReason { get; set; }

    /// <summary>Where the plan stands in the approval chain.</summary>
    public PlanApprovalStep? ApprovalStep { get; set; }

    /// <summary>The milestones the trainee works through, in order.</summary>
    public List<PlanMilestone> Milestones { get; set; } = new();

    [StringLength(2000)]
    public string? Notes { get; set; }

    /// <summary>The plan is running — open. A closed plan stays on the record, with its milestones and reports, but is no longer the one in force.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The plan's total target across its milestones.</summary>
    [NotMapped]
    public decimal TargetTotal => Milestones.Sum(m => m.TargetPercent);

    /// <summary>What has been achieved across its milestones.</summary>
    [NotMapped]
    public decimal AchievedTotal => Milestones.Sum(m => m.AchievedPercent);
}
