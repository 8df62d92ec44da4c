/*
 * Keeps one payroll run per month: it creates a draft, fills it with a line for each eligible
 * employee from attendance, overtime, monthly pay heads, extra sources and ID card fees, lets
 * users add or remove adjustments, and finally locks it. Each public method opens and disposes its
 * own context from the factory, so no tracked entities outlive a call. Every method that changes a
 * run first passes through LoadDraftAsync, which refuses missing or finalised runs. Whenever a
 * line's adjustments change, StatutoryRules.Apply is run on it again so the stored net pay
 * matches. Finalising recomputes every line, rejects negative net pay, marks savings and allowance
 * claims paid, saves, and only then notifies the extra sources.
 */
using System.ComponentModel.DataAnnotations;
using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

/// <summary>
/// Payroll. Runs work on drafts; <see cref="FinaliseAsync"/> locks a run for good.
/// </summary>
public class PayrollService(IDbContextFactory<HumanResourceDbContext> factory, TimeProvider? time = null, IEnumerable<IPayrollExtraSource>? extraSources = null)
{
    /// <summary>
    /// Used only to create short-lived contexts, one per call, or to save a new run through
    /// AddAsync.
    /// </summary>
    private readonly IDbContextFactory<HumanResourceDbContext> _factory = factory;

    /// <summary>
    /// Contributions from other tables (cash advances today) that belong on the payslip.
    /// A source forgotten here simply never shows up on payslips.
    /// </summary>
    private readonly IEnumerable<IPayrollExtraSource>? _extraSources = extraSources;
    /// <summary>
    /// A TimeProvider passed in replaces the system clock for every timestamp this service writes.
    /// </summary>
    private readonly TimeProvider _clock = time ?? TimeProvider.System;

    /// <summary>
    /// Each read asks the clock again, so two reads in one method can differ; GenerateAsync takes a
    /// single reading so all its lines carry the same time.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>Create a draft for <paramref name="month"/> and, unless asked not to, work it out.</summary>
    public async Task<PayrollRun> CreateRunAsync(DateTime month, DateTime payDate, int workDaysPerWeek = 6, bool deductCardFees = false,
        string? notes = null, string? userName = null, bool generate = true, CancellationToken cancellationToken = default)
    {
        // Checked before anything is read or saved, so 0 or 8 fails without leaving a run behind.
        if (workDaysPerWeek is < 1 or > 7)
            throw new PayrollException("Working days per week must be between 1 and 7.");

        // The duplicate check below compares on the start that MonthOf derives, not on the month
        // value passed in.
        var (start, end) = PayrollCalculator.MonthOf(month);
        var run = new PayrollRun
        {
            PeriodStart = start,
            PeriodEnd = end,
            PayDate = payDate.Date,
            WorkDaysPerWeek = workDaysPerWeek,
            DeductCardFees = deductCardFees,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            Status = PayrollStatus.Draft,
            CreatedBy = userName
        };

        // A separate throwaway context is used because the save below goes through the factory
        // rather than through a context; if any run already has this PeriodStart, its serial
        // number goes into the error.
        await using (var probe = await _factory.CreateDbContextAsync(cancellationToken))
        {
            var taken = await probe.PayrollRuns.AsNoTracking().Where(r => r.PeriodStart == start).Select(r => r.SerialNumber).FirstOrDefaultAsync(cancellationToken);
            if (taken is not null) throw new PayrollException($"A payroll run for {run.PeriodLabel} already exists ({taken}).");
        }

        // AddAsync is given the prefix "PR" and a setter through which the run receives its
        // SerialNumber; the GenerateAsync call below relies on run.Id being set by this save.
        await _factory.AddAsync(run, "PayrollRun", "PR", (r, s) => r.SerialNumber = s);
        // With generate false the draft has no lines, and FinaliseAsync refuses it until
        // GenerateAsync is called. GenerateAsync works on its own copy of the run, so the object
        // returned here does not carry the generated lines.
        if (generate) await GenerateAsync(run.Id, userName, cancellationToken);

        return run;
    }

