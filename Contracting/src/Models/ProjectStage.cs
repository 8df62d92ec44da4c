using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Controls;

namespace Contracting.Models;

/// <summary>
/// A stage/section/phase of work under a Project, with planned and actual start/finish dates,
/// allocated amount, percent complete, status and a record of every dated edit.
/// </summary>
public class ProjectStage
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public Project Project { get; set; } = null!;

    /// <summary>Display order under the project — explicit rather than inferred from dates
    /// because stages may overlap.</summary>
    public int Sequence { get; set; }

    [Required(ErrorMessage = "Every stage needs a name.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [StringLength(300)]
    public string? Description { get; set; }

    /// <summary>This stage's allocated amount.</summary>
    [Range(0d, 9999999999999d, ErrorMessage = "The allocated fund cannot be negative.")]
    public decimal AllocatedAmount { get; set; }

    /// <summary>Planned start/finish — nullable because a stage entered ahead of time
    /// may have no dates yet.</summary>
    public DateTime? PlannedStart { get; set; }
    public DateTime? PlannedEnd { get; set; }

    /// <summary>Actual start/finish — recorded when work really began/finished.</summary>
    public DateTime? ActualStart { get; set; }
    public DateTime? ActualEnd { get; set; }

    /// <summary>
    /// Holds percentages, so 0 to 100 inclusive, not a 0–1 fraction.
    /// </summary>
    [Range(0, 100, ErrorMessage = "Percent complete must be between 0 and 100.")]
    public decimal PercentComplete { get; set; }

    public StageStatus Status { get; set; }

    [StringLength(500)]
    public string? Remarks { get; set; }

    public List<ProjectStageHistory> History { get; set; } = new();

    /// <summary>UTC audit timestamps.</summary>
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Null until the first edit after creation.
    /// </summary>
    public DateTime? UpdatedUtc { get; set; }

    [StringLength(256)]
    public string? CreatedBy { get; set; }

    [StringLength(256)]
    public string? UpdatedBy { get; set; }

    /// <summary>Client-time mirror of <see cref="UpdatedUtc"/> for display.</summary>
    [NotMapped]
    public DateTime? UpdatedLocal => UpdatedUtc == null ? null : ClientTime.ToClient(UpdatedUtc.Value);
}
