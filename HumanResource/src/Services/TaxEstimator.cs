using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

/// <summary>
/// An estimate of one employee's income tax for a financial year, from the India slabs.
/// Illustrative, not legal filing advice.
/// </summary>
public sealed record TaxEstimate(
    int FinancialYear, TaxRegime Regime,
    decimal AnnualPay,
    decimal StandardDeduction, decimal ApprovedBenefits, decimal DeclaredBenefits,
    decimal TaxableIncome, decimal Tax, decimal Cess, decimal TotalTax,
    decimal MonthlyTds)
{
    /// <summary>The year label, e.g. "2025-26".</summary>
    public string YearLabel => $"{FinancialYear}-{(FinancialYear + 1) % 100:00}";
}

/// <summary>
/// Works out income tax from the India slabs (the "new regime" by default, or the "old regime"),
/// and what salary to reserve each month so the tax fits the year.
/// </summary>
public static class TaxEstimator
{
    /// <summary>The rates these slabs belong to.</summary>
    public const string RatesOf = "2025-26";

    /// <summary>
    /// The financial year starts in April, so March 2026 falls in year 2025.
    /// </summary>
    public static int FinancialYearOf(DateTime date)
        => date.Month >= 4 ? date.Year : date.Year - 1;

    /// <summary>Estimates a year's tax from an annual pay and approved deductions.</summary>
    public static TaxEstimate Estimate(int financialYear, TaxRegime regime,
        decimal annualPay, decimal approvedBenefits, decimal declaredBenefits = 0m)
    {
        // Capped at the pay itself, so small pay gives zero taxable income, never a negative one.
        var standard = Math.Min(annualPay, regime == TaxRegime.Old ? 50_000m : 75_000m);
        // Approved deductions reduce income only under the old regime. The new regime ignores
        // them, though they are still passed in.
        var benefits = regime == TaxRegime.Old ? approvedBenefits : 0m;
        var taxable = Math.Max(0m, annualPay - standard - benefits);

        var tax = 0m;
        var floor = 0m;
        // Each slab taxes only the slice between the previous cap and its own. Example, new
        // regime, taxable 15,00,000: 20,000 + 40,000 + 45,000 = 1,05,000. The last cap is
        // decimal.MaxValue so every income falls inside a slab.
        foreach (var (upTo, rate) in regime == TaxRegime.Old ? OldSlabs : NewSlabs)
        {
            if (taxable > floor)
                tax += (Math.Min(taxable, upTo) - floor) * rate / 100m;
            floor = upTo;
        }
        // Below this taxable income the slab tax is zeroed outright, not reduced by a rebate. One
        // rupee over pays the full slab tax, e.g. 12,00,001 under the new regime pays about
        // 60,000.
        if (taxable <= (regime == TaxRegime.Old ? 500_000m : 1_200_000m))
            tax = 0m;
        tax = Math.Round(tax, 0, MidpointRounding.AwayFromZero);

        // Cess is 4% of the rounded tax, so it is zero whenever the tax is zeroed.
        var cess = Math.Round(tax * 4m / 100m, 0, MidpointRounding.AwayFromZero);
        var total = tax + cess;
        // Rounds up, so twelve months always cover the total. Example: 1,09,200 / 12 = 9,100
        // exactly, and 1,09,201 gives 9,101.
        var monthly = Math.Ceiling(total / 12m);

        return new TaxEstimate(financialYear, regime, annualPay, standard, benefits,
            declaredBenefits, taxable, tax, cess, total, monthly);
    }

    /// <summary>An employee's annual pay, from their current pay.</summary>
    public static decimal AnnualPay(Employee employee) => employee.PayPeriod switch
    {
        PayPeriod.Weekly => employee.PayRate * 52m,
        PayPeriod.Monthly => employee.PayRate * 12m,
        _ => employee.PayRate * 26m * 12m,
    };

    /// <summary>
    /// One employee's tax estimate for a financial year - their chosen regime and the approved
    /// value of the deductions they earn from. Null if the employee isn't there.
    /// </summary>
    public static async Task<TaxEstimate?> ForEmployeeAsync(HumanResourceDbContext context,
        int employeeId, int financialYear, CancellationToken cancellationToken = default)
    {
        var employee = await context.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == employeeId, cancellationToken);
        if (employee is null)
            return null;

        var declarations = await context.TaxDeclarations.AsNoTracking()
            .Where(d => d.EmployeeId == employeeId && d.FinancialYear == financialYear
                        && d.Status != TaxDeclarationStatus.Rejected)
            .Select(d => new { d.Status, d.DeclaredAmount, d.ApprovedAmount })
            .ToListAsync(cancellationToken);

        // An employee with no regime chosen is estimated under the new one. Only approved
        // declarations reduce tax, while the declared total counts every declaration that isn't
        // rejected.
        return Estimate(financialYear,
            employee.TaxRegime == TaxRegime.None ? TaxRegime.New : employee.TaxRegime,
            AnnualPay(employee),
            declarations.Where(d => d.Status == TaxDeclarationStatus.Approved).Sum(d => d.ApprovedAmount),
            declarations.Sum(d => d.DeclaredAmount));
    }

    /// <summary>A deduction's section, as words.</summary>
    public static string Label(TaxBenefitSection section) => section switch
    {
        TaxBenefitSection.Section80C => "80C - PF, PPF, insurance, ELSS, tuition",
        TaxBenefitSection.Section80D => "80D - medical insurance",
        TaxBenefitSection.HouseRent => "HRA - house rent paid",
        TaxBenefitSection.HomeLoanInterest => "24(b) - home loan interest",
        TaxBenefitSection.Nps => "80CCD(1B) - NPS",
        TaxBenefitSection.EducationLoan => "80E - education loan interest",
        TaxBenefitSection.Donations => "80G - donations",
        _ => "Other",
    };

    /// <summary>A declaration's state, in plain words.</summary>
    public static string Label(TaxDeclarationStatus status) => status switch
    {
        TaxDeclarationStatus.ProofSubmitted => "Proof submitted",
        _ => status.ToString(),
    };

    // (up to, rate %) - tax is charged on the slice between the floors.
    private static readonly (decimal UpTo, decimal Rate)[] NewSlabs =
    [
        (4_00_000m, 0m), (8_00_000m, 5m), (12_00_000m, 10m), (16_00_000m, 15m),
        (20_00_000m, 20m), (24_00_000m, 25m), (decimal.MaxValue, 30m),
    ];

    private static readonly (decimal UpTo, decimal Rate)[] OldSlabs =
    [
        (2_50_000m, 0m), (5_00_000m, 5m), (10_00_000m, 20m), (decimal.MaxValue, 30m),
    ];
}
