/*
 * Keeps the HR ledger account codes in a single settings row with Id 1. Reading uses no tracking
 * and falls back to a new HrSettings when the row is absent; saving creates or updates that row.
 * Each call opens and disposes its own context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using HumanResource.Data;
using HumanResource.Models;

namespace HumanResource.Services;

/// <summary>Reading and saving the ledger accounts the HR postings go to.</summary>
public class HrSettingsService(IDbContextFactory<HumanResourceDbContext> factory, TimeProvider? time = null)
{
    /// <summary>
    /// Without an injected TimeProvider, UpdatedUtc comes from the system clock.
    /// </summary>
    private readonly TimeProvider clock = time ?? TimeProvider.System;

    /// <summary>The saved settings, or the defaults when the page has never been
    /// saved - so a caller never has to cope with the row being absent.</summary>
    public async Task<HrSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        return await context.HrSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1, cancellationToken) ?? new HrSettings();
    }

    public async Task SaveAsync(HrSettings settings, string? userName = null, CancellationToken cancellationToken = default)
    {
        // All four codes are checked before any database work, so one blank code throws without
        // opening a context or saving any code.
        if (new[] { settings.SalaryExpenseHeadCode, settings.SalaryPayableHeadCode,
                    settings.DeductionsPayableHeadCode, settings.CardFeeHeadCode }.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("Every ledger account needs a code.");
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        var row = await context.HrSettings.FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        // The first save adds row 1 and later saves overwrite it. Codes are trimmed, so stray
        // spaces are never stored.
        if (row is null) context.HrSettings.Add(row = new HrSettings { Id = 1 });
        row.SalaryExpenseHeadCode = settings.SalaryExpenseHeadCode.Trim();
        row.SalaryPayableHeadCode = settings.SalaryPayableHeadCode.Trim();
        row.DeductionsPayableHeadCode = settings.DeductionsPayableHeadCode.Trim();
        row.CardFeeHeadCode = settings.CardFeeHeadCode.Trim();
        row.UpdatedUtc = clock.GetUtcNow().UtcDateTime;
        row.UpdatedBy = userName;
        await context.SaveChangesAsync(cancellationToken);
    }
}
