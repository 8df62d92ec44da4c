using System.ComponentModel.DataAnnotations;

namespace HumanResource.Models;

/// <summary>
/// One delegation of supervision — from one supervisor to another, over a period, for a set of
/// trainees.
/// </summary>
public class Delegation : HrEntity
{
    /// <summary>
    /// Both ends reject 0, so From and To must both be picked.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The From field is required.")]
    public int FromEmployeeId { get; set; }
    public Employee? FromEmployee { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "The To field is required.")]
    public int ToEmployeeId { get; set; }
    public Employee? ToEmployee { get; set; }

    /// <summary>
    /// Either end may be null, leaving that side of the period open.
    /// </summary>
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public List<DelegationLine> Lines { get; set; } = new();
}

/// <summary>One trainee named on a delegation.</summary>
public class DelegationLine
{
    public int Id { get; set; }
    public int DelegationId { get; set; }
    public int TraineeId { get; set; }
    public Trainee? Trainee { get; set; }
}
