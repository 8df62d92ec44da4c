using System.ComponentModel.DataAnnotations;

namespace HumanResource.Models;

/// <summary>One achievement step in a plan — a type of action with what is targeted and what is so far achieved.</summary>
public class PlanMilestone
{
    public int Id { get; set; }
    public int DevelopmentPlanId { get; set; }
    public int Sequence { get; set; }

    /// <summary>The milestone template this step works — required on every line.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "Pick the milestone on every line.")]
    public int MilestoneId { get; set; }
    public Milestone? Milestone { get; set; }

    /// <summary>
    /// Each line's target must be 0 to 100; the plan total is not bounded here.
    /// </summary>
    [Range(0, 100)]
    public decimal TargetPercent { get; set; }

    /// <summary>
    /// No range is set on this one.
    /// </summary>
    public decimal AchievedPercent { get; set; }
    public bool IsComplete { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}
