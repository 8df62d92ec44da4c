using System.ComponentModel.DataAnnotations;

namespace HumanResource.Models;

/// <summary>
/// A promotion request raised against a trainee — the formal step that moves them up (a grade
/// change, or a position change) and runs through the approval chain.
/// </summary>
/// <remarks>
/// Also raised off a progress report — a report that recommends promotion creates
/// one of these from the report's data.
/// </remarks>
public class Promotion : HrEntity
{
    /// <summary>
    /// Rejects the default 0 so a promotion always names a trainee.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Trainee field is required.")]
    public int TraineeId { get; set; }
    public Trainee? Trainee { get; set; }

    /// <summary>The plan being promoted off.</summary>
    public int? DevelopmentPlanId { get; set; }
    public DevelopmentPlan? DevelopmentPlan { get; set; }

    /// <summary>The report that raised it — null when raised directly.</summary>
    public int? ProgressReportId { get; set; }
    public ProgressReport? ProgressReport { get; set; }

    /// <summary>
    /// 0 fails the range, so the kind must be chosen explicitly.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Type field is required.")]
    public PromotionKind Kind { get; set; }

    /// <summary>The current position, and the one being promoted to — only where the kind needs a move.</summary>
    public int? CurrentPositionId { get; set; }
    public int? ProposedPositionId { get; set; }
    public Position? ProposedPosition { get; set; }

    /// <summary>The current grade, and the one being promoted to — only where the kind needs a grade step.</summary>
    public int? CurrentGradeId { get; set; }
    public int? ProposedGradeId { get; set; }
    public DevelopmentLookup? ProposedGrade { get; set; }

    /// <summary>Why this is the time — the case being made.</summary>
    [StringLength(2000)]
    public string? Justification { get; set; }

    /// <summary>What the reporting party recommends.</summary>
    [StringLength(2000)]
    public string? Recommendation { get; set; }

    /// <summary>What the department head endorses.</summary>
    [StringLength(2000)]
    public string? Endorsement { get; set; }

    /// <summary>
    /// Requires a status of 1 or more, so the enum's 0 value cannot be saved.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Status field is required.")]
    public PromotionStatus Status { get; set; }
    public DateTime? StatusDate { get; set; }
}
