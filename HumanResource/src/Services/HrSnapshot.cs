/*
 * Builds the Human Resource part of the dashboard snapshot from untracked, read-only queries,
 * awaited one after another on the same context. BuildAsync loads active, unrelieved employees,
 * the latest finalised payroll run with its lines, and this month's attendance, and turns them
 * into five cards. MonthlyCost brings each employee's pay to a monthly figure, and scaling that
 * total by the last run's employer-to-gross ratio gives the projected next payroll. Pending leave,
 * claims, expiring documents, notice periods and savings withdrawals each add a note only when
 * their count is nonzero.
 */
using Best.Dashboard;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

/// <summary>
/// The Human Resource area's "as of today" figures, for the dashboard snapshot.
/// Reads only - the dashboard reads other modules' data and never writes to it.
/// </summary>
public static class HrSnapshot
{
    /// <summary>What an employee costs each month at their current pay, for the school.</summary>
    public static decimal MonthlyCost(Employee employee) => employee.PayPeriod switch
    {
        PayPeriod.Weekly  => Math.Round(employee.PayRate * 52m / 12m, 2),
        PayPeriod.Monthly => employee.PayRate,
        _                 => employee.PayRate * 26m            // daily-rate staff: 26 working days
    };

    /// <summary>
    /// The cancellation token is passed to every query, so a cancelled request stops at whichever
    /// await is running.
    /// </summary>
    public static async Task<ModuleSnapshot> BuildAsync(HumanResourceDbContext context, DateTime today, CancellationToken cancellationToken = default)
    {
        // Time of day is dropped so the month start, the attendance upper bound, the 30-day
        // document window and the notice comparison all work on whole days, and records dated
        // today still fall inside them.
        today = today.Date;

        // Headcount.
        var employees = await context.Employees.AsNoTracking()
            .Where(e => e.IsActive && e.RelievedDate == null)
            .ToListAsync(cancellationToken);
        // Employees with no department are left out, and several employees sharing a department
        // count once.
        int departments = employees.Select(e => e.DepartmentId).Where(d => d.HasValue).Distinct().Count();

        // The last finalised payroll - what the month cost the school.
        var lastRun = await context.PayrollRuns.AsNoTracking()
            .Include(r => r.Lines).Where(r => r.Status == PayrollStatus.Finalised)
            .OrderByDescending(r => r.PeriodStart).FirstOrDefaultAsync(cancellationToken);
        // With no finalised run, this total and the three below it fall to zero, so the cards show
        // zero amounts rather than failing.
        decimal lastGross     = lastRun?.Lines.Sum(l => l.Gross) ?? 0m;
        decimal lastEmployer  = lastRun?.Lines.Sum(l => l.EmployerContribution) ?? 0m;
        decimal lastNet       = lastRun?.Lines.Sum(l => l.NetPay) ?? 0m;
        // Both the employee and employer shares of PF and ESI are summed, which is the amount the
        // "to remit" card shows.
        decimal lastStatutory = lastRun?.Lines.Sum(l => l.PfEmployee + l.PfEmployer + l.EsiEmployee + l.EsiEmployer) ?? 0m;

        // The next month's cost, by the current pay and the last run's employer share.
        decimal currentPayroll = employees.Sum(MonthlyCost);
        // This guards the division when there is no run or its gross is zero; for example, gross
        // 100000 with employer 13000 gives 0.13.
        decimal employerShare  = lastGross > 0 ? lastEmployer / lastGross : 0m;
        // For example, a current payroll of 200000 with a 0.13 share gives 226000, rounded to
        // whole units.
        decimal monthCost      = Math.Round(currentPayroll * (1m + employerShare), 0);

        // This month's attendance from the records entered so far.
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Only the statuses are fetched, and the rate and absence count below are worked out in
        // memory from them.
        var statuses   = await context.Attendances.AsNoTracking()
            .Where(a => a.Date >= monthStart && a.Date <= today)
            .Select(a => a.Status).ToListAsync(cancellationToken);

        // A half day counts 0.5, Present counts 1, and any other status counts 0. For example, 17
        // present, 2 half days and 1 absence give 18 × 100 / 20 = 90.0. With no records the rate
        // is null, so the card shows "-" rather than 0%.
        decimal? rate = statuses.Count == 0 ? null
            : Math.Round(statuses.Sum(s => s switch { AttendanceStatus.HalfDay => 0.5m, AttendanceStatus.Present => 1m, _ => 0m })
                         * 100m / statuses.Count, 1);

        // The PF and ESI card alone turns Warn, and only when a statutory amount is due.
        var cards = new List<SnapshotCard>
        {
            new("Employees",
                employees.Count.ToString("N0"), $"{departments} department(s)",
                SnapshotTone.Plain, "/human-resource/employees", "employee"),

            new("Last payroll - net pay",
                ModuleSnapshot.Money(lastNet),
                lastRun != null ? lastRun.PeriodLabel : "no payroll finalised yet",
                SnapshotTone.Plain, "/human-resource/payroll", "payroll"),

            new("Staff cost of that month",
                ModuleSnapshot.Money(lastGross + lastEmployer),
                $"pay {ModuleSnapshot.Money(lastGross)} + employer PF and ESI {ModuleSnapshot.Money(lastEmployer)}",
                SnapshotTone.Plain, "/human-resource/payroll", "money_out"),

            new("PF and ESI to remit",
                ModuleSnapshot.Money(lastStatutory),
                lastRun != null ? $"for {lastRun.PeriodLabel}, both shares" : "-",
                lastStatutory > 0 ? SnapshotTone.Warn : SnapshotTone.Plain,
                "/human-resource/pf-esi-savings", "calculator"),

            new("Attendance this month",
                rate.HasValue ? $"{rate.Value:0.#}%" : "-",
                statuses.Count > 0 ? $"{statuses.Count(s => s == AttendanceStatus.Absent)} absence(s)" : "not marked",
                SnapshotTone.Plain, "/human-resource/attendance", "attendance")
        };

        var notes = new List<SnapshotNote>();
        // The comparison with the last run is added only when that run's staff cost is positive
        // and Against returns text. Otherwise the sentence simply ends with a full stop.
        notes.Add(new SnapshotNote(
            $"The next payroll is likely to cost about {ModuleSnapshot.Money(monthCost)} (pay of {employees.Count} employee(s) for a month, with the employer's PF and ESI)" +
            (lastGross + lastEmployer > 0m && ModuleSnapshot.Against(monthCost, lastGross + lastEmployer, "the last one") is { } against
                ? " - " + against + "." : "."),
            SnapshotTone.Plain, "/human-resource/payroll"));

        // Mid-life work that needs a decision.
        int leaveWaiting = await context.LeaveRequests.AsNoTracking()
            .CountAsync(l => l.Status == LeaveStatus.Applied, cancellationToken);
        if (leaveWaiting > 0)
            notes.Add(new SnapshotNote($"{leaveWaiting} leave request(s) waiting for a decision.", SnapshotTone.Warn, "/human-resource/leave"));

        // Amounts are fetched so that the note can give both the count and the total of submitted
        // claims.
        var claimsWaiting = await context.AllowanceClaims.AsNoTracking()
            .Where(c => c.Status == ClaimStatus.Submitted).Select(c => c.Amount).ToListAsync(cancellationToken);
        if (claimsWaiting.Count > 0)
            notes.Add(new SnapshotNote($"{claimsWaiting.Count} allowance claim(s) of {ModuleSnapshot.Money(claimsWaiting.Sum())} waiting to be approved.",
                SnapshotTone.Warn, "/human-resource/allowance-claims"));

        // Documents expiring or expired; relieved staff; savings being repaid.
        var soon = today.AddDays(30);
        // Already-expired documents also match, since only an upper bound is set. Superseded
        // documents and those with no ValidUntil are never counted.
        int expiring = await context.EmployeeDocuments.AsNoTracking()
            .CountAsync(d => !d.IsSuperseded && d.ValidUntil != null && d.ValidUntil <= soon, cancellationToken);
        if (expiring > 0)
            notes.Add(new SnapshotNote($"{expiring} employee document(s) expire within 30 days or have expired.",
                SnapshotTone.Warn, "/human-resource/employees"));

        // A last working day of today still counts as serving notice.
        int serving = await context.RelievingRequests.AsNoTracking()
            .CountAsync(r => r.Status == RelievingStatus.Accepted && r.LastWorkingDay >= today, cancellationToken);
        if (serving > 0)
            notes.Add(new SnapshotNote($"{serving} employee(s) are serving notice.", SnapshotTone.Plain, "/human-resource/relieving"));

        var returns = await context.SavingsWithdrawals.AsNoTracking()
            .Where(w => w.Status == SavingsWithdrawalStatus.Requested).Select(w => w.Amount).ToListAsync(cancellationToken);
        if (returns.Count > 0)
            notes.Add(new SnapshotNote($"{ModuleSnapshot.Money(returns.Sum())} of savings is to be paid back with the next payroll ({returns.Count} request(s)).",
                SnapshotTone.Plain, "/human-resource/savings-withdrawals"));

        // The snapshot is stamped with the date-only value of today.
        return new ModuleSnapshot("Human Resource", today, cards, notes);
    }
}
