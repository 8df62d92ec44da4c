using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// A committee action — something agreed at a committee meeting that someone then owes: a
/// suspension, an extension, a preventive action, a leave after BE-C. It carries what was
/// agreed, who it falls to, the deadline, and a remark about its progress.
/// </summary>
public class CommitteeAction : HrEntity
{
    /// <summary>
    /// The range check rejects 0, the default of an unset int, so a missing meeting fails
    /// validation.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Meeting field is required.")]
    public int CommitteeMeetingId { get; set; }
    public CommitteeMeeting? CommitteeMeeting { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "The Trainee field is required.")]
    public int TraineeId { get; set; }
    public Trainee? Trainee { get; set; }

    /// <summary>What the committee agreed — a suspension, an extension, preventive action, ….</summary>
    [Required(ErrorMessage = "The Description is required."), StringLength(1000)]
    public string Description { get; set; } = string.Empty;

    /// <summary>The type of action.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Type field is required.")]
    public CommitteeItemKind Kind { get; set; }

    /// <summary>Who the agreed action falls to.</summary>
    public int? ActionById { get; set; }
    /// <summary>
    /// ActionBy is a development lookup, not an employee; AssignedTo is the employee.
    /// </summary>
    public DevelopmentLookup? ActionBy { get; set; }

    /// <summary>The person responsible for carrying the action out, and by when it must be done.</summary>
    public int? AssignedToId { get; set; }
    public Employee? AssignedTo { get; set; }
    public DateTime? DueDate { get; set; }

    /// <summary>Where the action stands — from the configurable committee-action status list.</summary>
    public int? StatusId { get; set; }
    public DevelopmentLookup? Status { get; set; }

    /// <summary>The latest remark about the action's progress.</summary>
    [StringLength(2000)]
    public string? Remarks { get; set; }
    public DateTime? RemarkDate { get; set; }
    /// <summary>
    /// Kept apart from Status, which is a configurable list.
    /// </summary>
    public bool IsClosed { get; set; }

    /// <summary>Whether the action still needs following up.</summary>
    public bool FollowUp { get; set; }
}
