using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// One declared tax-saving item - self-declared first, with an optional proof
/// document that lets the declaration be verified later.
/// </summary>
public class TaxDeclaration : HrEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    /// <summary>The financial year this declaration counts toward, keyed by its start
    /// year - e.g. <c>2025</c> is the year running 1-Apr-2025 to 31-Mar-2026.</summary>
    public int FinancialYear { get; set; }

    public TaxBenefitSection Section { get; set; } = TaxBenefitSection.Section80C;

    [Required(ErrorMessage = "The Description is required.")]
    [StringLength(200)]
    public string Description { get; set; } = string.Empty;

    [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Declared amount must be more than zero.")]
    public decimal DeclaredAmount { get; set; }

    /// <summary>What HR verified - zero until reviewed; may be less than
    /// <see cref="DeclaredAmount"/>.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Approved amount cannot be negative.")]
    public decimal ApprovedAmount { get; set; }

    public TaxDeclarationStatus Status { get; set; } = TaxDeclarationStatus.Declared;

    [StringLength(200)]
    public string? Remarks { get; set; }

    /// <summary>The uploaded proof's server-assigned name, if one exists.</summary>
    [StringLength(260)]
    public string? StoredFileName { get; set; }

    /// <summary>
    /// ProofFileName holds the name as uploaded, shown to users. StoredFileName holds the name on
    /// disk, and HasProof checks only that one.
    /// </summary>
    [StringLength(200)]
    public string? ProofFileName { get; set; }

    [StringLength(100)]
    public string? ContentType { get; set; }

    public DateTime? ApprovedOn { get; set; }

    [StringLength(256)]
    public string? ApprovedBy { get; set; }

    [NotMapped]
    public bool HasProof => !string.IsNullOrEmpty(StoredFileName);

    /// <summary>A display-only label for <see cref="FinancialYear"/> - "2025-26".</summary>
    [NotMapped]
    public string YearLabel => $"{FinancialYear}-{(FinancialYear + 1) % 100:00}";
}
