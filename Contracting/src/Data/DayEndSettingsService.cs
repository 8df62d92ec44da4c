/*
 * Reads and saves the single day-end settings row (Id 1) holding account head codes, and tells
 * whether a given day has a posted day-end record. Each call opens and disposes its own context
 * from the factory, so no tracked entities outlive a call. Saving checks the required codes before
 * touching the database, then updates row 1 or inserts it, trimming every code and storing blank
 * optional codes as null.
 */
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

/// <summary>
/// Reads and stores the account heads used at day end, and tells whether a day has been posted.
/// </summary>
public class DayEndSettingsService
{
    IDbContextFactory<ContractingDbContext> factory;
    readonly TimeProvider clock;

    /// <summary>
    /// Passing no clock falls back to the system clock; a fixed TimeProvider makes UpdatedUtc
    /// predictable.
    /// </summary>
    public DayEndSettingsService(IDbContextFactory<ContractingDbContext> factory, TimeProvider? time = null)
    {
        this.factory = factory;
        clock = time ?? TimeProvider.System;
    }

    public async Task<DayEndSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        // A missing row yields a new default DayEndSettings that is returned but not stored.
        return await context.DayEndSettings.AsNoTracking()
                   .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken)
               ?? new DayEndSettings();
    }

    /// <summary>
    /// Every head needs a code, except bank, UPI and cheque, which may stay blank.
    /// </summary>
    public async Task SaveAsync(DayEndSettings settings, string? userName = null, CancellationToken cancellationToken = default)
    {
        // Only these eight codes are required; a null or whitespace-only one throws before any
        // context is opened.
        if (new[] { settings.ReceiptsHeadCode, settings.LabourHeadCode, settings.TransportHeadCode,
                settings.LoadingHeadCode, settings.MaterialHeadCode, settings.OtherHeadCode,
                settings.SupplierPaymentsHeadCode, settings.CashHeadCode }.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidOperationException("Every account except the bank ones needs a code.");
        }

        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        var row = await context.DayEndSettings.FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (row is null)
        {
            // The Id is fixed at 1 so later reads find this same single row.
            row = new DayEndSettings { Id = 1 };
            context.DayEndSettings.Add(row);
        }

        row.ReceiptsHeadCode = settings.ReceiptsHeadCode.Trim();
        row.LabourHeadCode = settings.LabourHeadCode.Trim();
        row.TransportHeadCode = settings.TransportHeadCode.Trim();
        row.LoadingHeadCode = settings.LoadingHeadCode.Trim();
        row.MaterialHeadCode = settings.MaterialHeadCode.Trim();
        row.OtherHeadCode = settings.OtherHeadCode.Trim();
        row.SupplierPaymentsHeadCode = settings.SupplierPaymentsHeadCode.Trim();
        row.CashHeadCode = settings.CashHeadCode.Trim();
        row.BankHeadCode = Blank(settings.BankHeadCode);
        row.UpiHeadCode = Blank(settings.UpiHeadCode);
        row.ChequeHeadCode = Blank(settings.ChequeHeadCode);

        row.UpdatedUtc = clock.GetUtcNow().UtcDateTime;
        row.UpdatedBy = userName;
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> IsPostedAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        // Dropping the time means 14:30 on a day matches a record dated that day at midnight.
        var day = date.Date;
        return await context.DayEnds.AnyAsync(d => d.Status == DayEndStatus.Posted && d.Date == day, cancellationToken);
    }

    /// <summary>
    /// "  " becomes null and " 12 " becomes "12".
    /// </summary>
    static string? Blank(string code) => string.IsNullOrWhiteSpace(code) ? null : code.Trim();
}