    /// <summary>Paydays, working days and the card fee - anything but the lines themselves.</summary>
    public async Task UpdateHeaderAsync(int runId, DateTime payDate, int workDaysPerWeek, bool deductCardFees, string? notes,
        string? userName = null, CancellationToken cancellationToken = default)
    {
        // Same 1 to 7 rule as in CreateRunAsync.
        if (workDaysPerWeek is < 1 or > 7)
            throw new PayrollException("Working days per week must be between 1 and 7.");

        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // Only header fields change; existing lines keep their amounts, so a new WorkDaysPerWeek
        // or DeductCardFees shows on the lines only after the next GenerateAsync.
        var run = await LoadDraftAsync(context, runId, cancellationToken);

        run.PayDate = payDate.Date;
        run.WorkDaysPerWeek = workDaysPerWeek;
        run.DeductCardFees = deductCardFees;
        run.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        run.UpdatedUtc = Now;
        run.UpdatedBy = userName;

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Re-work a draft - for periods after it was created, or when a salary has been edited.
    /// Manual adjustments survive a regenerate; a line for someone who is no longer paid is dropped.
    /// </summary>
    public async Task<PayrollRun> GenerateAsync(int runId, string? userName = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        var run = await LoadDraftAsync(context, runId, cancellationToken);
        // Existing lines and their adjustments are loaded onto the tracked run so each employee's
        // line is found and updated below instead of a second line being added.
        await context.Entry(run).Collection(r => r.Lines).Query().Include(l => l.Adjustments).LoadAsync(cancellationToken);

        // All employees are read, then filtered in memory by IsEligible for the period; ordering
        // by serial number means new lines are added in that order.
        var employees = (await context.Employees.AsNoTracking().ToListAsync(cancellationToken))
            .Where(e => PayrollCalculator.IsEligible(e, run.PeriodStart, run.PeriodEnd))
            .OrderBy(e => e.SerialNumber).ToList();

        // Days worked per employee: Present counts 1, HalfDay 0.5, any other status 0. For
        // example, 20 present, 2 half days and 1 absence give 21. An employee with no attendance
        // rows is missing from the map, and GetValueOrDefault below gives 0.
        var days = (await context.Attendances.AsNoTracking()
            .Where(a => a.Date >= run.PeriodStart && a.Date <= run.PeriodEnd)
            .Select(a => new { a.EmployeeId, a.Status }).ToListAsync(cancellationToken))
            .GroupBy(a => a.EmployeeId).ToDictionary(g => g.Key, g => g.Sum(a => a.Status switch
            {
                AttendanceStatus.Present => 1m,
                AttendanceStatus.HalfDay => 0.5m,
                _ => 0m
            }));

        // Only rows with overtime recorded are summed; rows of 2.5 and 1.5 hours give 4.
        var overtime = (await context.Attendances.AsNoTracking()
            .Where(a => a.Date >= run.PeriodStart && a.Date <= run.PeriodEnd && a.OvertimeHours != null)
            .Select(a => new { a.EmployeeId, Hours = a.OvertimeHours!.Value }).ToListAsync(cancellationToken))
            .GroupBy(a => a.EmployeeId).ToDictionary(g => g.Key, g => g.Sum(a => a.Hours));

        var now = Now;
        var statutory = await StatutoryRules.GetAsync(context, cancellationToken);
        // Only active heads of the two monthly kinds are read, with their employees, for
        // ApplyMonthlyHeads to choose from.
        var monthlyHeads = await context.PayHeads.AsNoTracking().Include(h => h.Employees)
            .Where(h => h.IsActive && (h.Kind == PayHeadKind.MonthlyAllowance || h.Kind == PayHeadKind.MonthlyDeduction))
            .OrderBy(h => h.Name).ToListAsync(cancellationToken);
        // Extras are fetched once for the whole period and handed to every line.
        var extras = new List<PayrollExtra>();
        foreach (var source in _extraSources ?? [])
            extras.AddRange(await source.ForPeriodAsync(run.PeriodStart, run.PeriodEnd, cancellationToken));

        foreach (var employee in employees)
        {
            // Reusing the saved line keeps its Id and any manual adjustments.
            var line = run.Lines.FirstOrDefault(l => l.EmployeeId == employee.Id);
            if (line is null)
            {
                line = new PayrollLine { EmployeeId = employee.Id, CreatedUtc = now, CreatedBy = userName };
                run.Lines.Add(line);
            }
            else
            {
                line.UpdatedUtc = now;
                line.UpdatedBy = userName;
            }

            // The employee's current settings are copied onto the line on every regenerate, so an
            // edited salary or flag reaches the payslip.
            line.DepartmentId = employee.DepartmentId;
            line.PayPeriod = employee.PayPeriod;
            line.PayRate = employee.PayRate;
            line.PfApplicable = employee.PfApplicable;
            line.EsiApplicable = employee.EsiApplicable;
            line.PtApplicable = employee.PtApplicable;
            line.FestivalFund = employee.FestivalFundAmount;
            line.KittySavings = employee.KittySavingsAmount;
            line.Tds = employee.MonthlyTds;
            line.OvertimeHours = overtime.GetValueOrDefault(employee.Id);
            // Overtime pay is hours times the hourly rate from StatutoryRules, rounded; for
            // example 4 hours at 150 give 600.
            line.OvertimeAmount = PayrollCalculator.Round(line.OvertimeHours * StatutoryRules.OvertimeHourRate(employee, statutory, run.WorkDaysPerWeek));

            var (units, basic) = PayrollCalculator.BasicEarnings(employee.PayPeriod, employee.PayRate, days.GetValueOrDefault(employee.Id), run.WorkDaysPerWeek);
            line.Units = units;
            line.BasicAmount = basic;

            // Adjustments with a PayHeadId are cleared here; those without one, such as
            // adjustments added through AddAdjustmentAsync, stay. Only saved rows (Id not 0) need
            // deleting through the context; the ToList copy lets the collection change during the
            // loop.
            foreach (var old in line.Adjustments.Where(a => a.PayHeadId != null).ToList())
            {
                line.Adjustments.Remove(old);
                if (old.Id != 0) context.PayrollAdjustments.Remove(old);
            }

            // The callbacks let each helper delete saved adjustments through this context.
            AllowanceClaims.ApplyMonthlyHeads(line, monthlyHeads, old => context.PayrollAdjustments.Remove(old));
            PayrollExtras.Apply(line, extras, old => context.PayrollAdjustments.Remove(old));

            if (run.DeductCardFees)
            {
                // Each unrecovered fee becomes a deduction tagged with its card's Id;
                // ReplacementFee is read with the null-forgiving operator, so every returned card
                // is expected to carry a fee.
                var fees = await IdCardService.UnrecoveredFeesAsync(context, employee.Id, run.Id, cancellationToken);
                foreach (var card in fees)
                    line.Adjustments.Add(new PayrollAdjustment
                    {
                        Kind = PayrollAdjustmentKind.Deduction,
                        Description = $"ID card replacement fee (card {card.CardNumber})",
                        Amount = PayrollCalculator.Round(card.ReplacementFee!.Value),
                        IdCardId = card.Id
                    });
            }

            // Gives this line statutory figures from its adjustments; they are worked out again
            // after the savings and claims steps below.
            StatutoryRules.Apply(line, statutory);
        }

        var eligibleIds = employees.Select(e => e.Id).ToHashSet();
        // A saved line for someone no longer eligible is deleted together with all of its
        // adjustments, so none of them is orphaned.
        foreach (var old in run.Lines.Where(l => l.Id != 0 && !eligibleIds.Contains(l.EmployeeId)).ToList())
        {
            // The line's adjustments are removed explicitly along with it; lines never saved (Id
            // 0) need no deletion.
            context.PayrollAdjustments.RemoveRange(old.Adjustments);
            context.PayrollLines.Remove(old);
            run.Lines.Remove(old);
        }

        // Before the totals: a fixed repayment uses up the balance, so its amount has to be known here.
        await SavingsFunds.ApplyRequestsAsync(context, run, cancellationToken);
        // Runs after the per-employee pass, so it sees the final set of lines.
        await AllowanceClaims.ApplyAsync(context, run, cancellationToken);
        // Every line is recomputed because the two calls above run after the per-line Apply.
        foreach (var line in run.Lines) StatutoryRules.Apply(line, statutory);

        run.UpdatedUtc = now;
        run.UpdatedBy = userName;

        // Line changes, deletions, new adjustments and the header stamp are committed by this one
        // save.
        await context.SaveChangesAsync(cancellationToken);
        return run;
    }

    /// <summary>
    /// A financial adjustment for one person on this period's payslip. The kind decides whether it is added or deducted.
    /// The statutory figures are worked out again straight away, so the screen can show the true net.
    /// </summary>
    public async Task<PayrollAdjustment> AddAdjustmentAsync(int lineId, PayrollAdjustmentKind kind, string description, decimal amount,
        string? userName = null, CancellationToken cancellationToken = default)
    {
        // A null description becomes empty and is rejected by the next check.
        description = description?.Trim() ?? string.Empty;
        if (description.Length == 0) throw new PayrollException("Describe the earning or deduction.");
        if (description.Length > 100) throw new PayrollException("The description can be at most 100 characters.");
        // The sign comes from the kind, so the amount is always positive; an amount above
        // 9999999999999 gets the same message.
        if (amount <= 0 || amount > 9999999999999m) throw new PayrollException("The amount must be more than zero.");

        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // Adjustments are loaded with the line so the statutory recomputation sees all of them.
        var line = await context.PayrollLines.Include(l => l.Adjustments).FirstOrDefaultAsync(l => l.Id == lineId, cancellationToken)
                   ?? throw new PayrollException("The payroll line does not exist.");
        // The loaded run is not used; the call is there for its exception on a missing or
        // finalised run.
        await LoadDraftAsync(context, line.PayrollRunId, cancellationToken);

        // The new adjustment has no PayHeadId, so a later GenerateAsync keeps it.
        var adjustment = new PayrollAdjustment { Kind = kind, Description = description, Amount = PayrollCalculator.Round(amount) };
        line.Adjustments.Add(adjustment);
        StatutoryRules.Apply(line, await StatutoryRules.GetAsync(context, cancellationToken));
        line.UpdatedUtc = Now;
        line.UpdatedBy = userName;

        await context.SaveChangesAsync(cancellationToken);
        return adjustment;
    }

    /// <summary>
    /// Deletes one adjustment from a draft and recomputes its line; an unknown id throws
    /// PayrollException.
    /// </summary>
    public async Task RemoveAdjustmentAsync(int adjustmentId, string? userName = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        var adjustment = await context.PayrollAdjustments.FirstOrDefaultAsync(a => a.Id == adjustmentId, cancellationToken)
                         ?? throw new PayrollException("The adjustment does not exist.");
        // FirstAsync throws if the adjustment's line does not exist, unlike the PayrollException
        // thrown for the adjustment itself.
        var line = await context.PayrollLines.Include(l => l.Adjustments).FirstAsync(l => l.Id == adjustment.PayrollLineId, cancellationToken);
        await LoadDraftAsync(context, line.PayrollRunId, cancellationToken);

        // Dropping it from the collection keeps it out of the recomputation below; removing it
        // from the context deletes the row on save.
        line.Adjustments.Remove(adjustment);
        context.PayrollAdjustments.Remove(adjustment);
        StatutoryRules.Apply(line, await StatutoryRules.GetAsync(context, cancellationToken));
        line.UpdatedUtc = Now;
        line.UpdatedBy = userName;

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Lock the run. Only a draft can be finalised.</summary>
    public async Task<PayrollRun> FinaliseAsync(int runId, string? userName = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        var run = await LoadDraftAsync(context, runId, cancellationToken);
        // Employees are loaded as well so the error below can name them.
        await context.Entry(run).Collection(r => r.Lines).Query().Include(l => l.Adjustments).Include(l => l.Employee).LoadAsync(cancellationToken);
        if (run.Lines.Count == 0) throw new PayrollException("The run has no lines - generate them first.");

        var statutory = await StatutoryRules.GetAsync(context, cancellationToken);
        // Recomputed with the current rules so the net check below sees figures as they will be
        // locked.
        foreach (var line in run.Lines) StatutoryRules.Apply(line, statutory);
        // Each negative line is listed as "name (net)", for example "(-1,250.00)", so every
        // offending employee appears in one message.
        var overdrawn = run.Lines.Where(l => l.NetPay < 0).Select(l => $"{l.Employee?.Name} ({l.NetPay:N2})").ToList();
        if (overdrawn.Count > 0)
            throw new PayrollException("Net pay is below zero for " + string.Join(", ", overdrawn) + " - reduce the deductions before finalising.");

        // Savings and claims are marked paid in this context, so they are committed only with the
        // status change by the save below.
        await SavingsFunds.MarkPaidAsync(context, run, userName, Now, cancellationToken);
        await AllowanceClaims.MarkPaidAsync(context, run, userName, Now, cancellationToken);

        run.Status = PayrollStatus.Finalised;
        run.FinalisedUtc = Now;
        run.FinalisedBy = userName;
        // UpdatedUtc copies FinalisedUtc rather than reading the clock again, so the two match.
        run.UpdatedUtc = run.FinalisedUtc;
        run.UpdatedBy = userName;

        await context.SaveChangesAsync(cancellationToken);

        // Outside the payroll transaction: a source that fails to remember itself is no reason to unwind a locked run.
        var applied = run.Lines.SelectMany(l => l.Adjustments).Where(a => a.SourceKey != null).Select(a => (a.SourceKey!, a.Amount)).ToList();
        // Every source gets the whole list of keyed adjustments and the run's serial number, not
        // just its own entries.
        if (applied.Count > 0)
            foreach (var source in _extraSources ?? [])
                await source.FinalisedAsync(run.SerialNumber, applied, cancellationToken);

        return run;
    }

    /// <summary>A run with its employees and adjustments, for review.</summary>
    public async Task<PayrollRun?> LoadAsync(int runId, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // Read without tracking, so callers cannot save changes through it. The split query loads
        // the two Lines includes and Postings as separate queries.
        var run = await context.PayrollRuns.AsNoTracking().AsSplitQuery()
            .Include(r => r.Lines).ThenInclude(l => l.Employee)
            .Include(r => r.Lines).ThenInclude(l => l.Adjustments)
            .Include(r => r.Postings)
            .FirstOrDefaultAsync(r => r.Id == runId, cancellationToken);
        // Lines are sorted in memory by the employee's serial number, compared ordinal, so "E10"
        // comes before "E9"; a null serial sorts first.
        run?.Lines.Sort((a, b) => string.Compare(a.Employee?.SerialNumber, b.Employee?.SerialNumber, StringComparison.Ordinal));
        return run;
    }

    /// <summary>Per-department amounts for a run, for the accounting review.</summary>
    public async Task<List<DepartmentTotal>> DepartmentTotalsAsync(int runId, CancellationToken cancellationToken = default)
    {
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // An unknown run id gives no lines; every department's name is read for TotalsByDepartment
        // to use.
        var lines = await context.PayrollLines.AsNoTracking().Where(l => l.PayrollRunId == runId).ToListAsync(cancellationToken);
        var names = await context.Departments.AsNoTracking().ToDictionaryAsync(d => d.Id, d => d.Name, cancellationToken);
        return PayrollCalculator.TotalsByDepartment(lines, names);
    }

    /// <summary>
    /// The run is tracked so callers can change and save it; a missing run or a finalised one
    /// throws PayrollException.
    /// </summary>
    private static async Task<PayrollRun> LoadDraftAsync(HumanResourceDbContext context, int runId, CancellationToken cancellationToken)
    {
        var run = await context.PayrollRuns.FirstOrDefaultAsync(r => r.Id == runId, cancellationToken)
                  ?? throw new PayrollException("The payroll run does not exist.");

        if (run.Status == PayrollStatus.Finalised)
            throw new PayrollException($"Payroll run {run.SerialNumber} ({run.PeriodLabel}) is finalised and locked - nothing in it can change.");

        return run;
    }
}
