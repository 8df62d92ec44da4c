using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Accounting.Data;
using Accounting.Models;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Services;

/// <summary>
/// Creates, closes and describes the company's ACCOUNTING YEARS (books) - the step above <see cref="FinancialYearContext"/>, which only
/// routes to a year that already exists. This is also where a new year's chart of accounts is copied or seeded.
/// </summary>
/// <remarks>
/// <para>
/// CLOSING a year moves the <see cref="FinancialYearStatus"/> flag to Closed. It is written first into the year's own <c>FiscalYear</c>
/// row and then mirrored into the registry row, so the year list can show it without opening every book.
/// </para>
/// <para>
/// CREATING a year copies the chart of accounts from another year when one is nominated and seeds the standard chart when there is
/// nothing to copy from. A new year is CURRENT only when it is the first one in the registry.
/// </para>
/// </remarks>
public class FinancialYearService
{
    private readonly IDbContextFactory<AccountingRegistryDbContext> registry;
    private readonly IYearDatabaseProvider provider;
    private readonly FinancialYearContext years;
    private readonly AccountingOptions options;

    public FinancialYearService(IDbContextFactory<AccountingRegistryDbContext> registry, IYearDatabaseProvider provider, FinancialYearContext years,
        AccountingOptions options)
    {
        this.registry = registry;
        this.provider = provider;
        this.years = years;
        this.options = options;
    }

    /// <summary>Every year the company keeps that is not archived, newest first - the placing of a year is by its start date.</summary>
    public Task<List<FinancialYear>> ListAsync(CancellationToken cancellationToken = default) => ListAsync(false, cancellationToken);

    /// <summary>
    /// Every year, newest first; <paramref name="includeArchived"/> decides whether archived years take part - ARCHIVE retires a record,
    /// it does NOT delete anything, so a year that came out of the list stays intact and can be brought back with
    /// <see cref="UnarchiveAsync"/>.
    /// </summary>
    public async Task<List<FinancialYear>> ListAsync(bool includeArchived, CancellationToken cancellationToken = default)
    {
        var context = await registry.CreateDbContextAsync(cancellationToken);
        await using var _ = context;
        var query = context.FinancialYears.AsNoTracking().AsQueryable();

        if (!includeArchived)
            query = query.Where(year => !year.IsArchived);

        // Ordering is by start date alone. Years with the same start keep whatever order the
        // database returns.
        return await query.OrderByDescending(year => year.StartDate).ToListAsync(cancellationToken);
    }

    /// <summary>Every year, archived ones included.</summary>
    private Task<List<FinancialYear>> AllAsync(CancellationToken cancellationToken) => ListAsync(true, cancellationToken);

