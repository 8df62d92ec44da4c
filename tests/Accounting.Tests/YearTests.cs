/*
 * Exercises the financial-year lifecycle of the accounting books against real databases. It covers
 * first-start bootstrap, migrating both contexts up and down, the name and date rules for a new
 * year, and locking, closing, archiving and reopening. It also covers copying a chart, carrying
 * balances forward, adopting a database already on the server, and the one-database schema layout.
 * Most tests start from TestBooks.StartAsync, which supplies the services, the year context
 * factory and the database provider, and they create years with YearAsync before charting and
 * posting through the same helper. Each year keeps its own database or schema, so every look at a
 * year's books opens a fresh context for it.
 */
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Accounting.Tests;

public class YearTests
{
    [Fact]
    public async Task The_first_start_creates_the_current_year_in_a_database_of_its_own_with_the_default_chart()
    {
        await using var t = await TestBooks.StartAsync();
        var bootstrap = t.Services.GetRequiredService<DefaultYearBootstrap>();

        // EnsureAsync creates the year only when none exists: the first call returns it and the
        // second returns null, so running it on every start does no harm.
        var year = await bootstrap.EnsureAsync();
        Assert.NotNull(year);
        Assert.Null(await bootstrap.EnsureAsync());
        Assert.True(year.IsCurrent);
        // The expected name comes from YearFor applied to today, so the check holds whichever year
        // the clock falls in.
        Assert.Equal(DefaultYearBootstrap.YearFor(DateTime.Today).Name, year.Name);
        // The database name is the install prefix plus the year name with dashes turned into
        // underscores, so a year named 2025-26 lives in prefix + 2025_26.
        Assert.Equal(t.Prefix + year.Name.Replace('-', '_'), year.DatabaseName);
        // The year's database also shows up as a .sqlite file in TestBooks.Folder, and ExistsAsync
        // and IsEmptyAsync must agree that it is there and already holds data.
        Assert.True(File.Exists(Path.Combine(TestBooks.Folder, year.DatabaseName + ".sqlite")));
        Assert.True(await t.Provider.ExistsAsync(year.DatabaseName));
        Assert.False(await t.Provider.IsEmptyAsync(year.DatabaseName));

        await using var books = await t.Context.CreateDbContextAsync();
        // No pending model changes means the migrations applied to the new year match the current
        // AccountingDbContext model.
        Assert.False(books.Database.HasPendingModelChanges());
        // The default chart seeds exactly these seven group codes, a cash head marked Cash, an
        // accumulated surplus head, one General cost centre and a single FiscalYear row that names
        // the year.
        Assert.Equal(["1000", "1100", "1200", "2000", "3000", "4000", "5000"],
            await books.AccountGroups.OrderBy(g => g.Code).Select(g => g.Code).ToListAsync());
        Assert.Equal(CashBankKind.Cash, (await books.AccountHeads.SingleAsync(h => h.Code == ChartOfAccounts.CashHeadCode)).CashBankKind);
        Assert.True(await books.AccountHeads.AnyAsync(h => h.Code == ChartOfAccounts.AccumulatedSurplusCode));
        Assert.Equal(CostCentre.GeneralCode, (await books.CostCentres.SingleAsync()).Code);
        Assert.Equal(year.Name, (await books.FiscalYear.SingleAsync()).Name);
    }

    [Fact]
    public async Task Each_context_migrates_an_empty_database_to_exactly_its_model_and_back()
    {
        // Eight hex characters of a new GUID keep each run's SQL Server database names apart.
        var id = Guid.NewGuid().ToString("N")[..8];
        DbContext[] contexts =
        [
            new AccountingDbContext(new DbContextOptionsBuilder<AccountingDbContext>().UseSqlServer($"Server=.;Database=Books_{id}").Options),
            new AccountingRegistryDbContext(new DbContextOptionsBuilder<AccountingRegistryDbContext>().UseSqlServer($"Server=.;Database=Reg_{id}").Options)
        ];
        foreach (var context in contexts)
        {
            await using var _ = context;
            // Reads the user tables from sys.tables and sorts them so they can be compared with
            // the model's table names.
            async Task<List<string>> TablesAsync() =>
                (await context.Database.SqlQueryRaw<string>("SELECT name AS [Value] FROM sys.tables").ToListAsync()).Order().ToList();

            await context.Database.MigrateAsync();
            Assert.False(context.Database.HasPendingModelChanges());
            // Every entity table plus the migrations history table must exist and nothing else;
            // Distinct drops a table name that several entity types share.
            Assert.Equal(context.Model.GetEntityTypes().Select(e => e.GetTableName()!).Append("__EFMigrationsHistory").Distinct().Order(),
                await TablesAsync());

            // Down drops what Up made.
            await context.GetService<IMigrator>().MigrateAsync(Migration.InitialDatabase);
            // Migrating to InitialDatabase runs every Down method, and EF Core keeps its history
            // table, so that table is all that may remain.
            Assert.Equal(["__EFMigrationsHistory"], await TablesAsync());
        }
    }

