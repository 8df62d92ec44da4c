/*
 * Gives each test its own accounting module: one service provider built with
 * AddAccountingServices, a unique registry database name and a unique year-database prefix, with
 * the registry migrated before use. Helpers on top create a year, open its books, add a small
 * chart, post vouchers through a request scope and write opening balances. The static constructor
 * sets BEST_SQLITE_FOLDER to one temporary folder shared by every instance in the process, and
 * deletes that folder at process exit.
 */
using Accounting.Data;
using Accounting.Import;
using Accounting.Models;
using Accounting.Services;
using Best.Core.Entry;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Accounting.Tests;

/// <summary>
/// The module as the site registers it (AddAccountingServices), on a temporary stand-in database
/// folder: each test has a registry database and year databases of its own.
/// </summary>
public sealed class TestBooks : IAsyncDisposable
{
    /// <summary>
    /// One folder for the whole test run. It is shared by every TestBooks, and ImportTests writes
    /// its exports under it too.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "best-accounting-tests-" + Guid.NewGuid().ToString("N"));

    static TestBooks()
    {
        Directory.CreateDirectory(Folder);
        // A static constructor runs before the first member is used, so this is set before
        // StartAsync builds any provider.
        Environment.SetEnvironmentVariable("BEST_SQLITE_FOLDER", Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Clearing the SQLite pools first lets pooled connections let go of their database
            // files before the delete. An IOException is swallowed so process exit goes on.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        };
    }

    private TestBooks(ServiceProvider services, string prefix) => (Services, Prefix) = (services, prefix);

    public ServiceProvider Services { get; }
    public string Prefix { get; }
    public FinancialYearService Years => Services.GetRequiredService<FinancialYearService>();
    public FinancialYearContext Context => Services.GetRequiredService<FinancialYearContext>();
    public IYearDatabaseProvider Provider => Services.GetRequiredService<IYearDatabaseProvider>();

    public static async Task<TestBooks> StartAsync(bool adoptEmptyDatabases = false, string? prefix = null, string? schema = null)
    {
        // Eight hex characters from a new Guid name both the registry database and the default
        // prefix (for example T1a2b3c4d_), so two tests never share databases.
        var id = Guid.NewGuid().ToString("N")[..8];
        prefix ??= $"T{id}_";
        // The import log store is registered under the shared folder's logs subfolder. ImportTests
        // checks that the log file it reports exists.
        var services = new ServiceCollection()
            .AddSingleton(new ImportLogStore(Path.Combine(Folder, "logs")))
            .AddAccountingServices($"Server=.;Database=Registry_{id};Trusted_Connection=True", prefix, adoptEmptyDatabases, schema)
            .BuildServiceProvider();
        // The host migrates the registry at start (the module's DbContextTypes).
        await using (var registry = await services.GetRequiredService<IDbContextFactory<AccountingRegistryDbContext>>().CreateDbContextAsync())
            await registry.Database.MigrateAsync();
        return new TestBooks(services, prefix);
    }

    /// <summary>
    /// The name takes the next year's last two digits: 2025 gives "2025-26", and (2099 + 1) % 100
    /// formatted "00" gives "2099-00".
    /// </summary>
    public Task<FinancialYear> YearAsync(int startYear, int? copyChartFrom = null) =>
        Years.CreateAsync($"{startYear}-{(startYear + 1) % 100:00}", new DateTime(startYear, 4, 1), new DateTime(startYear + 1, 3, 31),
            copyChartFrom, "tester");

    /// <summary>
    /// Each call returns a new context, which the caller disposes.
    /// </summary>
    public Task<AccountingDbContext> BooksAsync(FinancialYear year) => Context.CreateDbContextForAsync(year);

    /// <summary>A bank, an income, an expense and a liability head beside the default chart: code → id.</summary>
    public async Task<Dictionary<string, int>> ChartAsync(FinancialYear year)
    {
        await using var books = await BooksAsync(year);
        await ChartOfAccounts.EnsureBankAsync(books, "1201", "State Bank", "Main", "1234", "SBIN0000001");
        await ChartOfAccounts.EnsureHeadAsync(books, "4101", "Fees", AccountType.Income);
        await ChartOfAccounts.EnsureHeadAsync(books, "5101", "Rent", AccountType.Expense, directExpense: true);
        await ChartOfAccounts.EnsureHeadAsync(books, "5102", "Repairs", AccountType.Expense);
        await ChartOfAccounts.EnsureHeadAsync(books, "2101", "Loan", AccountType.Liability);
        // The map covers every head in the year, including default-chart codes such as 1101 and
        // 3001 that the tests use.
        return await books.AccountHeads.ToDictionaryAsync(h => h.Code, h => h.Id);
    }

    /// <summary>Posts into the current year as the site and the API do: PostingService from a request scope.</summary>
    public async Task<PostingResult> PostAsync(VoucherRequest request)
    {
        // A fresh scope per call keeps PostingService and its scoped dependencies from being
        // reused across posts.
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<PostingService>().PostAsync(request, "tester");
    }

    public async Task OpeningsAsync(FinancialYear year, params (int HeadId, decimal Debit, decimal Credit)[] openings)
    {
        await using var books = await BooksAsync(year);
        // Each opening takes its next serial with prefix OB before it is added. All of them are
        // saved in one SaveChangesAsync.
        foreach (var (head, debit, credit) in openings)
            books.OpeningBalances.Add(new OpeningBalance
            {
                AccountHeadId = head, Debit = debit, Credit = credit, AsOfDate = year.StartDate,
                SerialNumber = await books.NextAsync(AccountingSerials.OpeningBalanceKey, "OB")
            });
        await books.SaveChangesAsync();
    }

    public ValueTask DisposeAsync() => Services.DisposeAsync();
}
