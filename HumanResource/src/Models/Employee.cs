using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Contracting.Models;

namespace HumanResource.Models;

#if OTHER_VERSIONS // another version of these enums; the callers use Models/Enums.cs
/// <summary>How an employee is engaged: permanent &amp; full time,
/// part-time or on contract.</summary>
public enum EmploymentType { FullTime, PartTime, Contractual }

/// <summary>Pay period for the employee's pay rate.</summary>
public enum PayPeriod { Daily, Monthly }

/// <summary>Income-tax regime for payroll TDS.</summary>
public enum TaxRegime { New, Old }

/// <summary>Lifecycle of an employee's exit / relieving case.</summary>
public enum RelievingStatus { Requested = 1, NoticeServed, NoDueIssued, Relieved, Cancelled }

/// <summary>Why an ID card was taken out of service.</summary>
public enum IdCardDeactivationReason { Lost, Damaged, Duplicate, Expired, AccessData, Other }
#endif

/// <summary>
/// An employee — the core identity for the HRMS, with the employment
/// and statutory details captured at joining.
/// </summary>
public class Employee : HrEntity
{
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(150)] public string Name { get; set; } = string.Empty;

    [StringLength(30)]
    [PhoneNumber] public string? Phone { get; set; }

    [OptionalEmail]
    [StringLength(150)] public string? Email { get; set; }

    [StringLength(300)] public string? Address { get; set; }

    [StringLength(100)] public string? Designation { get; set; }

    public int? DepartmentId { get; set; }

    public Department? Department { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Defaults to the current UTC instant at construction, so a new employee carries a time of day
    /// unless the date is overwritten.
    /// </summary>
    public DateTime JoinedDate { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Bridges a nullable foreign key to an editor that uses 0 for "none": reading null gives 0,
    /// and writing 0 stores null, so 0 never reaches the database as a department id.
    /// </summary>
    [NotMapped] public int DepartmentIdOrZero
    {
        get { return DepartmentId.GetValueOrDefault(); }
        set { DepartmentId = value == 0 ? (int?)null : value; }
    }

    /// <summary>Employment type.</summary>
    public EmploymentType EmploymentType { get; set; }

    /// <summary>Pay period the <see cref="PayRate"/> applies to.</summary>
    public PayPeriod PayPeriod { get; set; }

    /// <summary>Basic pay rate, per <see cref="PayPeriod"/>.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Pay Rate cannot be negative.")]
    public decimal PayRate { get; set; }

    /// <summary>Provident Fund applicability.</summary>
    public bool PfApplicable { get; set; }

    /// <summary>Universal Account Number (PF).</summary>
    [StringLength(12)] public string? Uan { get; set; }

    /// <summary>PF account number.</summary>
    [StringLength(30)] public string? PfNumber { get; set; }

    /// <summary>ESI applicability.</summary>
    public bool EsiApplicable { get; set; }

    /// <summary>ESI employee number.</summary>
    [StringLength(17)] public string? EsiNumber { get; set; }

    /// <summary>Professional Tax slab applicability.</summary>
    public bool PtApplicable { get; set; } = true;

    /// <summary>Income Tax (TDS): new vs old regime.</summary>
    public TaxRegime TaxRegime { get; set; }

    /// <summary>Fixed monthly TDS withheld.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Income tax (TDS) amount cannot be negative.")]
    public decimal MonthlyTds { get; set; }

    /// <summary>Festival Fund deduction per period.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Festival Fund amount cannot be negative.")]
    public decimal FestivalFundAmount { get; set; }

    /// <summary>Kitty Savings deduction per period.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Kitty Savings amount cannot be negative.")]
    public decimal KittySavingsAmount { get; set; }

    /// <summary>Per-employee overtime hourly rate.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Overtime rate cannot be negative.")]
    public decimal OvertimeRate { get; set; }

    /// <summary>The relieving (release) date, set once an exit case
    /// completes.</summary>
    public DateTime? RelievedDate { get; set; }

    /// <summary>
    /// Serial number plus name, for example serial "E-12" and name "Asha" gives "E-12 - Asha".
    /// </summary>
    [NotMapped] public string Display => SerialNumber + " - " + Name;

    [NotMapped] public string DepartmentName => Department?.Name ?? string.Empty;

    /// <summary>
    /// Collections start empty rather than null, so the computed properties below can enumerate
    /// them even when they were not loaded; when unloaded they return null or nothing.
    /// </summary>
    public List<Attendance> Attendances { get; set; } = new();

    public List<SalaryPayment> SalaryPayments { get; set; } = new();

    /// <summary>This employee's document set (photo, certificates,
    /// statutory documents).</summary>
    public List<EmployeeDocument> Documents { get; set; } = new();

    /// <summary>This employee's ID card issue / reissue / deactivation
    /// history.</summary>
    public List<IdCard> IdCards { get; set; } = new();

    /// <summary>The currently active ID card, if any.</summary>
    [NotMapped] public IdCard? CurrentCard =>
        IdCards.FirstOrDefault(c => c.Status == IdCardStatus.Active);

    /// <summary>Card number of the currently active ID card, if
    /// any.</summary>
    [NotMapped] public string? CurrentCardNumber => CurrentCard?.CardNumber;

    /// <summary>The current, unsuperseded employee photo that has a
    /// file, shown in lists.</summary>
    [NotMapped] public EmployeeDocument? CurrentPhoto =>
        Documents.FirstOrDefault(d => d.DocumentType == EmployeeDocumentType.Photo
            && !d.IsSuperseded && d.HasFile);
}