    /// <summary>
    /// Each row gives a name, a start, an end and text that one problem must contain, or null for
    /// none. All rows are checked against one existing year, 2024-25, which runs from 2024-04-01 to
    /// 2025-03-31. The 2023-24 row ends on 2024-04-30, a month into that year, and so it overlaps.
    /// </summary>
    [Theory]
    [InlineData("2025-26", "2025-04-01", "2026-03-31", null)]
    [InlineData("2024-25", "2025-04-01", "2026-03-31", "does not match the dates")]
    [InlineData(" ", "2025-04-01", "2026-03-31", "Give the year a name")]
    [InlineData("2025-26", "2025-04-01", "2025-03-31", "must end after it starts")]
    [InlineData("Long year", "2025-04-01", "2026-06-30", "cannot be longer than a year")]
    [InlineData("2024_25", "2024-04-01", "2025-03-31", "already exists")]
    [InlineData("2023-24", "2023-05-01", "2024-04-30", "overlap the financial year 2024-25")]
    public void A_new_year_has_a_fitting_name_and_dates_of_its_own(string name, string start, string end, string? problem)
    {
        // The row named 2024_25 is reported as already existing even though its separator differs,
        // and the prefix plus 2024_25 is exactly this DatabaseName.
        var existing = new FinancialYear { Name = "2024-25", StartDate = new(2024, 4, 1), EndDate = new(2025, 3, 31), DatabaseName = "Best_Accounting_2024_25" };
        var problems = FinancialYearRules.Problems(name, DateTime.Parse(start), DateTime.Parse(end), [existing], "Best_Accounting_");
        if (problem is null) Assert.Empty(problems);
        else Assert.Contains(problems, p => p.Contains(problem));
    }

    [Fact]
    public async Task A_year_is_locked_closed_archived_reopened_and_another_made_current()
    {
        await using var t = await TestBooks.StartAsync();
        // The first year created is current, and a later one only becomes current through
        // SetCurrentAsync.
        var y1 = await t.YearAsync(2025);
        var y2 = await t.YearAsync(2026);
        Assert.True(y1.IsCurrent);
        Assert.False(y2.IsCurrent);
        // ChartAsync returns the year's heads keyed by code, and 1101 is the cash head the receipt
        // is drawn on.
        var h = await t.ChartAsync(y1);
        var receipt = VoucherBuilder.Receipt(new DateTime(2025, 5, 10), h["1101"], [(h["4101"], 100m, (string?)null)]);

        // A period lock: inside the year only; posting on or before it is refused.
        await Assert.ThrowsAsync<FinancialYearException>(() => t.Years.SetPostingLockAsync(y1.Id, new DateTime(2026, 4, 1)));
        // The lock keeps only the date, so 18:00 on 31 May is stored as 31 May. The 10 May receipt
        // is refused, while the same receipt dated 1 June posts.
        await t.Years.SetPostingLockAsync(y1.Id, new DateTime(2025, 5, 31, 18, 0, 0), "tester");
        Assert.Equal(new DateTime(2025, 5, 31), (await t.Years.GetInfoAsync(y1))!.PostingLockedThrough);
        Assert.Contains("locked", (await Assert.ThrowsAsync<PostingException>(() => t.PostAsync(receipt))).Problems[0]);
        await t.PostAsync(receipt with { Date = new DateTime(2025, 6, 1) });
        // Passing null clears the lock, so the later refusal of the receipt comes from closing and
        // not from the lock.
        await t.Years.SetPostingLockAsync(y1.Id, null);

        // Closing needs balanced opening balances; a closed year takes no postings, in its books and in the registry.
        await t.OpeningsAsync(y1, (h["1101"], 500m, 0m));
        // A one-sided debit of 500 leaves the openings unbalanced, and the error names the 500.00
        // difference. The year stays open until the matching credit to 3001 is entered.
        Assert.Contains("500.00", (await Assert.ThrowsAsync<FinancialYearException>(() => t.Years.CloseAsync(y1.Id))).Message);
        await t.OpeningsAsync(y1, (h["3001"], 0m, 500m));
        await t.Years.CloseAsync(y1.Id, "tester");
        Assert.Equal("tester", (await t.Years.GetInfoAsync(y1))!.ClosedBy);
        // Status and ClosedBy are read back through two paths, ListAsync and GetInfoAsync, and
        // both show the close.
        Assert.Equal(FinancialYearStatus.Closed, (await t.Years.ListAsync()).Single(y => y.Id == y1.Id).Status);
        Assert.Contains("closed", (await Assert.ThrowsAsync<PostingException>(() => t.PostAsync(receipt))).Problems[0]);

        // Archiving: not the current year, not an open one.
        Assert.Contains("current financial year", await t.Years.ArchiveProblemAsync(y1.Id));
        Assert.Contains("still open", await t.Years.ArchiveProblemAsync(y2.Id));
        await t.Years.SetCurrentAsync(y2.Id);
        Assert.Equal(y2.Id, (await t.Context.GetCurrentAsync())!.Id);
        await t.Years.ArchiveAsync(y1.Id, "tester");
        // An archived year drops out of the default list but stays under includeArchived. It can
        // be neither reopened nor made current until it is unarchived.
        Assert.DoesNotContain(await t.Years.ListAsync(), y => y.Id == y1.Id);
        Assert.Contains(await t.Years.ListAsync(includeArchived: true), y => y.Id == y1.Id);
        await Assert.ThrowsAsync<FinancialYearException>(() => t.Years.ReopenAsync(y1.Id));
        await Assert.ThrowsAsync<FinancialYearException>(() => t.Years.SetCurrentAsync(y1.Id));

        await t.Years.UnarchiveAsync(y1.Id);
        // Reopening returns the status to Open and clears ClosedBy.
        await t.Years.ReopenAsync(y1.Id);
        var info = (await t.Years.GetInfoAsync(y1))!;
        Assert.Equal(FinancialYearStatus.Open, info.Status);
        Assert.Null(info.ClosedBy);
        await using var registry = await t.Services.GetRequiredService<IDbContextFactory<AccountingRegistryDbContext>>().CreateDbContextAsync();
        // The audit holds one row per create, archive and unarchive, in Id order. The lock, close,
        // reopen and set-current steps above add no rows.
        Assert.Equal(["Created", "Created", "Archived", "Unarchived"], await registry.YearAudit.OrderBy(a => a.Id).Select(a => a.Action).ToListAsync());
    }

