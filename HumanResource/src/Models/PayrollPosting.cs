using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// One accounting posting of a payroll run, per cost centre, with the voucher it
/// wrote and whether it has been posted or reversed.
/// </summary>
public class PayrollPosting
{
    public int Id { get; set; }
    public int PayrollRunId { get; set; }
    public PayrollRun? PayrollRun { get; set; }

    /// <summary>
    /// Each posting covers one cost centre, so a run can own several postings and vouchers.
    /// </summary>
    [Required][StringLength(20)] public string CostCentreCode { get; set; } = string.Empty;

    [StringLength(100)] public string? CostCentreName { get; set; }

    public int VoucherId { get; set; }

    /// <summary>
    /// YearName is kept beside VoucherNumber because a voucher number alone is read within its
    /// year.
    /// </summary>
    [StringLength(20)] public string YearName { get; set; } = string.Empty;
    [StringLength(20)] public string VoucherNumber { get; set; } = string.Empty;

    [Column(TypeName = "date")] public DateTime VoucherDate { get; set; }
    public decimal Amount { get; set; }

    public PayrollPostingStatus Status { get; set; } = PayrollPostingStatus.Posted;
    public DateTime PostedUtc { get; set; }

    [StringLength(256)] public string? PostedBy { get; set; }
    /// <summary>
    /// ReversedUtc and ReversedBy are filled only when Status becomes Reversed, alongside
    /// ReversalVoucherNumber. The posted fields stay as they were.
    /// </summary>
    public DateTime? ReversedUtc { get; set; }

    [StringLength(256)] public string? ReversedBy { get; set; }

    /// <summary>The reversal voucher's number, when Status is Reversed.</summary>
    [StringLength(20)] public string? ReversalVoucherNumber { get; set; }
}
