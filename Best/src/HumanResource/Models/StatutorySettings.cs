using System.ComponentModel.DataAnnotations;

namespace HumanResource.Models;

/// <summary>
/// The statutory rules for a company: provident fund, ESI, professional
/// tax, notice period, income tax and the financial year. One record a
/// company, edited on the PF, ESI and savings screen.
/// </summary>
public class StatutorySettings
{
    public int Id { get; set; }

    /// <summary>
    /// Each text code is held to the length set in AttendanceSettings.TextLength, so a longer code
    /// fails validation on save.
    /// </summary>
    [StringLength(AttendanceSettings.TextLength)]
    public string? PfEstablishmentCode { get; set; }

    /// <summary>
    /// PF is worked out on the basic pay; zero means the whole basic pay.
    /// </summary>
    [Range(0, 9999999999999.99)]
    public decimal PfWageCeiling { get; set; }

    /// <summary>
    /// The share taken from the employee's pay. 0 switches the employee side of PF off.
    /// </summary>
    [Range(0, 100)]
    public decimal PfEmployeePercent { get; set; } = 12m;

    /// <summary>
    /// The share the company pays on top. 0 switches the employer side off.
    /// </summary>
    [Range(0, 100)]
    public decimal PfEmployerPercent { get; set; } = 12m;

    /// <summary>The portal wants 10 characters.</summary>
    [StringLength(10)]
    public string? Tan { get; set; }

    /// <summary>For the professional tax slabs.</summary>
    [StringLength(AttendanceSettings.TextLength)]
    public string? State { get; set; }

    /// <summary>
    /// The slabs. Empty when the state has none: no professional tax is
    /// taken.
    /// </summary>
    public List<ProfessionalTaxSlab> ProfessionalTaxSlabs { get; set; } = new();

    /// <summary>
    /// The company's ESI code, kept next to the ESI rates.
    /// </summary>
    [StringLength(AttendanceSettings.TextLength)]
    public string? EsiEmployerCode { get; set; }

    /// <summary>
    /// ESI is worked out on the gross pay, and only on a month whose gross
    /// pay is within this limit.
    /// </summary>
    [Range(0, 9999999999999.99)]
    public decimal EsiWageLimit { get; set; } = 21000m;

    /// <summary>
    /// The share of the gross pay taken from the employee. 0 switches it off.
    /// </summary>
    [Range(0, 100)]
    public decimal EsiEmployeePercent { get; set; } = 0.75m;

    /// <summary>
    /// The share the company pays on the same gross pay as the employee share.
    /// </summary>
    [Range(0, 100)]
    public decimal EsiEmployerPercent { get; set; } = 3.25m;

    /// <summary>Monthly cut of a festival fund saver.</summary>
    [Range(0, 9999999999999.99)]
    public decimal DefaultFestivalFund { get; set; }

    /// <summary>Monthly cut of a kitty saver.</summary>
    [Range(0, 9999999999999.99)]
    public decimal DefaultKittySavings { get; set; }

    /// <summary>
    /// From 0 up to 3650 days, which is ten years.
    /// </summary>
    [Range(0, 3650)]
    public int NoticePeriodDays { get; set; }

    [StringLength(AttendanceSettings.TextLength)]
    public string? Pan { get; set; }

    /// <summary>
    /// The month the financial year starts in; 4 is April.
    /// </summary>
    [Range(1, 12)]
    public int FinancialYearStartMonth { get; set; } = 4;

    /// <summary>
    /// A day of the month from 0 to 31. The form says allowance claims count toward this month's
    /// salary up to this day.
    /// </summary>
    [Range(0, 31)]
    public int ClaimCutOffDay { get; set; } = 21;

    /// <summary>
    /// Times the ordinary hour an extra hour is paid.
    /// </summary>
    [Range(0.0, 10.0)]
    public decimal OvertimeMultiplier { get; set; } = 1.5m;

    /// <summary>
    /// The hours a day of duty is: attendance converts to days with these,
    /// and a daily wage is worked out from the month over this many days.
    /// </summary>
    [Range(typeof(decimal), "0.5", "24")]
    public decimal DutyHoursPerDay { get; set; } = 8m;

    // Ledger accounts by code; made in the books at the first posting if
    // missing.
    [StringLength(SettingsValidation.HeadCodeLength)]
    public string? PfPayableHeadCode { get; set; }

    /// <summary>
    /// All head codes are held to SettingsValidation.HeadCodeLength. They are edited only when an
    /// accounting service is registered.
    /// </summary>
    [StringLength(SettingsValidation.HeadCodeLength)]
    public string? EsiPayableHeadCode { get; set; }

    [StringLength(SettingsValidation.HeadCodeLength)]
    public string? EmployerContributionHeadCode { get; set; }

    [StringLength(SettingsValidation.HeadCodeLength)]
    public string? FestivalFundHeadCode { get; set; }

    [StringLength(SettingsValidation.HeadCodeLength)]
    public string? KittySavingsHeadCode { get; set; }

    [StringLength(SettingsValidation.HeadCodeLength)]
    public string? TdsPayableHeadCode { get; set; }

    /// <summary>Professional tax, withheld with PF and ESI.</summary>
    [StringLength(SettingsValidation.HeadCodeLength)]
    public string? ProfessionalTaxHeadCode { get; set; }

    [StringLength(SettingsValidation.HeadCodeLength)]
    public string? ReimbursementHeadCode { get; set; }

    /// <summary>
    /// Stamped by StatutoryRules.SaveAsync on every save, in UTC from the page.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// The signed-in name of whoever saved. It is null when no authentication state cascades.
    /// </summary>
    public string? UpdatedBy { get; set; }
}
