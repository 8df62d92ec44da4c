using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// The deployment's statutory rules - edit them here when a government circular
/// changes a rate, contribution ceiling, wage limit or PT slab rather than
/// waiting on a software change. Defaults: PF 12% of basic for employee and
/// employer, ESI employee 0.75% / employer 3.25% of gross.
/// One row, ever - <see cref="Id"/> is always 1.
/// </summary>
public class StatutorySettings
{
    /// <summary>
    /// Kept at 1 so every read of this single row finds it.
    /// </summary>
    public int Id { get; set; } = 1;

    /// <summary>The Provident Fund establishment code this deployment is enrolled
    /// under.</summary>
    [StringLength(30)]
    public string? PfEstablishmentCode { get; set; }

    /// <summary>What the consultant enters when preparing ESI returns.</summary>
    [StringLength(30)]
    public string? EsiEmployerCode { get; set; }

    [StringLength(10)]
    public string? Tan { get; set; }

    /// <summary>The employee's EPF contribution on <i>basic</i>, in per cent.</summary>
    [Column(TypeName = "decimal(5,2)")]
    [Range(typeof(decimal), "0", "100", ErrorMessage = "The PF employee % must be between 0 and 100.")]
    public decimal PfEmployeePercent { get; set; } = 12m;

    /// <summary>The employer's EPF contribution on <i>basic</i>, in per cent.</summary>
    [Column(TypeName = "decimal(5,2)")]
    [Range(typeof(decimal), "0", "100", ErrorMessage = "The PF employer % must be between 0 and 100.")]
    public decimal PfEmployerPercent { get; set; } = 12m;

    /// <summary>The basic wage cap above which PF is no longer computed on the employee's
    /// wages.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The PF wage ceiling cannot be negative.")]
    public decimal PfWageCeiling { get; set; } = 15000m;

    /// <summary>The employee's ESI contribution on gross wages, in per cent.</summary>
    [Column(TypeName = "decimal(5,2)")]
    [Range(typeof(decimal), "0", "100", ErrorMessage = "The ESI employee % must be between 0 and 100.")]
    public decimal EsiEmployeePercent { get; set; } = 0.75m;

    /// <summary>The employer's ESI contribution on gross wages, in per cent.</summary>
    [Column(TypeName = "decimal(5,2)")]
    [Range(typeof(decimal), "0", "100", ErrorMessage = "The ESI employer % must be between 0 and 100.")]
    public decimal EsiEmployerPercent { get; set; } = 3.25m;

    /// <summary>ESI mandatory on gross wages up to this inclusive limit.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The ESI wage limit cannot be negative.")]
    public decimal EsiWageLimit { get; set; } = 21000m;

    /// <summary>Ledger heads the statutory postings reference; the chart is the
    /// deployment's.</summary>
    [StringLength(20)]
    public string PfPayableHeadCode { get; set; } = DefaultPfPayableCode;
    [StringLength(20)]
    public string EsiPayableHeadCode { get; set; } = DefaultEsiPayableCode;
    [StringLength(20)]
    public string EmployerContributionHeadCode { get; set; } = DefaultEmployerContributionCode;

    [StringLength(20)]
    public string FestivalFundHeadCode { get; set; } = DefaultFestivalFundCode;

    [StringLength(20)]
    public string KittySavingsHeadCode { get; set; } = DefaultKittySavingsCode;

    [StringLength(20)]
    public string TdsPayableHeadCode { get; set; } = DefaultTdsPayableCode;

    public const string DefaultPfPayableCode = "2203";
    public const string DefaultEsiPayableCode = "2204";
    public const string DefaultEmployerContributionCode = "5202";
    public const string DefaultFestivalFundCode = "2205";
    public const string DefaultKittySavingsCode = "2206";
    public const string DefaultTdsPayableCode = "2207";
    public const string DefaultProfessionalTaxCode = "2208";
    public const string DefaultReimbursementCode = "5203";

    /// <summary>
    /// ProfessionalTaxSlabs is not mapped to this table, so it is empty unless loaded separately.
    /// Each slab gives the monthly tax for a gross from FromGross upward.
    /// </summary>
    [NotMapped]
    public List<ProfessionalTaxSlab> ProfessionalTaxSlabs { get; set; } = new();

    [StringLength(20)]
    public string ProfessionalTaxHeadCode { get; set; } = DefaultProfessionalTaxCode;

    /// <summary>Working days' notice a resigning employee is owed to serve.</summary>
    [Range(0, 3650, ErrorMessage = "The Notice period cannot be negative.")]
    public int NoticePeriodDays { get; set; } = 30;

    /// <summary>Calendar day of the month by which prior-month claims must be raised to be
    /// settled with this month's run. Zero disables the cut-off.</summary>
    [Range(0, 31, ErrorMessage = "The claim cut-off day is between 0 and 31.")]
    public int ClaimCutOffDay { get; set; } = 20;

    [StringLength(20)]
    public string ReimbursementHeadCode { get; set; } = DefaultReimbursementCode;

    /// <summary>
    /// The multiplier is applied to the hourly rate, and decimal(4,2) holds values up to 99.99. The
    /// Range caps it at 10.
    /// </summary>
    [Column(TypeName = "decimal(4,2)")]
    [Range(typeof(decimal), "0", "10", ErrorMessage = "The Overtime multiplier is between 0 and 10.")]
    public decimal OvertimeMultiplier { get; set; } = 2m;

    /// <summary>
    /// The lower bound of 1 keeps this safe to divide by when a day's pay is turned into an hourly
    /// rate.
    /// </summary>
    [Column(TypeName = "decimal(4,2)")]
    [Range(typeof(decimal), "1", "24", ErrorMessage = "The duty hours of a day are between 1 and 24.")]
    public decimal DutyHoursPerDay { get; set; } = 8m;

    public DateTime? UpdatedUtc { get; set; }
    [StringLength(256)]
    public string? UpdatedBy { get; set; }
}

/// <summary>
/// Slabs are matched by FromGross, so two slabs sharing one FromGross make the tax for that band
/// ambiguous.
/// </summary>
public class ProfessionalTaxSlab
{
    public int Id { get; set; }
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Monthly gross from cannot be negative.")]
    public decimal FromGross { get; set; }
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Tax a month cannot be negative.")]
    public decimal MonthlyTax { get; set; }
}
