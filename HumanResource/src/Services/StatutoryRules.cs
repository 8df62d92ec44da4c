using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using HumanResource.Data;
using HumanResource.Models;

namespace HumanResource.Services;

/// <summary>
/// The statutory rules - Provident Fund, ESI, professional tax, document numbers and the monthly statement - as functions the
/// payroll run applies and the exports read.
/// </summary>
public static class StatutoryRules
{
    /// <summary>Apply the statutory figures to a classified line, given the settings and whether the staff member is covered.</summary>
    public static void Apply(PayrollLine line, StatutorySettings settings)
    {
        // Recompute runs first so Gross is current before ESI and professional tax read it, and
        // again at the end so totals take in the new deductions.
        line.Recompute();
        // PF wages are the basic pay, held to the ceiling when one is set; a ceiling of zero or
        // less means no cap. Both percents at zero leave PF wages at zero even for a covered line.
        line.PfWages = line.PfApplicable && (settings.PfEmployeePercent > 0 || settings.PfEmployerPercent > 0)
            ? settings.PfWageCeiling > 0 ? Math.Min(line.BasicAmount, settings.PfWageCeiling) : line.BasicAmount
            : 0m;
        line.PfEmployee = Math.Round(line.PfWages * settings.PfEmployeePercent / 100m, 0, MidpointRounding.AwayFromZero);
        line.PfEmployer = Math.Round(line.PfWages * settings.PfEmployerPercent / 100m, 0, MidpointRounding.AwayFromZero);

        var gross = line.Gross;
        // ESI covers the whole gross only while it is at or under the wage limit; one rupee over
        // drops the line out entirely. A limit of zero or less means no limit.
        var esiCovered = line.EsiApplicable && gross > 0
            && (settings.EsiWageLimit <= 0 || gross <= settings.EsiWageLimit)
            && (settings.EsiEmployeePercent > 0 || settings.EsiEmployerPercent > 0);
        line.EsiWages = esiCovered ? gross : 0m;
        // ESI contributions always round up to the next whole rupee, unlike PF which rounds half
        // away from zero; 0.75% of 15,001 is 112.5075, charged as 113.
        line.EsiEmployee = Math.Ceiling(line.EsiWages * settings.EsiEmployeePercent / 100m);
        line.EsiEmployer = Math.Ceiling(line.EsiWages * settings.EsiEmployerPercent / 100m);

        line.ProfessionalTax = line.PtApplicable ? ProfessionalTaxFor(gross, settings.ProfessionalTaxSlabs) : 0m;
        line.Recompute();
    }

    /// <summary>
    /// The monthly professional tax for a gross - the slab at or below it whose starting amount is the highest one the gross
    /// reaches, the usual treatment of a slab table. Zero below every slab.
    /// </summary>
    public static decimal ProfessionalTaxFor(decimal gross, IEnumerable<ProfessionalTaxSlab> slabs)
    {
        // A null slab list or a gross of zero or less gives no tax.
        if (gross <= 0 || slabs is null) return 0m;
        // The slab with the highest start at or below the gross wins; e.g. slabs from 0, 10,000
        // and 15,000 give the 10,000 slab's tax for a gross of 12,000. The order the slabs arrive
        // in does not matter.
        var slab = slabs.Where(s => s.FromGross <= gross).OrderByDescending(s => s.FromGross).FirstOrDefault();
        return slab is null ? 0m : PayrollCalculator.Round(slab.MonthlyTax);
    }

    /// <summary>Problems in a slab list, for the screen and before a saved value is trusted.</summary>
    public static List<string> SlabProblems(IEnumerable<ProfessionalTaxSlab> slabs)
    {
        var problems = new List<string>();
        var list = slabs.ToList();
        if (list.Any(s => s.FromGross < 0 || s.MonthlyTax < 0)) problems.Add("A professional tax slab cannot have a negative amount.");
        // Duplicate starts are refused because the pick in ProfessionalTaxFor would then depend on
        // which duplicate sorts first.
        if (list.GroupBy(s => s.FromGross).Any(g => g.Count() > 1)) problems.Add("Two professional tax slabs start at the same monthly gross - keep one.");
        return problems;
    }