    /// <summary>Reads the status flag, dates and closure detail that live INSIDE a year's own database.</summary>
    public async Task<FiscalYearInfo?> GetInfoAsync(FinancialYear year, CancellationToken cancellationToken = default)
    {
        var context = await years.CreateDbContextForAsync(year, cancellationToken);
        await using var _ = context;
        // SingleOrDefault throws if a year's database holds more than one year record. It returns
        // null when there is none.
        return await context.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Creates a year - its database, its own year record, its chart of accounts - and registers it. The first year ever created becomes
    /// the current one.
    /// </summary>
    /// <param name="copyChartFromYearId">
    /// The year whose chart of accounts to copy; <c>null</c> seeds the company's standard chart instead, and an id that does not exist
    /// is refused.
    /// </param>
    public async Task<FinancialYear> CreateAsync(string name, DateTime start, DateTime end, int? copyChartFromYearId = null,
        string? userName = null, CancellationToken cancellationToken = default)
    {
        // Archived years are included, so a new year is checked against their names and dates too.
        // The first-year test below also counts them.
        var existing = await AllAsync(cancellationToken);
        var problems = FinancialYearRules.Problems(name, start, end, existing, options.DatabasePrefix);

        if (problems.Count > 0)
            throw new FinancialYearException(string.Join(" ", problems));

        FinancialYear? source = null;

        if (copyChartFromYearId is { } sourceId)
        {
            source = existing.FirstOrDefault(year => year.Id == sourceId);

            if (source == null)
                throw new FinancialYearException("The year to copy the chart of accounts from does not exist.");
        }

        // Trimming comes after the rules check. The database name, the year record and the
        // registry row all use the trimmed name.
        name = name.Trim();

        var databaseName = YearDatabaseNames.For(options.DatabasePrefix, name);

        if (await provider.ExistsAsync(databaseName, cancellationToken))
        {
            // An EMPTY database of the same name may be taken over when the options allow it. Anything already IN the database is
            // other data, and the refusal stands.
            var adopt = options.AdoptEmptyDatabases && await provider.IsEmptyAsync(databaseName, cancellationToken);

            if (!adopt)
                throw new FinancialYearException(options.AdoptEmptyDatabases
                    ? $"A database called {databaseName} already exists on the server and is not empty. It is not touched - choose another year name, or empty it first."
                    : $"A database called {databaseName} already exists on the server. It is not touched - choose another year name, or have the existing database removed first.");
        }

        // The schema must exist before the year's own rows can be written.
        await provider.EnsureMigratedAsync(databaseName, cancellationToken);

        // Everything after the database exists is inside this block, so any failure in the books
        // or the registry leads to the cleanup below.
        try
        {
            // The year's own rows first - if the registry step then fails, the database is removed and creating can be retried cleanly.
            var books = new AccountingDbContext(provider.OptionsFor(databaseName)) { UserNameProvider = () => userName };
            await using (books)
            {
                books.FiscalYear.Add(new FiscalYearInfo
                {
                    Name = name,
                    StartDate = start.Date,
                    EndDate = end.Date,
                    Status = FinancialYearStatus.Open,
                    CreatedBy = userName
                });

                if (source != null)
                {
                    var from = await years.CreateDbContextForAsync(source, cancellationToken);
                    await using (from)
                        await ChartOfAccounts.CopyAsync(from, books, cancellationToken);
                }
                else
                    await ChartOfAccounts.SeedDefaultAsync(books, cancellationToken);

                // The year record and the chart are saved together in one SaveChanges.
                await books.SaveChangesAsync(cancellationToken);
            }

            var registryContext = await registry.CreateDbContextAsync(cancellationToken);

            await using (registryContext)
            {
                var year = new FinancialYear
                {
                    Name = name,
                    StartDate = start.Date,
                    EndDate = end.Date,
                    DatabaseName = databaseName,
                    Status = FinancialYearStatus.Open,
                    CreatedUtc = DateTime.UtcNow,
                    CreatedBy = userName,
                    IsCurrent = existing.Count == 0
                };

                registryContext.FinancialYears.Add(year);
                registryContext.YearAudit.Add(new YearAuditEntry
                {
                    WhenUtc = DateTime.UtcNow,
                    UserName = userName,
                    Action = "Created",
                    YearName = name,
                    DatabaseName = databaseName,
                    Detail = $"{start:yyyy-MM-dd} to {end:yyyy-MM-dd}" + (source == null ? ", default chart" : $", chart copied from {source.Name}")
                });
                // The registry row and its audit entry are saved together, so a year is never
                // registered without its audit entry.
                await registryContext.SaveChangesAsync(cancellationToken);

                // The cache is refreshed only after the save succeeds, so routing sees the new
                // year.
                years.Invalidate();
                return year;
            }
        }
        catch
        {
            // Don't leave an orphan database for a year that isn't in the registry.
            try { await provider.DeleteAsync(databaseName, CancellationToken.None); }
            catch { /* best effort */ }
            throw;
        }
    }

    /// <summary>
    /// Why an archive would be refused, as the words to put to the person (<c>null</c> when there is nothing in the way). The current
    /// year and an OPEN year are not archived: a year is archived only once it has CLOSED.
    /// </summary>
    public async Task<string?> ArchiveProblemAsync(int yearId, CancellationToken cancellationToken = default)
    {
        var all = await AllAsync(cancellationToken);
        var year = all.FirstOrDefault(candidate => candidate.Id == yearId);

        // The checks run in a fixed order, so the first obstacle found is the one reported.
        if (year == null) return "The financial year does not exist.";

        if (year.IsArchived) return $"{year.Name} is already archived.";
        if (year.IsCurrent) return $"{year.Name} is the current financial year - make another year current first.";

        // Any status other than Closed is refused, not only Open.
        if (year.Status != FinancialYearStatus.Closed)
            return $"{year.Name} is still open - close it first (an archived year is read-only).";

        return null;
    }

    /// <summary>
    /// Archives a CLOSED year - its database is kept, it simply leaves the year list.
    /// </summary>
    public async Task ArchiveAsync(int yearId, string? userName = null, CancellationToken cancellationToken = default)
    {
        // This uses the same wording the person would see from ArchiveProblemAsync, so the UI and
        // this method refuse for the same reasons.
        var problem = await ArchiveProblemAsync(yearId, cancellationToken);

        if (problem != null)
            throw new FinancialYearException(problem);

        await SetArchivedAsync(yearId, true, userName, cancellationToken);
    }

    /// <summary>Brings an archived year back into the year list - nothing was moved or recomputed while it was away.</summary>
    public async Task UnarchiveAsync(int yearId, string? userName = null, CancellationToken cancellationToken = default)
    {
        var all = await AllAsync(cancellationToken);
        var year = all.FirstOrDefault(candidate => candidate.Id == yearId)
            ?? throw new FinancialYearException("The financial year does not exist.");

        // Unarchiving a year that is not archived writes nothing, not even an audit entry.
        if (year.IsArchived)
            await SetArchivedAsync(yearId, false, userName, cancellationToken);
    }

    private async Task SetArchivedAsync(int yearId, bool archived, string? userName, CancellationToken cancellationToken)
    {
        var context = await registry.CreateDbContextAsync(cancellationToken);
        await using var _ = context;
        // FirstAsync throws if the row has gone since the caller checked it.
        var year = await context.FinancialYears.FirstAsync(year => year.Id == yearId, cancellationToken);

        year.IsArchived = archived;
        // The archive time is cleared on unarchive, so it always describes the current archive, if
        // there is one.
        year.ArchivedUtc = archived ? DateTime.UtcNow : null;

        context.YearAudit.Add(new YearAuditEntry
        {
            WhenUtc = DateTime.UtcNow,
            UserName = userName,
            Action = archived ? "Archived" : "Unarchived",
            YearName = year.Name,
            DatabaseName = year.DatabaseName,
            Detail = $"{year.StartDate:yyyy-MM-dd} to {year.EndDate:yyyy-MM-dd}, {year.Status}; the database is kept"
        });

        await context.SaveChangesAsync(cancellationToken);
        // Year lists and routing are refreshed after every change to the archive flag.
        years.Invalidate();
    }

    private static void RefuseIfArchived(FinancialYear year, string what)
    {
        if (year.IsArchived)
            throw new FinancialYearException($"{year.Name} is archived - unarchive it before you {what}.");
    }

    /// <summary>Makes this year the current one. Switching moves no data - it is one flag.</summary>
    public async Task SetCurrentAsync(int yearId, CancellationToken cancellationToken = default)
    {
        var context = await registry.CreateDbContextAsync(cancellationToken);
        await using var _ = context;
        // This local list shadows the field of the same name. That is why the cache is reached
        // through this.years further down.
        var years = await context.FinancialYears.ToListAsync(cancellationToken);
        var chosen = years.FirstOrDefault(year => year.Id == yearId)
            ?? throw new FinancialYearException("The financial year does not exist.");

        if (chosen.IsArchived)
            throw new FinancialYearException($"{chosen.Name} is archived and cannot be the current year - unarchive it first.");

        // When the year is already current, nothing is saved and the cache is left alone.
        if (chosen.IsCurrent)
            return;

        foreach (var year in years.Where(year => year.IsCurrent))
            year.IsCurrent = false;

        // The old flag is cleared and saved before the new one is set and saved. No single save
        // ever writes two rows that both carry IsCurrent. If the second save fails, no year is
        // current.
        await context.SaveChangesAsync(cancellationToken);

        chosen.IsCurrent = true;
        await context.SaveChangesAsync(cancellationToken);

        // Cached routing must be refreshed, because the current year has changed.
        this.years.Invalidate();
    }

    /// <summary>
    /// Closes a year, once its opening balances balance; the status is written into the year's own record and mirrored into the registry.
    /// </summary>
    public async Task CloseAsync(int yearId, string? userName = null, CancellationToken cancellationToken = default)
    {
        var (year, books, info) = await OpenAsync(yearId, userName, cancellationToken);

        await using (books)
        {
            // Closing a closed year does nothing. The registry is not mirrored again in that case.
            if (info.Status == FinancialYearStatus.Closed)
                return;

            // The opening balances are part of what a year IS - one that does not balance against itself is not closed.
            var difference = await Ledger.OpeningDifferenceAsync(books, cancellationToken);

            // The difference is debits minus credits. A value of 0.00 is required, and any other
            // value, positive or negative, blocks the close.
            if (difference != 0m)
                throw new FinancialYearException($"The opening balances do not balance (debits exceed credits by {difference:N2}) - correct them before closing the year.");

            info.Status = FinancialYearStatus.Closed;
            info.ClosedUtc = DateTime.UtcNow;
            info.ClosedBy = userName;
            await books.SaveChangesAsync(cancellationToken);
        }

        // The mirror runs after the year's own save, so the year's record is written first and the
        // registry follows.
        await MirrorAsync(year.Id, FinancialYearStatus.Closed, info.ClosedUtc, cancellationToken);
    }

    /// <summary>Opens a closed year again, unless it is archived.</summary>
    public async Task ReopenAsync(int yearId, string? userName = null, CancellationToken cancellationToken = default)
    {
        var (year, books, info) = await OpenAsync(yearId, userName, cancellationToken);

        await using (books)
        {
            // This check runs after the books have been opened, and inside the using block, so the
            // context is still disposed when it throws.
            RefuseIfArchived(year, "reopen it");

            // Reopening an open year is a no-op, and nothing is mirrored.
            if (info.Status == FinancialYearStatus.Open)
                return;

            info.Status = FinancialYearStatus.Open;
            // Clearing the closure detail keeps the record from still showing a closed time on an
            // open year.
            info.ClosedUtc = null;
            info.ClosedBy = null;
            await books.SaveChangesAsync(cancellationToken);
        }

        await MirrorAsync(year.Id, FinancialYearStatus.Open, null, cancellationToken);
    }

    /// <summary>
    /// Sets (or clears) the date through which the year's postings are locked. A date outside the year is refused.
    /// </summary>
    public async Task SetPostingLockAsync(int yearId, DateTime? throughDate, string? userName = null,
        CancellationToken cancellationToken = default)
    {
        var (year, books, info) = await OpenAsync(yearId, userName, cancellationToken);
        await using var _ = books;
        RefuseIfArchived(year, "change its lock");

        // Both ends are inclusive and compared by date only. For a year running 1 Jan to 31 Dec, a
        // lock through 31 Dec is allowed, and 1 Jan of the next year is refused. A null date skips
        // this check and clears the lock.
        if (throughDate is { } through && (through.Date < info.StartDate.Date || through.Date > info.EndDate.Date))
            throw new FinancialYearException($"The lock date must fall inside the year ({info.StartDate:d} to {info.EndDate:d}).");

        // Only the date is stored, and the time of day is dropped.
        info.PostingLockedThrough = throughDate?.Date;
        await books.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Brings the balances of the year BEFORE this one forward into this year's opening entry.
    /// </summary>
    /// <remarks>
    /// The year before is taken from DATES - the one that ends the day before this one starts - not "the newest year that is not this
    /// one".
    /// </remarks>
    public async Task<CarryForwardResult> CarryForwardAsync(int toYearId, string? userName = null, CancellationToken cancellationToken = default)
    {
        var all = await AllAsync(cancellationToken);
        var target = all.FirstOrDefault(year => year.Id == toYearId)
            ?? throw new FinancialYearException("The financial year does not exist.");

        // Only the target has to be unarchived. The source year may be archived, because AllAsync
        // includes archived years.
        RefuseIfArchived(target, "carry balances into it");

        var from = all.FirstOrDefault(year => year.EndDate.Date.AddDays(1) == target.StartDate.Date);

        if (from == null)
            throw new FinancialYearException($"There is no financial year ending the day before {target.Name} starts ({target.StartDate.AddDays(-1):d}) to carry balances from.");

        var source = from;
        var fromContext = await years.CreateDbContextForAsync(source, cancellationToken);
        await using var fromLock = fromContext;
        var context = await years.CreateDbContextForAsync(target, cancellationToken);
        await using var toLock = context;
        // Entries written in the target are attributed to this user. The source context is only
        // read.
        context.UserNameProvider = () => userName;

        return await OpeningBalanceService.CarryForwardAsync(fromContext, context, userName, cancellationToken);
    }

    /// <summary>Resolves a year's registry row, opens its database and reads its year record, or refuses.</summary>
    private async Task<(FinancialYear Year, AccountingDbContext Books, FiscalYearInfo Info)> OpenAsync(int yearId, string? userName,
        CancellationToken cancellationToken)
    {
        var registryContext = await registry.CreateDbContextAsync(cancellationToken);
        await using var _ = registryContext;
        var year = await registryContext.FinancialYears.AsNoTracking().FirstOrDefaultAsync(year => year.Id == yearId, cancellationToken)
            ?? throw new FinancialYearException("The financial year does not exist.");

        var books = await years.CreateDbContextForAsync(year, cancellationToken);
        books.UserNameProvider = () => userName;

        var info = await books.FiscalYear.SingleOrDefaultAsync(cancellationToken)
            ?? throw await Abandon(books, $"The database of {year.Name} has no year record - it cannot be used.");

        // The caller owns the returned books context and must dispose it. The registry context is
        // already disposed by then.
        return (year, books, info);

        // The caller never receives the context on this path, so it is disposed here before the
        // exception is thrown.
        static async Task<FinancialYearException> Abandon(AccountingDbContext books, string message)
        {
            await books.DisposeAsync();
            return new FinancialYearException(message);
        }
    }

    /// <summary>Copies the status and closed time from the year's own database into its registry row.</summary>
    private async Task MirrorAsync(int yearId, FinancialYearStatus status, DateTime? closedUtc, CancellationToken cancellationToken)
    {
        var context = await registry.CreateDbContextAsync(cancellationToken);
        await using var _ = context;
        var registration = await context.FinancialYears.FirstAsync(year => year.Id == yearId, cancellationToken);

        registration.Status = status;
        // A null value is written when reopening, so the registry matches the cleared closure
        // detail in the year's own record.
        registration.ClosedUtc = closedUtc;

        await context.SaveChangesAsync(cancellationToken);
        years.Invalidate();
    }
}
