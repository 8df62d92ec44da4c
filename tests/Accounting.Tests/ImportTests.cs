/*
 * Builds a small legacy export on disk as quoted CSV tables, then drives LegacyImportService
 * through reading, previewing, importing into a new year and importing again into that same year,
 * checking counts, opening and closing balances, rejects and warnings at each step. The second
 * test checks the messages ReadAsync gives for an .mdb it cannot read, for a path that is not an
 * .mdb, and for a folder without main3.csv. Each test starts its own TestBooks, so their databases
 * are kept apart.
 */
using Accounting.Import;
using Accounting.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Accounting.Tests;

public class ImportTests
{
    /// <summary>A legacy year as its export writes it: heads, entries, banks, cash, and the year in all.mdb.</summary>
    private static string Export()
    {
        // Each call writes into a fresh folder under the shared test folder. The last folder name,
        // book2024, is what the first test expects back as the book's SourceName.
        var folder = Path.Combine(TestBooks.Folder, "export-" + Guid.NewGuid().ToString("N")[..6], "book2024");
        Directory.CreateDirectory(folder);
        // Rows are written with '|' between cells. Each cell is wrapped in double quotes and its
        // inner quotes are doubled, so Repairs "misc" is written as "Repairs ""misc""" and must
        // read back with its quotes intact.
        void Table(string name, params string[] rows) =>
            File.WriteAllLines(Path.Combine(folder, name + ".csv"), rows.Select(r => string.Join(",", r.Split('|').Select(c => "\"" + c.Replace("\"", "\"\"") + "\""))));
        // Head 1 and head 2 are at sub number 0, and two sub heads sit under head 2. The test
        // expects all four heads to be read, and the fourth to keep its quotes.
        Table("main2", "slno|suno|name|type", "1|0|Fees|R", "2|0|Expenses|P", "2|1|Rent|P", "2|2|Repairs \"misc\"|P");
        // The six entries cover a cash receipt, a bank payment whose description starts with the
        // bank name, a deposit with no head, a cash amount with three decimals (expected to raise
        // the "rounded to paise" warning), a payment on head 2 sub 0 (expected to be rejected as a
        // heading), and head 9, which main2 does not list.
        Table("main3", "slno|suno|date|desc|vno|fno|cash|bank|bno|type|tno|seq",
            "1|0|2024-04-05 00:00:00|Fees April|1||500|0||R||1",
            "2|1|2024-04-06 00:00:00|[State Bank] Rent|2||0|200|1|P||1",
            "||2024-04-07 00:00:00|Deposit|||0|300|1|D||1",
            "2|2|2024-04-08 00:00:00|Repairs|||50.004|0||P||1",
            "2|0|2024-04-09 00:00:00|On the heading|||10|0||P||1",
            "9|0|2024-04-10 00:00:00|Unknown head|||10|0||R||1");
        // The one bank, with 1000 on its credit side, is expected to appear as an opening bank
        // balance of 1000.
        Table("main4", "bno|name|debit|credit|date", "1|State Bank|0|1000|2024-04-01 00:00:00");
        // The 250 on the credit side is expected to appear as the opening cash.
        Table("main5", "date|debit|credit", "2024-04-01 00:00:00|0|250");
        // The year runs April to March, which the preview names 2024-25.
        Table("allt", "name|from|to", "book2024|2024-04-01 00:00:00|2025-03-31 00:00:00");
        return folder;
    }

