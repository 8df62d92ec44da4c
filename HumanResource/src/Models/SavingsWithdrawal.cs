using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// An employee's withdrawal of their own festival fund / kitty savings.
/// </summary>
public class SavingsWithdrawal : HrEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    public DateTime RequestedOn { get; set; }
    /// <summary>
    /// The Fund value picks which savings balance on PayrollLine this withdrawal is paid back
    /// through.
    /// </summary>
    public SavingsFundKind Fund { get; set; } = SavingsFundKind.KittySavings;

    /// <summary>Empty the whole fund into this withdrawal, rather than naming an
    /// amount.</summary>
    public bool FullBalance { get; set; }

    /// <summary>Zero is meaningful while <see cref="FullBalance"/> is requested and
    /// the balance is not resolved yet - the request names no amount.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Amount cannot be negative.")]
    public decimal Amount { get; set; }

    /// <summary>
    /// PayrollRunId, PayrollRunNumber, PaidAmount and PaidOn stay unset until a payroll run settles
    /// the request.
    /// </summary>
    public SavingsWithdrawalStatus Status { get; set; } = SavingsWithdrawalStatus.Requested;

    /// <summary>Left blank at request time.</summary>
    public int? PayrollRunId { get; set; }

    [StringLength(20)]
    public string? PayrollRunNumber { get; set; }

    /// <summary>Cash actually paid for this withdrawal.</summary>
    public decimal PaidAmount { get; set; }

    [StringLength(200)]
    public string? Notes { get; set; }

    public DateTime? PaidOn { get; set; }
}
