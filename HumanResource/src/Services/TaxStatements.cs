using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

/// <summary>
/// The year-end tax statement — the Form-16-style report a finance team hands out
/// once a year, built from Finalised payroll: each employee's gross pay and the
/// statutory deductions on it, carved out month by month, together with the
/// projected-tax estimate behind the TDS.
///
/// It deliberately reports the <b>payroll ledger</b>, not anyone's intention. An
/// employee who crossed the ESI threshold mid-year may have stopped contributing
/// months before she stopped earning, and the totals here say so — which is exactly
/// what the books have to show, and exactly what a Form 16 shows, since it is cut
/// from the gross actually paid.
///
/// Year-to-date, not financial-year-end: the statement grows as each month is
/// Finalised. That is the right behaviour mid-year and is the same data any year's
/// statement reads, so there is no separate "close the year" step to forget.
/// </summary>
public static class TaxStatements
{
    /// <summary>A financial year's payslip label, <c>2025-26</c> for the year from 1 April 2025.</summary>
    public static string YearLabel(int yearStart)
        => $"{yearStart}-{(yearStart + 1) % 100:00}";

    /// <summary>The 1 April – 31 March window a financial year starts at.</summary>
    public static (DateTime From, DateTime To) YearRange(int yearStart)
        => (new DateTime(yearStart, 4, 1), new DateTime(yearStart + 1, 3, 31));

    /// <summary>
    /// The financial years that have at least one Finalised payroll run, newest
    /// first — the statement exists for those, and only those.
    /// </summary>
    public static async Task<List<int>> YearsAsync(
        HumanResourceDbContext context, CancellationToken cancellationToken = default)
    {
        // The filter runs in the database; mapping each period to a financial year happens in
        // memory, because FinancialYearOf cannot be translated to SQL.
        var periods = await context.PayrollRuns
            .AsNoTracking()
            .Where(r => r.Status == PayrollStatus.Finalised)
            .Select(r => r.PeriodStart)
            .ToListAsync(cancellationToken);

        // Several runs in one year collapse to a single entry. With no Finalised runs, the result
        // is an empty list.
        return periods
            .Select(TaxEstimator.FinancialYearOf)
            .Distinct()
            .OrderByDescending(y => y)
            .ToList();
    }

