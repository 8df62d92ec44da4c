using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>An allowance or reimbursement claim by an employee — the category is a pay head, the figure is an amount.</summary>
public class AllowanceClaim : HrEntity
{
    public int EmployeeId { get; set; }
    /// <summary>
    /// Navigation for EmployeeId; null until loaded.
    /// </summary>
    public Employee? Employee { get; set; }

    /// <summary>
    /// What the claim is for — a head flagged to accept claims (a recurring head, or one on
    /// Catalog → Employee → Pay heads).
    /// </summary>
    public int PayHeadId { get; set; }
    public PayHead? PayHead { get; set; }

    [Required(ErrorMessage = "The Description is required."), StringLength(200)]
    public string Description { get; set; } = string.Empty;

    [StringLength(40)]
    public string? BillNumber { get; set; }
    public DateTime? BillDate { get; set; }

    /// <summary>
    /// The bounds are parsed as decimal through the typeof overload, so the check is exact; 0.01 is
    /// the smallest amount that passes, and zero fails.
    /// </summary>
    [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Amount must be more than zero.")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Unlike Amount this one accepts zero, so a claim can carry an approved amount of nothing.
    /// </summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Approved amount cannot be negative.")]
    public decimal ApprovedAmount { get; set; }

    /// <summary>When the claim was put in — every claim has a date.</summary>
    public DateTime SubmittedOn { get; set; }

    /// <summary>The pay month the claim is for — drawn into that month's payroll.</summary>
    public DateTime SalaryMonth { get; set; }

    /// <summary>
    /// New claims start as Submitted unless the caller sets another status.
    /// </summary>
    public ClaimStatus Status { get; set; } = ClaimStatus.Submitted;

    [StringLength(300)]
    public string? StatusNote { get; set; }

    [StringLength(200)]
    public string? Remarks { get; set; }

    /// <summary>The payroll run that paid the claim — the claim is closed once paid.</summary>
    public int? PayrollRunId { get; set; }

    /// <summary>The run's own number at the time — kept with the claim, so lists print without re-joining.</summary>
    [StringLength(20)]
    public string? PayrollRunNumber { get; set; }

    public DateTime? PaidOn { get; set; }

    /// <summary>The stored bill file, named by this.</summary>
    [StringLength(260)]
    public string? StoredFileName { get; set; }

    /// <summary>The name the bill came in under, shown when it is downloaded.</summary>
    [StringLength(200)]
    public string? BillFileName { get; set; }

    [StringLength(100)]
    public string? ContentType { get; set; }

    /// <summary>
    /// Not stored; a claim counts as having a bill only when StoredFileName holds text, so a null
    /// or empty name both read as no bill.
    /// </summary>
    [NotMapped]
    public bool HasBill => !string.IsNullOrEmpty(StoredFileName);
}
