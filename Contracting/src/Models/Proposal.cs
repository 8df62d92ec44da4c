using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Contracting.Models;

/// <summary>
/// A commercial offer. A normal one belongs to a Project (its <see cref="ProjectId"/>). An express
/// one is a quick estimate without a project — it carries its own prospect name/phone/location
/// instead.
/// </summary>
public class Proposal : SerialEntity, IValidatableObject
{
    /// <summary>The Project a normal proposal belongs to; null for an express proposal.</summary>
    public int? ProjectId { get; set; }
    public Project? Project { get; set; }

    /// <summary>True when this is an express estimate; false for a normal proposal.</summary>
    public bool IsExpress { get; set; }

    [StringLength(150)]
    public string? ProspectName { get; set; }

    [StringLength(30)]
    [PhoneNumber]
    [Display(Name = "Phone")]
    public string? ProspectPhone { get; set; }

    [StringLength(100)]
    public string? ProspectLocation { get; set; }

    public ProposalStatus Status { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public DateTime ProposalDate { get; set; } = DateTime.Today;

    [Range(0, 100)]
    public decimal AdvancePercent { get; set; } = 40;

    /// <summary>Progress milestone share. Together with <see cref="AdvancePercent"/> and
    /// <see cref="CompletionPercent"/> these must sum to 100.</summary>
    [Range(0, 100)]
    public decimal ProgressPercent { get; set; } = 50;

    /// <summary>The balance due on completion.</summary>
    [Range(0, 100)]
    public decimal CompletionPercent { get; set; } = 10;

    /// <summary>Prints the bank-account block on this proposal (default on).</summary>
    public bool ShowBankDetails { get; set; } = true;

    /// <summary>
    /// Stored, not computed; it only matches LinesTotal after Recalculate runs.
    /// </summary>
    public decimal Total { get; set; }

    public List<ProposalLine> Lines { get; set; } = new();

    /// <summary>Zero-for-null mirror of the nullable <see cref="ProjectId"/> FK; zero is
    /// written back as null. Not mapped.</summary>
    [NotMapped]
    public int ProjectIdOrZero { get => ProjectId ?? 0; set => ProjectId = value == 0 ? null : value; }

    [NotMapped]
    public decimal LinesTotal => Lines.Sum(l => l.Amount);

    [NotMapped]
    public decimal AdvanceAmount => Math.Round(Total * AdvancePercent / 100m, 2);

    /// <summary>Value-list display string — serial number, customer, date and total.</summary>
    [NotMapped]
    public string Display => $"{SerialNumber} - {CustomerName} - {ProposalDate:d} - {Total:N2}";

    /// <summary>The project's customer name, falling back to the express prospect name.</summary>
    [NotMapped]
    public string CustomerName => Project?.Customer?.Name ?? ProspectName ?? string.Empty;

    /// <summary>The project's customer name with location, falling back to the express
    /// prospect name with its location.</summary>
    [NotMapped]
    public string CustomerNameWithLocation => Project?.Customer?.NameWithLocation
        ?? (string.IsNullOrWhiteSpace(ProspectLocation) ? ProspectName ?? string.Empty : ProspectName + " (" + ProspectLocation + ")");

    /// <summary>The project name, or a placeholder for an express estimate.</summary>
    [NotMapped]
    public string ProjectName => Project?.Name ?? (IsExpress ? "(express estimate)" : string.Empty);

    /// <summary>Sets <see cref="Total"/> to the sum of the lines.</summary>
    public void Recalculate()
    {
        Total = LinesTotal;
    }

    /// <summary>
    /// Proposal-level cross-field checks.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Express proposals need a prospect name instead of a project; they do not require
        // ProjectId to be empty.
        if (IsExpress)
        {
            if (string.IsNullOrWhiteSpace(ProspectName))
                yield return new ValidationResult("The Customer Name field is required.", new[] { nameof(ProspectName) });
        }
        else if (ProjectId == null || ProjectId == 0)
            yield return new ValidationResult("The Project field is required.", new[] { nameof(ProjectId), nameof(ProjectIdOrZero) });

        // Exact decimal comparison, so 33.33 + 33.33 + 33.33 fails; the defaults 40 + 50 + 10
        // pass.
        if (AdvancePercent + ProgressPercent + CompletionPercent != 100)
            yield return new ValidationResult("The three payment milestones must add up to 100%.", new[] { nameof(AdvancePercent) });
    }
}
