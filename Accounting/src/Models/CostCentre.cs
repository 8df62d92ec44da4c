using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Accounting.Models;

/// <summary>
/// A department / site a journal line gets booked against.
/// </summary>
public class CostCentre : AccountingEntity
{
    [Required(ErrorMessage = "The Code is required."), StringLength(20)]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "The Name is required."), StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Inactive rather than deleted, so lines already booked keep their cost centre.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Protected from delete.
    /// </summary>
    public bool IsSystem { get; set; }

    /// <summary>"GEN" — the general cost centre's code.</summary>
    public const string GeneralCode = "GEN";

    /// <summary>Display name shown wherever a list needs a no-cost-centre placeholder.</summary>
    public const string AllDepartments = "All departments";

    [NotMapped]
    public string Display => Code + " - " + Name;
}
