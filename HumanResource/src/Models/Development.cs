using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Contracting.Models;

namespace HumanResource.Models;

/// <summary>
/// A meeting held with (or about) a trainee — induction, progress
/// review, performance review, town hall, group meeting… an
/// <see cref="DevelopmentLookup"/> category. Only <see cref="Trainee"/>
/// is required.
/// </summary>
public class ReviewMeeting : HrEntity
{
    /// <summary>
    /// Range starting at 1 makes the default 0 fail validation, so an unpicked trainee reports "The
    /// Trainee field is required." instead of saving a row with no valid parent.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Trainee field is required.")]
    public int TraineeId { get; set; }

    public Trainee? Trainee { get; set; }

    /// <summary>The development (growth) plan this meeting belongs
    /// to, when one exists — optional, like <see cref="ProgressReport"/>.</summary>
    public int? DevelopmentPlanId { get; set; }

    /// <summary>The quarterly progress report this meeting reviewed,
    /// when one was chosen — optional.</summary>
    public int? ProgressReportId { get; set; }

    /// <summary>
    /// Optional navigation; a null ProgressReportId leaves this null, and a meeting without a
    /// chosen report stays valid.
    /// </summary>
    public ProgressReport? ProgressReport { get; set; }

    /// <summary>
    /// Optional meeting category from the development lookup; null means uncategorised rather than
    /// invalid.
    /// </summary>
    public int? CategoryId { get; set; }

    public DevelopmentLookup? Category { get; set; }

    /// <summary>When the meeting took place (or is held on).</summary>
    public DateTime? MeetingDate { get; set; }

    /// <summary>Review-cadence month bucket of
    /// <see cref="MeetingDate"/>.</summary>
    public DateTime? ReviewDate { get; set; }

    /// <summary>Whether the meeting actually happened.</summary>
    public bool Held { get; set; }

    /// <summary>
    /// Each free-text field is capped at 2000 characters by validation; null and empty are both
    /// accepted.
    /// </summary>
    [StringLength(2000)] public string? Agenda { get; set; }

    [StringLength(2000)] public string? CoachAssessment { get; set; }

    [StringLength(2000)] public string? Expectation { get; set; }

    [StringLength(2000)] public string? Notes { get; set; }
}

/// <summary>
/// A trainee record — an employee selected into the training
/// programme. The entity <i>references</i> the employee master instead
/// of duplicating its contact details, and every WHO on the record is a
/// plain FK to <see cref="Employee"/>.
/// </summary>
public class Trainee : HrEntity
{
    /// <summary>
    /// Range starting at 1 turns the unset 0 into a "required" error, so every trainee must point
    /// at an existing employee id.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Employee field is required.")]
    public int EmployeeId { get; set; }

    public Employee? Employee { get; set; }

    /// <summary>
    /// Track, current and target positions are all optional; a trainee can be saved before any of
    /// them is decided.
    /// </summary>
    public int? TrackId { get; set; }

    public DevelopmentLookup? Track { get; set; }

    public int? CurrentPositionId { get; set; }

    public Position? CurrentPosition { get; set; }

    public int? TargetPositionId { get; set; }

    public Position? TargetPosition { get; set; }

    /// <summary>The trainee's reporting supervisor (FK to the employee
    /// master).</summary>
    public int? SupervisorId { get; set; }

    /// <summary>
    /// Only the supervisor has a navigation here; the coach, L&amp;D officer, HR and manager ids
    /// below are bare foreign keys with no navigation property.
    /// </summary>
    public Employee? Supervisor { get; set; }

    /// <summary>The trainee's coach (FK to the employee master).</summary>
    public int? CoachId { get; set; }

    /// <summary>The trainee's HR L&amp;D Officer (FK to the employee
    /// master).</summary>
    public int? LdOfficerId { get; set; }

    /// <summary>The trainee's HR Development Manager (FK to the
    /// employee master).</summary>
    public int? HrDevelopmentId { get; set; }

    /// <summary>The trainee's HR Administration (FK to the employee
    /// master).</summary>
    public int? HrAdminId { get; set; }

    /// <summary>The trainee's Group/Division Manager (FK to the
    /// employee master).</summary>
    public int? GroupManagerId { get; set; }

    /// <summary>The trainee's Account Point of Contact (FK to the
    /// employee master).</summary>
    public int? FocalPointId { get; set; }

    /// <summary>
    /// New trainees start active; clearing the flag keeps the row and its history instead of
    /// deleting it.
    /// </summary>
    public bool IsActive { get; set; } = true;

    [StringLength(2000)] public string? Notes { get; set; }

    /// <summary>Display name — a live pass-through to the employee
    /// master.</summary>
    [NotMapped]
    public string Name => Employee?.Name ?? string.Empty;
}

/// <summary>
/// A qualification / certification of a <see cref="Trainee"/>, with a
/// lookup-driven qualification type.
/// </summary>
public class Qualification : HrEntity
{
    /// <summary>
    /// Range starting at 1 rejects the default 0, so a qualification cannot be saved without its
    /// trainee.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Trainee field is required.")]
    public int TraineeId { get; set; }

    public Trainee? Trainee { get; set; }

    public int? QualificationTypeId { get; set; }

    public DevelopmentLookup? QualificationType { get; set; }

    /// <summary>
    /// Required plus the default empty string means a blank title fails validation rather than
    /// storing an empty string.
    /// </summary>
    [Required(ErrorMessage = "The Title is required.")]
    [StringLength(200)] public string Title { get; set; } = string.Empty;

    [StringLength(200)] public string? Institute { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Range starting at 1 rejects the enum's zero value, so the first-declared status cannot be
    /// saved and the user must pick one.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Status field is required.")]
    public ActivityStatus Status { get; set; }

    [StringLength(1000)] public string? Notes { get; set; }
}

/// <summary>
/// An internship of a <see cref="Trainee"/>.
/// </summary>
public class Internship : HrEntity
{
    /// <summary>
    /// Range starting at 1 rejects the default 0, so an internship must belong to a trainee.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Trainee field is required.")]
    public int TraineeId { get; set; }

    public Trainee? Trainee { get; set; }

    [Required(ErrorMessage = "The Organisation is required.")]
    [StringLength(200)] public string Organisation { get; set; } = string.Empty;

    [StringLength(200)] public string? Area { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Range starting at 1 rejects the zero enum value, forcing an explicit status choice.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Status field is required.")]
    public ActivityStatus Status { get; set; }

    [StringLength(1000)] public string? Notes { get; set; }
}
