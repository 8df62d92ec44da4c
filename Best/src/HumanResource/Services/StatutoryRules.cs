/*
 * Reads and writes the single statutory settings record a company keeps, and reads per-run figures
 * from payroll lines. Load picks the row with the lowest Id, or a fresh unsaved default when the
 * table is empty; GetAsync and SaveAsync both go through it, so they always act on the same row.
 * SaveAsync copies the edited values onto that row rather than attaching the client's object.
 * StatementAsync and SettingsForAsync read without tracking, so nothing they return is saved by a
 * later SaveChangesAsync.
 */
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

/// <summary>
/// PF, ESI, professional tax, income tax, notice pay, overtime and
/// allowance claims: the statutory rules behind payroll.
/// </summary>
public static class StatutoryRules
{
    public static async Task<StatutorySettings> GetAsync(
        HumanResourceDbContext context, CancellationToken ct = default)
    {
        // When a row exists it comes back tracked by this context, so edits to it are written by
        // any later SaveChangesAsync on the same context; the empty-table default is not tracked
        // and is never saved from here.
        StatutorySettings setting = await Load(context, ct);
        return setting;
    }

    public static async Task SaveAsync(
        HumanResourceDbContext context,
        StatutorySettings settings,
        string? user,
        DateTime now,
        CancellationToken ct = default)
    {
        StatutorySettings current = await Load(context, ct);
        // A detached result means the table was empty and Load made a default, so it is added here
        // and the first save inserts it; after that every save updates the same row.
        if (context.Entry(current).State == EntityState.Detached)
        {
            context.Set<StatutorySettings>().Add(current);
        }
        // Id, UpdatedAt and UpdatedBy are not copied, so a client cannot move the save onto
        // another row or set the stamps itself.
        CopyInto(settings, current);
        current.UpdatedAt = now;
        current.UpdatedBy = user;
        await context.SaveChangesAsync(ct);
        // This runs only after the settings are saved, and the second save then persists whatever
        // it adds to the context.
        PayrollAudits.RecordChanges(context, now, user);
        await context.SaveChangesAsync(ct);
    }

    public static async Task<List<StatutoryRow>> StatementAsync(
        HumanResourceDbContext context,
        int runId,
        CancellationToken ct = default)
    {
        // The inner join drops any payroll line whose employee is missing. Each amount but TDS
        // adds the run's arrears to the month's figure, so PF wages of 15000 with 2000 in arrears
        // show as 17000. A run with no lines gives an empty list.
        List<StatutoryRow> lines = await (
            from item in context.PayrollLines.AsNoTracking()
            join employee in context.Employees.AsNoTracking()
                on item.EmployeeId equals employee.Id
            where item.RunId == runId
            select new StatutoryRow(
                item.EmployeeId,
                employee.Code,
                employee.Name,
                employee.Department,
                employee.Uan,
                employee.PfNumber,
                item.ProvidentFundWages
                    + item.ArrearsProvidentFundWages,
                item.ProvidentFund
                    + item.ArrearsProvidentFund,
                item.EmployerProvidentFund
                    + item.ArrearsEmployerProvidentFund,
                employee.EsiNumber,
                item.EsiWages
                    + item.ArrearsEsiWages,
                item.Esi
                    + item.ArrearsEsi,
                item.EmployerEsi
                    + item.ArrearsEmployerEsi,
                item.ProfessionalTax
                    + item.ArrearsProfessionalTax,
                item.Tds,
                item.FestivalFundHeld
                    + item.ArrearsFestivalFundHeld,
                item.KittySavingsHeld
                    + item.ArrearsKittySavingsHeld))
            .ToListAsync(ct);

        // Sorting happens in memory after the query, on the row's own Employee value.
        return lines
            .OrderBy(row => row.Employee)
            .ToList();
    }

    /// <summary>
    /// The rules a run was made with: its snapshot, else the current
    /// settings, else the defaults.
    /// </summary>
    public static async Task<StatutorySettings> SettingsForAsync(
        HumanResourceDbContext context,
        int runId,
        CancellationToken ct = default)
    {
        StatutorySettings? snapshot = await (
            from item in context.PayrollSettingSnapshots.AsNoTracking()
            where item.RunId == runId
            select item.StatutorySettings).FirstOrDefaultAsync(ct);

        // Each fallback runs only when the one before it finds nothing, so a run with a snapshot
        // ignores later edits to the settings.
        StatutorySettings rules = snapshot
            ?? (await context.Set<StatutorySettings>()
                  .AsNoTracking().OrderBy(row => row.Id)
                  .FirstOrDefaultAsync(ct))
            ?? new StatutorySettings();

        return rules;
    }

    private static async Task<StatutorySettings> Load(
        HumanResourceDbContext context, CancellationToken ct)
    {
        // Ordering by Id makes the choice stable if more than one row ever exists.
        return await context.Set<StatutorySettings>()
                   .OrderBy(row => row.Id)
                   .FirstOrDefaultAsync(ct)
               ?? new StatutorySettings();
    }

    /// <summary>
    /// Copying in from a detached client graph would otherwise insert the
    /// row again; this keeps the row that is tracked.
    /// </summary>
    private static void CopyInto(StatutorySettings source,
        StatutorySettings current)
    {
        current.PfEstablishmentCode = source.PfEstablishmentCode;
        current.PfWageCeiling = source.PfWageCeiling;
        current.PfEmployeePercent = source.PfEmployeePercent;
        current.PfEmployerPercent = source.PfEmployerPercent;
        current.Tan = source.Tan;
        current.State = source.State;
        // The list is assigned, not copied item by item, so the tracked row holds the same list
        // object the caller passed in.
        current.ProfessionalTaxSlabs = source.ProfessionalTaxSlabs;
        current.EsiEmployerCode = source.EsiEmployerCode;
        current.EsiWageLimit = source.EsiWageLimit;
        current.EsiEmployeePercent = source.EsiEmployeePercent;
        current.EsiEmployerPercent = source.EsiEmployerPercent;
        current.DefaultFestivalFund = source.DefaultFestivalFund;
        current.DefaultKittySavings = source.DefaultKittySavings;
        current.NoticePeriodDays = source.NoticePeriodDays;
        current.Pan = source.Pan;
        current.FinancialYearStartMonth = source.FinancialYearStartMonth;
        current.ClaimCutOffDay = source.ClaimCutOffDay;
        current.OvertimeMultiplier = source.OvertimeMultiplier;
        current.DutyHoursPerDay = source.DutyHoursPerDay;
        current.PfPayableHeadCode = source.PfPayableHeadCode;
        current.EsiPayableHeadCode = source.EsiPayableHeadCode;
        current.EmployerContributionHeadCode =
            source.EmployerContributionHeadCode;
        current.FestivalFundHeadCode = source.FestivalFundHeadCode;
        current.KittySavingsHeadCode = source.KittySavingsHeadCode;
        current.TdsPayableHeadCode = source.TdsPayableHeadCode;
        current.ProfessionalTaxHeadCode = source.ProfessionalTaxHeadCode;
        current.ReimbursementHeadCode = source.ReimbursementHeadCode;
    }
}