    [Fact]
    public async Task An_exported_legacy_year_is_read_previewed_imported_once_and_checked()
    {
        await using var t = await TestBooks.StartAsync();
        var importer = t.Services.GetRequiredService<LegacyImportService>();
        // The earlier year 2023-24 exists but has nothing posted, so it closes at zero. The legacy
        // openings of 250 cash and 1000 bank are therefore the differences expected below.
        await t.YearAsync(2023);

        var book = await importer.ReadAsync(Export());
        Assert.Equal(("book2024", 4, 6, 1), (book.SourceName, book.Heads.Count, book.Rows.Count, book.Banks.Count));
        Assert.Equal("Repairs \"misc\"", book.Heads[3].Name);

        var preview = await importer.PreviewAsync(book);
        Assert.Equal(("2024-25", true, true, true), (preview.Target.Name, preview.Target.WillCreate, preview.LooksIncomplete, preview.CanImport));
        // Four vouchers are expected: fees, rent, the deposit and repairs. The two rejects are the
        // heading row and head 9. Payments are rent and repairs.
        Assert.Equal((4, 2, 2, 1), (preview.VouchersToImport, preview.Rejects.Count, preview.Payments, preview.Deposits));
        // Worked closing cash: 250 + 500 fees − 50 repairs (50.004 rounded) − 300 deposit = 400.
        // Worked closing bank: 1000 − 200 rent + 300 deposit = 1100. The two rejected rows of 10
        // count in neither.
        Assert.Equal((250m, 1000m, 400m, 1100m), (preview.OpeningCash, preview.OpeningBank, preview.ClosingCash, preview.ClosingBank));
        Assert.Contains(preview.Rejects, r => r.Reason.Contains("heading of account 2"));
        Assert.Contains(preview.Warnings, w => w.Contains("rounded to paise"));
        // The year before closes with nothing: the legacy opening differs from it.
        Assert.Equal(("2023-24", false, 250m, 1000m), (preview.Opening!.PreviousYear, preview.Opening.Matches, preview.Opening.CashDifference, preview.Opening.BankDifference));

        // The preview's target name and dates are passed on, so the import creates the year.
        // CloseYearAfter is set, yet the test expects a warning that the year was not closed.
        var result = await importer.ImportAsync(book, new LegacyImportOptions
        {
            SourceName = preview.SourceName, NewName = preview.Target.Name, NewStart = preview.Target.Start, NewEnd = preview.Target.End,
            CloseYearAfter = true, UserName = "tester"
        });
        Assert.Equal((true, 4, 3, 1), (result.CreatedYear, result.Imported, result.HeadsCreated, result.BanksCreated));
        // The failure message lists each check's name with its expected and actual values, so a
        // failing check can be read from the test output.
        Assert.True(result.ChecksPassed, string.Join("; ", result.Checks.Select(c => $"{c.Name}: {c.Expected} / {c.Actual}")));
        Assert.Contains(result.Warnings, w => w.StartsWith("The year was NOT closed: the file ends"));
        Assert.True(File.Exists(result.LogPath));

        var year = (await t.Years.ListAsync()).Single(y => y.Name == "2024-25");
        await using (var books = await t.BooksAsync(year))
        {
            Assert.All(await books.Vouchers.ToListAsync(), v => Assert.Equal(VoucherSource.Import, v.Source));
            Assert.Equal(ContraKind.Deposit, (await books.Vouchers.SingleAsync(v => v.VoucherType == VoucherType.Contra)).ContraKind);
            // The nets are cash 250 and bank 1000 as debits, balanced by a 1250 credit. Sorted
            // ascending they read −1250, 250, 1000.
            Assert.Equal([-1250m, 250m, 1000m], (await books.OpeningBalances.ToListAsync()).Select(o => o.Debit - o.Credit).Order());
        }

        // Run again, nothing is written twice.
        var again = await importer.ImportAsync(book, new LegacyImportOptions { TargetYearId = year.Id, SourceName = book.SourceName, UserName = "tester" });
        // Importing the same book by year id writes nothing new: all four vouchers are counted as
        // already there, and no openings are written.
        Assert.Equal((false, 0, 4, 0), (again.CreatedYear, again.Imported, again.AlreadyThere, again.OpeningsWritten));
        var after = await importer.PreviewAsync(book, year.Id);
        // A preview of that year now agrees: nothing is left to import, so the import is no longer
        // offered.
        Assert.Equal((0, 4, false), (after.VouchersToImport, after.AlreadyImported, after.CanImport));
    }

    [Fact]
    public async Task Without_the_Windows_export_an_mdb_is_refused_and_a_folder_must_be_an_export()
    {
        await using var t = await TestBooks.StartAsync();
        var importer = t.Services.GetRequiredService<LegacyImportService>();
        var mdb = Path.Combine(TestBooks.Folder, Guid.NewGuid().ToString("N") + ".mdb");
        await File.WriteAllTextAsync(mdb, "not read here");

        // A file that does exist with the .mdb extension still cannot be read here, and the
        // message is expected to name 32-bit Windows PowerShell.
        Assert.Contains("32-bit Windows PowerShell", (await Assert.ThrowsAsync<LegacyImportException>(() => importer.ReadAsync(mdb))).Message);
        Assert.Contains("is not an .mdb file", (await Assert.ThrowsAsync<LegacyImportException>(() => importer.ReadAsync(mdb + ".txt"))).Message);
        // The test folder itself is a directory but holds no main3.csv, so it is refused as an
        // export.
        Assert.Contains("no main3.csv", (await Assert.ThrowsAsync<LegacyImportException>(() => importer.ReadAsync(TestBooks.Folder))).Message);
    }
}