    [Fact]
    public async Task A_copied_chart_keeps_its_direct_expense_accounts()
    {
        await using var t = await TestBooks.StartAsync();
        var y1 = await t.YearAsync(2025);
        await t.ChartAsync(y1);
        // copyChartFrom carries each head's IsDirectExpense flag into the new year, so 5101 stays
        // the only direct expense head.
        var y2 = await t.YearAsync(2026, copyChartFrom: y1.Id);
        await using var books = await t.BooksAsync(y2);
        Assert.Equal(["5101"], await books.AccountHeads.Where(h => h.IsDirectExpense).Select(h => h.Code).ToListAsync());
    }

    [Fact]
    public async Task Carrying_forward_opens_the_next_year_with_the_closing_balances_and_the_surplus()
    {
        await using var t = await TestBooks.StartAsync();
        var y1 = await t.YearAsync(2025);
        var h = await t.ChartAsync(y1);
        await t.OpeningsAsync(y1, (h["1101"], 1000m, 0m), (h["3001"], 0m, 1000m));
        var day = new DateTime(2025, 4, 10);
        await t.PostAsync(VoucherBuilder.Receipt(day, h["1101"], [(h["4101"], 400m, (string?)null)]));
        await t.PostAsync(VoucherBuilder.Payment(day, h["1101"], [(h["5101"], 150m, (string?)null)]));
        // The contra moves 200 from cash 1101 to bank 1201. The income head 4101 and the expense
        // head 5101 used above bring no opening into the next year, as the dictionary below shows.
        await t.PostAsync(VoucherBuilder.Contra(day, h["1101"], h["1201"], 200m));

        // The next year copies the chart, banks included.
        var y2 = await t.YearAsync(2026, copyChartFrom: y1.Id);
        await using (var books = await t.BooksAsync(y2))
            Assert.Equal("State Bank", (await books.BankAccounts.Include(b => b.AccountHead).SingleAsync(b => b.AccountHead!.Code == "1201")).BankName);

        // Cash 1000 + 400 - 150 - 200; the surplus 400 - 150 joins the fund's 1000.
        Assert.Equal(new CarryForwardResult(3, 1250m, 1250m, 250m), await t.Years.CarryForwardAsync(y2.Id, "tester"));
        // A second run reports the same three accounts. The dictionary below would throw on a
        // duplicate head and still shows single amounts, so repeating replaces the earlier
        // carried-forward openings instead of adding to them.
        Assert.Equal(3, (await t.Years.CarryForwardAsync(y2.Id, "tester")).Accounts);
        await using (var books = await t.BooksAsync(y2))
        {
            var openings = await books.OpeningBalances.Include(o => o.AccountHead).ToListAsync();
            Assert.All(openings, o => Assert.Equal(OpeningBalanceSource.CarriedForward, o.Source));
            // The net of debit minus credit per head is cash 1050, bank 200 and fund -1250, so
            // 1050 + 200 balances the fund's 1250.
            Assert.Equal(new Dictionary<string, decimal> { ["1101"] = 1050m, ["1201"] = 200m, ["3001"] = -1250m },
                openings.ToDictionary(o => o.AccountHead!.Code, o => o.Debit - o.Credit));
        }

        // A hand-entered opening stands in the way; the first year has nothing before it.
        await t.OpeningsAsync(y2, ((await t.ChartAsync(y2))["2101"], 0m, 10m));
        // Once y2 holds an opening entered by hand on 2101, carrying forward into it is refused.
        Assert.Contains("entered by hand", (await Assert.ThrowsAsync<FinancialYearException>(() => t.Years.CarryForwardAsync(y2.Id))).Message);
        await Assert.ThrowsAsync<FinancialYearException>(() => t.Years.CarryForwardAsync(y1.Id));
    }

