using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

/// <summary>
/// A row on a document - description, quantity, rate. A section header is never counted in the total.
/// </summary>
public abstract class DocumentLine
{
    public int Id { get; set; }

    [StringLength(300)]
    public string Description { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    /// <summary>
    /// A section heading ('Foundation', 'Civil & Structural', ...) rather than a billable row - it
    /// carries no amount, and is left out of the totals.
    /// </summary>
    public bool IsSectionHeader { get; set; }

    /// <summary>
    /// The upper bound only caps what validation accepts. Zero is allowed.
    /// </summary>
    [Range(0, 9_999_999_999_999, ErrorMessage = "A quantity cannot be negative.")]
    public decimal Quantity { get; set; }

    /// <summary>Unit of measure - 'sqft', 'cu.yard', 'lumpsum', ... </summary>
    [StringLength(20)]
    public string? Unit { get; set; }

    [Range(0, 9_999_999_999_999, ErrorMessage = "A rate cannot be negative.")]
    public decimal Rate { get; set; }

    /// <summary>
    /// Rounding uses the default banker's rounding. For example, 1 × 0.125 gives 0.12, not 0.13.
    /// </summary>
    public decimal Amount => IsSectionHeader ? 0 : Math.Round(Quantity * Rate, 2);
}
