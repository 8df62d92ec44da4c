/*
 * Defines the payroll data model. A pay head is one allowance or deduction, and employee pay-head
 * rows link it to particular employees, each with their own amount. A payroll run holds one pay
 * period's lines and postings. Its total and flags are computed from whichever of those
 * collections are loaded.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace HumanResource.Models;

/// <summary>A pay component — an allowance or deduction, applied to
/// all employees or to the employees linked to it.</summary>
public class PayHead : HrEntity, IActivatable
{
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)] public string Name { get; set; } = string.Empty;

    public PayHeadKind Kind { get; set; } = PayHeadKind.AllowanceClaim;

    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Amount cannot be negative.")]
    public decimal Amount { get; set; }

    public bool AppliesToAll { get; set; }

    public bool IsActive { get; set; } = true;

    [StringLength(200)] public string? Notes { get; set; }

    public List<EmployeePayHead> Employees { get; set; } = new();

    [NotMapped] public string Display => Name;

    /// <summary>
    /// Only the two monthly kinds count as monthly, so a head left at the default AllowanceClaim
    /// kind reports false.
    /// </summary>
    [NotMapped] public bool IsMonthly =>
        Kind is PayHeadKind.MonthlyAllowance
            or PayHeadKind.MonthlyDeduction;
}

/// <summary>A pay head assigned to one employee, with that employee's
/// amount.</summary>
public class EmployeePayHead
{
    public int Id { get; set; }

    public int PayHeadId { get; set; }

    public PayHead? PayHead { get; set; }

    public int EmployeeId { get; set; }

    public Employee? Employee { get; set; }

    public decimal Amount { get; set; }
}

/// <summary>One payroll run for a pay period — its lines, its postings
/// and its finalisation.</summary>
public class PayrollRun : HrEntity
{
    [Column(TypeName = "date")]
    public DateTime PeriodStart { get; set; }

    [Column(TypeName = "date")]
    public DateTime PeriodEnd { get; set; }

    [Column(TypeName = "date")]
    public DateTime PayDate { get; set; }

    /// <summary>
    /// Defaults to a six-day week, and validation accepts only 1 to 7.
    /// </summary>
    [Range(1, 7, ErrorMessage = "Working days per week must be between 1 and 7.")]
    public int WorkDaysPerWeek { get; set; } = 6;

    public bool DeductCardFees { get; set; }

    public PayrollStatus Status { get; set; } = PayrollStatus.Draft;

    [StringLength(200)] public string? Notes { get; set; }

    public DateTime? FinalisedUtc { get; set; }

    [StringLength(256)] public string? FinalisedBy { get; set; }

    public List<PayrollLine> Lines { get; set; } = new();

    public List<PayrollPosting> Postings { get; set; } = new();

    [NotMapped] public bool IsFinalised => Status == PayrollStatus.Finalised;

    /// <summary>
    /// Built from PeriodStart alone, as the full month name and a four-digit year in the current
    /// culture, so PeriodEnd never shows in the label.
    /// </summary>
    [NotMapped] public string PeriodLabel => PeriodStart.ToString("MMMM yyyy");

    /// <summary>
    /// Sums only the lines currently in the list, so an empty or unloaded list gives 0.
    /// </summary>
    [NotMapped] public decimal NetTotal => Lines.Sum(l => l.NetPay);

    /// <summary>
    /// True once any posting is Posted, so an empty or unloaded list gives false.
    /// </summary>
    [NotMapped] public bool IsPosted =>
        Postings.Any(p => p.Status == PayrollPostingStatus.Posted);
}
