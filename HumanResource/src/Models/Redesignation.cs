using System.ComponentModel.DataAnnotations;

namespace HumanResource.Models;

/// <summary>
/// An authorized change of the trainee's placement — position, role, department, supervisor or track —
/// recorded with the approval documents behind it. On applying, the trainee's current placement becomes
/// the target one.
/// </summary>
public class Redesignation : HrEntity
{
    /// <summary>
    /// Rejects 0 so the change always names a trainee.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Trainee field is required.")]
    public int TraineeId { get; set; }
    public Trainee? Trainee { get; set; }

    /// <summary>Whether the change came from the plan's off-norm, a conversion out, or standalone.</summary>
    public int? MemoTypeId { get; set; }

    /// <summary>The authorization — the memo reference and date.</summary>
    [StringLength(60)]
    public string? MemoRef { get; set; }
    public DateTime? MemoDate { get; set; }
    public DateTime? EffectiveDate { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "The Status field is required.")]
    public RedesignationStatus Status { get; set; }

    /// <summary>
    /// The destination — the placement the trainee moves to. Each part is optional.
    /// </summary>
    public int? NewCurrentPositionId { get; set; }
    public Position? NewCurrentPosition { get; set; }
    public int? NewTargetPositionId { get; set; }
    public int? NewDepartmentId { get; set; }
    public int? NewSupervisorId { get; set; }

    /// <summary>The track the trainee moves to — set for a track conversion, nil otherwise.</summary>
    public int? NewTrackId { get; set; }
    /// <summary>
    /// Holds the placement before the change as text, up to 2000 characters.
    /// </summary>
    [StringLength(2000)]
    public string? PreviousValues { get; set; }
    /// <summary>
    /// Set once the change has been carried onto the trainee.
    /// </summary>
    public bool Applied { get; set; }
    [StringLength(2000)]
    public string? Notes { get; set; }
}