    [Fact]
    public async Task A_year_database_already_on_the_server_is_adopted_only_when_empty_and_a_year_database_is_dropped()
    {
        // A random nine-character prefix ending in an underscore keeps this test's databases apart
        // from other runs on the same server.
        var prefix = $"D{Guid.NewGuid():N}"[..9] + "_";
        var name = YearDatabaseNames.For(prefix, "2025-26");
        await using var t = await TestBooks.StartAsync(adoptEmptyDatabases: true, prefix: prefix);
        // Creating the database by hand, with no tables, leaves an existing but empty database for
        // the adopt path to find.
        await using (var empty = new AccountingDbContext(t.Provider.OptionsFor(name)))
            await empty.GetService<IRelationalDatabaseCreator>().CreateAsync();
        Assert.True(await t.Provider.IsEmptyAsync(name));

        // With adoptEmptyDatabases on, YearAsync takes over the empty database under its expected
        // name and fills it.
        var year = await t.YearAsync(2025);
        Assert.Equal(name, year.DatabaseName);
        Assert.False(await t.Provider.IsEmptyAsync(name));

        // Another install on the same server finds the database full and leaves it alone.
        await using (var other = await TestBooks.StartAsync(adoptEmptyDatabases: true, prefix: prefix))
            Assert.Contains("not empty", (await Assert.ThrowsAsync<FinancialYearException>(() => other.YearAsync(2025))).Message);
        // Without the adopt option, the refusal says the database already exists on the server.
        await using (var other = await TestBooks.StartAsync(prefix: prefix))
            Assert.Contains("already exists on the server", (await Assert.ThrowsAsync<FinancialYearException>(() => other.YearAsync(2025))).Message);
        // Both refused installs left the database in place.
        Assert.True(await t.Provider.ExistsAsync(name));

        await t.Provider.DeleteAsync(name);
        Assert.False(await t.Provider.ExistsAsync(name));
        // OptionsFor throws ArgumentException for a name that contains a semicolon and spaces.
        Assert.Throws<ArgumentException>(() => t.Provider.OptionsFor("x; DROP DATABASE y"));
    }

    [Fact]
    public async Task In_one_shared_database_each_year_is_a_schema_of_its_own()
    {
        // With a schema set, ExistsAsync and IsEmptyAsync answer for year schemas: a year that was
        // never created does not exist and counts as empty.
        await using var t = await TestBooks.StartAsync(schema: "acct");
        var y1 = await t.YearAsync(2025);
        var y2 = await t.YearAsync(2026);
        Assert.True(await t.Provider.ExistsAsync(y2.DatabaseName));
        Assert.False(await t.Provider.ExistsAsync(YearDatabaseNames.For(t.Prefix, "2027-28")));
        Assert.True(await t.Provider.IsEmptyAsync(YearDatabaseNames.For(t.Prefix, "2027-28")));

        var h = await t.ChartAsync(y1);
        // Voucher numbering starts at RV0001 within y1, and y2's books see none of y1's vouchers.
        Assert.Equal("RV0001", (await t.PostAsync(VoucherBuilder.Receipt(new DateTime(2025, 4, 2), h["1101"], [(h["4101"], 10m, (string?)null)]))).VoucherNumber);
        await using (var books = await t.BooksAsync(y2))
            Assert.Empty(await books.Vouchers.ToListAsync());
        // In the shared layout, deleting a year's store throws InvalidOperationException, unlike
        // the per-database drop shown earlier.
        await Assert.ThrowsAsync<InvalidOperationException>(() => t.Provider.DeleteAsync(y2.DatabaseName));
    }
}