    /// <summary>
    /// The hourly overtime rate a staff member is paid by - the rate they are recorded with, or said simply: the day's pay
    /// per duty hour, times the ratio the establishment pays.
    /// </summary>
    public static decimal OvertimeHourRate(Employee employee, StatutorySettings settings, int workDaysPerWeek)
    {
        // A positive rate recorded on the staff member overrides the computed one.
        if (employee.OvertimeRate > 0) return employee.OvertimeRate;
        // This is the day's pay: a weekly rate is split over the working days (at least 1), a
        // monthly rate over 26 days, and any other period is taken as already daily.
        var monthly = employee.PayPeriod switch
        {
            PayPeriod.Weekly => employee.PayRate / Math.Max(1, workDaysPerWeek),
            PayPeriod.Monthly => employee.PayRate / 26m,
            _ => employee.PayRate,
        };
        var dutyHours = settings.DutyHoursPerDay <= 0 ? 8m : settings.DutyHoursPerDay;
        // For example, a monthly 26,000 gives 1,000 a day; over 8 hours that is 125, and a
        // multiplier of 2 gives 250.00.
        return Math.Round(monthly / dutyHours * settings.OvertimeMultiplier, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>The statutory settings - the single row if one exists, otherwise a fresh one - with its slabs in order.</summary>
    public static async Task<StatutorySettings> GetAsync(HumanResourceDbContext context, CancellationToken cancellationToken = default)
    {
        // Only the lowest-Id row is used, and a fresh unsaved object stands in when none exists,
        // so callers always get settings.
        var settings = await context.StatutorySettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(cancellationToken)
            ?? new StatutorySettings();
        settings.ProfessionalTaxSlabs = (await context.ProfessionalTaxSlabs.AsNoTracking().ToListAsync(cancellationToken))
            .OrderBy(s => s.FromGross).ToList();
        return settings;
    }

    /// <summary>Save the settings and their professional tax slabs (one row; the slabs replaced as a set).</summary>
    public static async Task SaveAsync(HumanResourceDbContext context, StatutorySettings settings, string userName, DateTime nowUtc, CancellationToken cancellationToken = default)
    {
        var existing = await context.StatutorySettings.OrderBy(s => s.Id).FirstOrDefaultAsync(cancellationToken);
        if (existing is null)
        {
            existing = new StatutorySettings { Id = 0 };
            context.StatutorySettings.Add(existing);
        }

        existing.PfEmployeePercent = settings.PfEmployeePercent;
        existing.PfEmployerPercent = settings.PfEmployerPercent;
        existing.PfWageCeiling = settings.PfWageCeiling;
        existing.EsiEmployeePercent = settings.EsiEmployeePercent;
        existing.EsiEmployerPercent = settings.EsiEmployerPercent;
        existing.EsiWageLimit = settings.EsiWageLimit;
        existing.PfEstablishmentCode = Clean(settings.PfEstablishmentCode);
        existing.EsiEmployerCode = Clean(settings.EsiEmployerCode);
        // A blank head code falls back to its fixed default rather than being stored empty.
        existing.PfPayableHeadCode = Clean(settings.PfPayableHeadCode) ?? StatutorySettings.DefaultPfPayableCode;
        existing.EsiPayableHeadCode = Clean(settings.EsiPayableHeadCode) ?? StatutorySettings.DefaultEsiPayableCode;
        existing.EmployerContributionHeadCode = Clean(settings.EmployerContributionHeadCode) ?? StatutorySettings.DefaultEmployerContributionCode;
        existing.FestivalFundHeadCode = Clean(settings.FestivalFundHeadCode) ?? StatutorySettings.DefaultFestivalFundCode;
        existing.KittySavingsHeadCode = Clean(settings.KittySavingsHeadCode) ?? StatutorySettings.DefaultKittySavingsCode;
        existing.TdsPayableHeadCode = Clean(settings.TdsPayableHeadCode) ?? StatutorySettings.DefaultTdsPayableCode;
        existing.ProfessionalTaxHeadCode = Clean(settings.ProfessionalTaxHeadCode) ?? StatutorySettings.DefaultProfessionalTaxCode;
        existing.Tan = Clean(settings.Tan)?.ToUpperInvariant();
        existing.NoticePeriodDays = settings.NoticePeriodDays;
        existing.ClaimCutOffDay = settings.ClaimCutOffDay;
        existing.ReimbursementHeadCode = Clean(settings.ReimbursementHeadCode) ?? StatutorySettings.DefaultReimbursementCode;
        existing.OvertimeMultiplier = settings.OvertimeMultiplier;
        // Duty hours of zero or less are stored as 8, matching the fallback in OvertimeHourRate.
        existing.DutyHoursPerDay = settings.DutyHoursPerDay <= 0 ? 8m : settings.DutyHoursPerDay;
        existing.UpdatedUtc = nowUtc;
        existing.UpdatedBy = userName;

        // Blank rows (both amounts zero or less) are dropped before validation, so an empty row
        // from the screen is not saved as a slab starting at zero.
        var slabs = settings.ProfessionalTaxSlabs.Where(s => s.FromGross > 0 || s.MonthlyTax > 0).ToList();
        var problems = SlabProblems(slabs);
        // Validation happens after the settings fields are set but before anything is saved, so a
        // bad slab list leaves the stored settings and slabs unchanged.
        if (problems.Count > 0) throw new PayrollException(string.Join(" ", problems));

        // The old slabs are deleted and saved first, then the new set added and saved; a failure
        // between the two saves leaves no slabs stored.
        context.ProfessionalTaxSlabs.RemoveRange(await context.ProfessionalTaxSlabs.ToListAsync(cancellationToken));
        await context.SaveChangesAsync(cancellationToken);
        context.ProfessionalTaxSlabs.AddRange(slabs.OrderBy(s => s.FromGross)
            .Select(s => new ProfessionalTaxSlab { FromGross = PayrollCalculator.Round(s.FromGross), MonthlyTax = PayrollCalculator.Round(s.MonthlyTax) }));
        await context.SaveChangesAsync(cancellationToken);
    }

    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Problems in a staff member's statutory numbers - a UAN is 12 digits, an ESI number 10 (or 17).</summary>
    public static List<string> Problems(Employee employee)
    {
        var problems = new List<string>();
        var uan = employee.Uan;
        if (!string.IsNullOrEmpty(uan) && (uan.Length != 12 || !uan.All(char.IsDigit)))
            problems.Add("The UAN is 12 digits.");
        var esi = employee.EsiNumber;
        // Both lengths must also be all digits; an empty or null number passes.
        if (!string.IsNullOrEmpty(esi) && ((esi.Length != 10 && esi.Length != 17) || !esi.All(char.IsDigit)))
            problems.Add("The ESI number is 10 digits (or the 17-digit form).");
        return problems;
    }

    /// <summary>The statutory figures of a run as rows - read by the exports and the statement.</summary>
    public static async Task<List<StatutoryRow>> StatementAsync(HumanResourceDbContext context, int runId, CancellationToken cancellationToken = default)
    {
        // Only lines with at least one statutory figure above zero are listed.
        var lines = await context.PayrollLines.AsNoTracking().Include(l => l.Employee).ThenInclude(e => e.Department)
            .Where(l => l.PayrollRunId == runId && (l.PfWages > 0 || l.EsiWages > 0
                || l.FestivalFund > 0 || l.KittySavings > 0 || l.Tds > 0 || l.ProfessionalTax > 0))
            .ToListAsync(cancellationToken);
        return lines.OrderBy(l => l.Employee?.SerialNumber).Select(l => new StatutoryRow(
            l.Employee?.SerialNumber ?? string.Empty, l.Employee?.Name ?? string.Empty, l.Employee?.Department?.Name,
            l.Employee?.Uan, l.Employee?.PfNumber, l.Employee?.EsiNumber,
            l.Gross, l.PfWages, l.PfEmployee, l.PfEmployer, l.EsiWages, l.EsiEmployee, l.EsiEmployer,
            l.FestivalFund, l.KittySavings, l.Tds, l.ProfessionalTax)).ToList();
    }
}
