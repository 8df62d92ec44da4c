using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// One employee's pay within a payroll run. Fully self-contained — the pay
/// rate, department, pay period and every statutory figure are recorded on the
/// line, so a past payslip can never change when the employee or the yearly
/// rules are edited later. This historical integrity is deliberate.
/// </summary>
public class PayrollLine: HrRecord
{
    public int PayrollRunId { get; set; }
    public PayrollRun? PayrollRun { get; set; }

    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    public int? DepartmentId { get; set; }
    /// <summary>
    /// DepartmentId and PayPeriod are copied onto the line, so later changes to the employee do not
    /// alter this line.
    /// </summary>
    public PayPeriod PayPeriod { get; set; }

    public decimal PayRate { get; set; }
    public decimal Units { get; set; }

    public decimal BasicAmount { get; set; }
    public List<PayrollAdjustment> Adjustments { get; set; } = [];
    public decimal OtherEarnings { get; set; }
    public decimal OtherDeductions { get; set; }
    public decimal CardFees { get; set; }

    // Statutory, stored as computed so past runs never drift.
    public bool PfApplicable { get; set; }
    public bool EsiApplicable { get; set; }
    public decimal PfWages { get; set; }
    public decimal PfEmployee { get; set; }
    public decimal PfEmployer { get; set; }
    public decimal EsiWages { get; set; }
    public decimal EsiEmployee { get; set; }
    public decimal EsiEmployer { get; set; }

    public bool PtApplicable { get; set; }
    public decimal ProfessionalTax { get; set; }

    public decimal FestivalFund { get; set; }
    public decimal KittySavings { get; set; }

    public decimal OvertimeHours { get; set; }
    public decimal OvertimeAmount { get; set; }

    public decimal Tds { get; set; }

    /// <summary>
    /// The fund payouts folded into <see cref="NetPay"/> - the wages the savings came
    /// out of already left <see cref="NetPay"/> when they were saved, so without this
    /// the payslip could never reconcile.
    /// </summary>
    public decimal FestivalFundPayout { get; set; }
    public decimal KittySavingsPayout { get; set; }

    /// <summary>What the employee spent out of pocket during the month that the
    /// firm owes back in the month's pay - added to <see cref="NetPay"/> but not
    /// part of <see cref="Gross"/>.</summary>
    public decimal Reimbursements { get; set; }

    /// <summary>
    /// Fund savings paid back to the employee during this month's payroll process -
    /// not an amount owed and not a payslip deduction.
    /// </summary>
    [NotMapped]
    public decimal SavingsPaidBack =>
        FestivalFundPayout + KittySavingsPayout;

    public decimal NetPay { get; set; }

    // ---- Derived, for display + register ----
    [NotMapped]
    public decimal Gross =>
        BasicAmount + OvertimeAmount + OtherEarnings;

    /// <summary>
    /// Kept in step with the subtractions in Recompute; a term added to one and not the other
    /// leaves the payslip's net unable to reconcile with gross less deductions.
    /// </summary>
    [NotMapped]
    public decimal TotalDeductions =>
        OtherDeductions + CardFees + PfEmployee + EsiEmployee + ProfessionalTax
        + FestivalFund + KittySavings + Tds;

    /// <summary>The statutory deductions only - PF + ESI.</summary>
    [NotMapped]
    public decimal PfEsi => PfEmployee + EsiEmployee;

    /// <summary>Total savings transferred out - festival fund plus kitty.</summary>
    [NotMapped]
    public decimal Savings => FestivalFund + KittySavings;

    /// <summary>
    /// This sum is shown and posted but never leaves NetPay, because it is the employer's cost on
    /// top of wages.
    /// </summary>
    [NotMapped]
    public decimal EmployerContribution => PfEmployer + EsiEmployer;

    /// <summary>Re-derive the adjustment totals and net pay from the components.</summary>
    public void Recompute()
    {
        // Recompute rebuilds these three totals from Adjustments alone, so any value set on them
        // directly is overwritten here; an empty Adjustments list yields zero for each.
        OtherEarnings = Adjustments
            .Where(a => a.Kind == PayrollAdjustmentKind.Earning)
            .Sum(a => a.Amount);
        // A deduction with an IdCardId goes to CardFees and one without goes to OtherDeductions,
        // never both, so the two sums never double-count one adjustment.
        OtherDeductions = Adjustments
            .Where(a => a.Kind == PayrollAdjustmentKind.Deduction && a.IdCardId == null)
            .Sum(a => a.Amount);
        CardFees = Adjustments
            .Where(a => a.Kind == PayrollAdjustmentKind.Deduction && a.IdCardId != null)
            .Sum(a => a.Amount);
        // Net pay is Gross less TotalDeductions, plus SavingsPaidBack and Reimbursements. For
        // example basic 20000, PF 1800, festival fund 500 and a kitty payout of 3000 give 20000 -
        // 2300 + 3000 = 20700.
        NetPay = BasicAmount + OvertimeAmount + OtherEarnings - OtherDeductions
            - CardFees - PfEmployee - EsiEmployee
            - ProfessionalTax - FestivalFund - KittySavings - Tds
            + FestivalFundPayout + KittySavingsPayout + Reimbursements;
    }
}

public class PayrollAdjustment
{
    public int Id { get; set; }
    public int PayrollLineId { get; set; }
    public PayrollLine? PayrollLine { get; set; }

    /// <summary>
    /// Kind decides which total in PayrollLine.Recompute the Amount lands in. Amount is always
    /// positive, and the sign comes from Kind.
    /// </summary>
    public PayrollAdjustmentKind Kind { get; set; } = PayrollAdjustmentKind.Earning;

    /// <summary>An amount that is, by definition, more than zero.</summary>
    [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Amount must be more than zero.")]
    public decimal Amount { get; set; }

    [Required(ErrorMessage = "The Description is required.")]
    [StringLength(100)]
    public string Description { get; set; } = string.Empty;

    /// <summary>An id card attachment declaration (<see cref="PayrollAdjustmentKind.Deduction"/>
    /// only), counted into the line's card fees. Null for every hand-entered deduction.</summary>
    public int? IdCardId { get; set; }

    /// <summary>The pay-head breakup that produced this line. Null for a
    /// hand-entered adjustment and for a card attachment.</summary>
    public int? PayHeadId { get; set; }

    /// <summary>
    /// Capped at 40 characters by the schema.
    /// </summary>
    [StringLength(40)]
    public string? SourceKey { get; set; }
}
