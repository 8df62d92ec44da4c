using HumanResource.Models;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.PointOfSaleStaff;

/// Links PointOfSale sales to HumanResource payroll WITHOUT either module
/// referencing the other (they'd have a circular dependency): PointOfSale
/// owns the SOURCE — what's earned and what's owed — and registers itself as
/// an HR `IPayrollExtraSource`; HR finalises.
public class PosPayrollLink : IPayrollExtraSource
{
    /// <summary>
    /// Factory rather than a context, since each method creates and disposes its own.
    /// </summary>
    private readonly IDbContextFactory<PointOfSaleDbContext> _posFactory;

    public PosPayrollLink(IDbContextFactory<PointOfSaleDbContext> posFactory)
    {
        _posFactory = posFactory;
    }

    // Sources seen by payroll. The staff key carries the bill id, so
    // FinalisedAsync can hand back exactly what it was shown and mark those
    // (and only those) as taken.
    public const string IncentiveKey = "pos:incentive";
    /// <summary>
    /// Followed by the bill id, e.g. "pos:staff:42" for bill 42.
    /// </summary>
    public const string StaffPrefix = "pos:staff:";

    public async Task<IReadOnlyList<PayrollExtra>> ForPeriodAsync(
        DateTime periodStart, DateTime periodEnd,
        CancellationToken cancellationToken = default)
    {
        // A fresh context per call, disposed in finally, so payroll can call this from its own
        // scope.
        PointOfSaleDbContext pos = await _posFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            PosSettings settings = await PosBooks.SettingsAsync(pos, cancellationToken);
            List<PayrollExtra> extras = new();

            // 1. Sales incentives (computed).
            if (settings.IncentivePercent > 0)
            {
                List<StaffSales> bySales = await PosBooks.SalesByStaffAsync(pos,
                    periodStart, periodEnd, settings.IncentivePercent,
                    cancellationToken);

                // Staff sales without an employee link, or with no incentive, add nothing.
                foreach (StaffSales s in bySales.Where(s =>
                             s.EmployeeId.HasValue && s.Incentive > 0))
                    extras.Add(new PayrollExtra(s.EmployeeId!.Value,
                        PayrollAdjustmentKind.Earning,
                        $"Sales incentive {settings.IncentivePercent:0.##}% on {s.NetSales:N2}",
                        s.Incentive, IncentiveKey));
            }

            // 2. Staff purchases (per unpaid staff bill).
            DateTime next = periodEnd.Date.AddDays(1);
            // Bills dated up to the end of the period's last day, any earlier period included, as
            // long as no salary run has claimed them yet.
            List<SaleBill> staffBills = await pos.SaleBills
                .AsNoTracking()
                .Where(b => b.PaymentMode == PaymentMode.Salary
                            && b.StaffEmployeeId != null
                            && b.DocumentDate < next && b.SalaryRunNumber == null)
                .OrderBy(b => b.DocumentDate).ThenBy(b => b.Id)
                .ToListAsync(cancellationToken);

            // Zero or negative balances are dropped, so a bill already settled at the till is
            // never deducted.
            extras.AddRange(staffBills.Where(b => b.Balance > 0)
                .Select(b => new PayrollExtra(b.StaffEmployeeId!.Value,
                    PayrollAdjustmentKind.Deduction,
                    $"Staff purchase {b.SerialNumber} ({b.DocumentDate:dd-MMM})",
                    b.Balance, StaffPrefix + b.Id)));

            return extras;
        }
        finally
        {
            if (pos is not null) await pos.DisposeAsync();
        }
    }

    /// What an open run contributed, re-checked by key (not recomputed by
    /// value). Two consequences: (1) the bill is found by id — a rebill since
    /// the preview can't push it across a date boundary; (2)
    /// `RecoveredFromSalary` is the ACTUAL amount taken, which closing a
    /// partly-paid bill or a bonus floored at zero would otherwise overstate.
    public async Task FinalisedAsync(string runNumber,
        IReadOnlyList<(string Key, decimal Amount)> applied,
        CancellationToken cancellationToken = default)
    {
        // Only keys shaped "pos:staff:<int>" count; incentive entries and malformed ids are
        // skipped. A repeated bill id would make ToDictionary throw.
        Dictionary<int, decimal> taken = applied
            .Where(a => a.Key.StartsWith(StaffPrefix, StringComparison.Ordinal)
                        && int.TryParse(a.Key[StaffPrefix.Length..], out _))
            .ToDictionary(a => int.Parse(a.Key[StaffPrefix.Length..]),
                          a => a.Amount);
        // Nothing from staff purchases was applied, so no context is opened and no bill changes.
        if (taken.Count == 0) return;

        PointOfSaleDbContext pos = await _posFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // By id, and NOT restricted to unpaid: a bill paid between the
            // preview and posting must still be found and linked — otherwise
            // it would be paid twice.
            List<SaleBill> bills = await pos.SaleBills
                .Where(b => taken.Keys.Contains(b.Id))
                .ToListAsync(cancellationToken);
            foreach (SaleBill b in bills)
            {
                // Records the amount the run actually applied, not the bill's current balance.
                b.RecoveredFromSalary = taken[b.Id];
                b.SalaryRunNumber = runNumber;
            }
            // One save for all bills, so the run links either every found bill or none.
            await pos.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            if (pos is not null) await pos.DisposeAsync();
        }
    }
}
