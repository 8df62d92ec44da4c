using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// A periodic appraisal of a trainee — the rating, the percentage achieved this period and the comments.
/// These drive promotions and redesignations.
/// </summary>
public class ProgressReport : HrEntity
{
    /// <summary>
    /// Rejects 0 so a report always belongs to a plan.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Development Plan field is required.")]
    public int DevelopmentPlanId { get; set; }
    public DevelopmentPlan? DevelopmentPlan { get; set; }
    /// <summary>
    /// Carried beside the plan; nothing here checks that it matches the plan's trainee.
    /// </summary>
    public int TraineeId { get; set; }
    public Trainee? Trainee { get; set; }

    /// <summary>The report's number within the plan — 1, 2, 3 … in the order raised.</summary>
    public int ReportNo { get; set; }

    /// <summary>The working period the report covers.</summary>
    public DateTime? PeriodStart { get; set; }

    /// <summary>When the report is due.</summary>
    public DateTime? DueDate { get; set; }

    /// <summary>The life dates — sent to the reporting party, received back signed, completed.</summary>
    public DateTime? SentOn { get; set; }
    public DateTime? ReceivedOn { get; set; }
    public DateTime? CompletedOn { get; set; }
    /// <summary>
    /// Defaults to Unset until the report is rated.
    /// </summary>
    public Rating Rating { get; set; }

    /// <summary>Percentage achieved this period, 0 to 100.</summary>
    [Range(0, 100)]
    public decimal AchievedPercent { get; set; }

    [StringLength(2000)]
    public string? SupervisorComments { get; set; }

    /// <summary>The reporting party's comments — the step after the supervisor's.</summary>
    [StringLength(2000)]
    public string? DepartmentComments { get; set; }

    /// <summary>The HR officer's comments.</summary>
    [StringLength(2000)]
    public string? HrComments { get; set; }

    /// <summary>A committee meeting is required this period.</summary>
    public bool MeetingRequired { get; set; }

    /// <summary>A promotion is recommended this period.</summary>
    public bool PromotionRequired { get; set; }

    /// <summary>When each escalation was raised.</summary>
    public DateTime? Escalation1On { get; set; }
    public DateTime? Escalation2On { get; set; }

    /// <summary>The be-judgement stage at this report.</summary>
    public BeStage BeStage { get; set; }

    /// <summary>The be-reports as at this report.</summary>
    public int BeCount { get; set; }

    /// <summary>The surveillance reports as at this report.</summary>
    public int SurveillanceCount { get; set; }

    /// <summary>The committee meeting this report goes to, once taken.</summary>
    public int? CommitteeMeetingId { get; set; }
    public CommitteeMeeting? CommitteeMeeting { get; set; }

    /// <summary>The report's promotion has gone through.</summary>
    public bool IsPromoted { get; set; }
}