    /// <summary>
    /// One row per employee with Finalised pay in the year — the statement's
    /// company-wide view.
    /// </summary>
    public static async Task<List<TaxStatementRow>> RowsAsync(
        HumanResourceDbContext context, int yearStart, CancellationToken cancellationToken = default)
    {
        var lines = await LinesAsync(context, yearStart, employeeId: null, cancellationToken);
        // Rejected declarations are excluded here, so an employee whose every declaration was
        // rejected gets a null estimate, and their row leaves declared benefits and total tax
        // empty.
        var declarations = (await context.TaxDeclarations.AsNoTracking()
            .Where(d => d.FinancialYear == yearStart && d.Status != TaxDeclarationStatus.Rejected)
            .ToListAsync(cancellationToken))
            .ToLookup(d => d.EmployeeId);

        // All lines for an employee carry the same Employee, so taking it from the first line of
        // each group is enough. Rows sort by employee code ordinally, so "E10" comes before "E9".
        return lines
            .GroupBy(l => l.EmployeeId)
            .Select(g => Total(
                g.First().Employee, g.ToList(),
                EstimateOf(g.First().Employee, yearStart, declarations[g.Key].ToList())))
            .OrderBy(r => r.EmployeeCode, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// One employee's statement — month by month beside the year's totals — or
    /// <c>null</c> when she has no Finalised pay in the year.
    /// </summary>
    public static async Task<TaxStatementDetail?> DetailAsync(
        HumanResourceDbContext context, int employeeId, int yearStart, bool fullPan = false,
        CancellationToken cancellationToken = default)
    {
        var lines = await LinesAsync(context, yearStart, employeeId, cancellationToken);
        // An employee with no Finalised line in the year has no statement, even if she has
        // declarations.
        if (lines.Count == 0)
        {
            return null;
        }

        // The employee and department come from the loaded line, so the statement shows them as
        // they were included with that line.
        var employee = lines[0].Employee;
        var declarations = await context.TaxDeclarations.AsNoTracking()
            .Where(d => d.EmployeeId == employeeId && d.FinancialYear == yearStart)
            .ToListAsync(cancellationToken);

        // Every declaration, Rejected ones included, goes onto the detail for display, in ordinal
        // serial order; only the non-Rejected ones feed the estimate on the next line.
        var all = declarations.OrderBy(d => d.SerialNumber, StringComparer.Ordinal).ToList();
        // The estimate runs on the employee's stored regime, falling back to New when it is unset
        // (default). It returns null when no live declarations exist.
        var estimate = EstimateOf(employee, yearStart, all.Where(d => d.Status != TaxDeclarationStatus.Rejected).ToList());

        var months = lines
            .OrderBy(l => l.PayrollRun.PeriodStart)
            .Select(l => new TaxStatementMonth(
                l.PayrollRun.PeriodStart,
                l.PayrollRun.SerialNumber,
                l.Gross,
                l.PfEmployee,
                l.EsiEmployee,
                l.ProfessionalTax,
                l.Tds,
                l.NetPay))
            .ToList();

        // With several live PAN documents, the highest Id wins. Superseded rows and rows with no
        // number are skipped before the pick.
        var pan = (await context.EmployeeDocuments.AsNoTracking()
            .Where(d => d.EmployeeId == employeeId
                && d.DocumentType == EmployeeDocumentType.Pan
                && !d.IsSuperseded
                && d.DocumentNumber != null)
            .OrderByDescending(d => d.Id)
            .Select(d => d.DocumentNumber)
            .FirstOrDefaultAsync(cancellationToken))
            ?.Trim();
        // A PAN that is empty or only whitespace becomes null instead of a masked blank. The
        // number is shown in full only when fullPan is asked for.
        pan = string.IsNullOrEmpty(pan) ? null : DocumentRules.DisplayNumber(EmployeeDocumentType.Pan, pan, fullPan);

        // Detail totals use the same Total fold as the company-wide rows, so the two views always
        // agree for one employee.
        return new TaxStatementDetail(employee, yearStart, months, Total(employee, lines, estimate), all, estimate, pan);
    }

    /// <summary>Folds one employee's finalised lines into their statement row.</summary>
    public static TaxStatementRow Total(Employee employee, IReadOnlyCollection<PayrollLine> lines, TaxEstimate? estimate = null)
        => new(
            employee.Id,
            employee.SerialNumber,
            employee.Name,
            employee.Department?.Name,
            lines.Count,
            lines.Sum(l => l.Gross),
            lines.Sum(l => l.PfEmployee),
            lines.Sum(l => l.EsiEmployee),
            lines.Sum(l => l.ProfessionalTax),
            lines.Sum(l => l.Tds),
            lines.Sum(l => l.NetPay),
            estimate?.DeclaredBenefits,
            estimate?.TotalTax);

    /// <summary>
    /// The projected-tax estimate the year's withholding ran on — kept on its own
    /// rows rather than on the line, mirroring the payslip: the form shows what was
    /// deducted, and what the estimate behind it.
    /// </summary>
    private static TaxEstimate? EstimateOf(Employee employee, int yearStart, IReadOnlyCollection<TaxDeclaration> live)
        => live.Count == 0
            ? null
            : TaxEstimator.Estimate(
                yearStart,
                employee.TaxRegime == default ? TaxRegime.New : employee.TaxRegime,
                TaxEstimator.AnnualPay(employee),
                live.Where(d => d.Status == TaxDeclarationStatus.Approved).Sum(d => d.ApprovedAmount),
                live.Sum(d => d.DeclaredAmount));

    /// <summary>
    /// The range check tests PeriodStart alone, so a run counts toward the year its period begins
    /// in. That is 1 April through 31 March, both ends included.
    /// </summary>
    private static async Task<List<PayrollLine>> LinesAsync(
        HumanResourceDbContext context, int yearStart, int? employeeId, CancellationToken cancellationToken)
    {
        // For yearStart 2025, the window is 1 Apr 2025 through 31 Mar 2026.
        var (from, to) = YearRange(yearStart);

        return await context.PayrollLines.AsNoTracking()
            .Include(l => l.PayrollRun)
            .Include(l => l.Employee).ThenInclude(e => e.Department)
            .Where(l => l.PayrollRun.Status == PayrollStatus.Finalised
                && l.PayrollRun.PeriodStart >= from && l.PayrollRun.PeriodStart <= to
                && (employeeId == null || l.EmployeeId == employeeId))
            .ToListAsync(cancellationToken);
    }
}
