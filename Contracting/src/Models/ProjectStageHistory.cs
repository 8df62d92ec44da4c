using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Controls;

namespace Contracting.Models;

/// <summary>
/// One dated edit to a <see cref="ProjectStage"/> — a record of what changed, when, and by whom.
/// </summary>
public class ProjectStageHistory
{
    public int Id { get; set; }
    public int StageId { get; set; }
    public ProjectStage Stage { get; set; } = null!;

    /// <summary>
    /// Stored in UTC; use ChangedLocal for display.
    /// </summary>
    public DateTime ChangedUtc { get; set; }

    [StringLength(256)]
    public string? ChangedBy { get; set; }

    /// <summary>
    /// Old and new values are kept together so each row reads on its own without the previous one.
    /// </summary>
    public StageStatus OldStatus { get; set; }
    public StageStatus NewStatus { get; set; }
    /// <summary>
    /// Before/after percent complete, same 0–100 scale as the stage.
    /// </summary>
    public decimal OldPercent { get; set; }
    public decimal NewPercent { get; set; }

    [StringLength(500)]
    public string? Note { get; set; }

    /// <summary>Client-time mirror of <see cref="ChangedUtc"/> for display.</summary>
    [NotMapped]
    public DateTime ChangedLocal => ClientTime.ToClient(ChangedUtc);
}
