/*
 * Posts a few vouchers into a fresh 2025-26 year, loads them once with BookData.LoadAsync, and
 * checks each BookReports report against figures worked by hand. The trial balance total is also
 * compared with Ledger.TrialBalanceAsync, which reads the database. The second test saves budget
 * lines, posts against them, and checks the budget review, the summary by module, and the messages
 * ProblemsAsync gives before a line is saved.
 */
using Accounting.Models;
using Accounting.Reports;
using Accounting.Services;
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Tests;

public class ReportTests
{
    /// <summary>
    /// These are the bounds of the year that YearAsync(2025) creates, April 1 to March 31.
    /// </summary>
    private static readonly DateTime From = new(2025, 4, 1), To = new(2026, 3, 31);

    [Fact]
    public async Task The_book_reports_agree_with_the_postings()
    {
        await using var t = await TestBooks.StartAsync();
        var year = await t.YearAsync(2025);
        var h = await t.ChartAsync(year);
        // The opening balances are balanced: cash 1101 has a debit of 1000 against a credit of
        // 1000 on 3001.
        await t.OpeningsAsync(year, (h["1101"], 1000m, 0m), (h["3001"], 0m, 1000m));
        await t.PostAsync(VoucherBuilder.Receipt(new(2025, 4, 10), h["1101"], [(h["4101"], 400m, "fees")]));
        // Moves 300 from cash 1101 into bank 1201 on the same day as the fees.
        await t.PostAsync(VoucherBuilder.Contra(new(2025, 4, 10), h["1101"], h["1201"], 300m));
        await t.PostAsync(VoucherBuilder.Payment(new(2025, 4, 11), h["1201"], [(h["5101"], 500m, (string?)null)], "rent"));
        // The journal touches neither cash nor bank, so it adds no day to the day book.
        await t.PostAsync(VoucherBuilder.Journal(new(2025, 5, 2), [new(h["5101"], 50m, 0m), new(h["2101"], 0m, 50m)]));
        await using var books = await t.BooksAsync(year);
        var data = await BookData.LoadAsync(books);

        // Day book: two days move cash or bank; each day's sides add up column by column.
        var dayBook = BookReports.DayBook(data, From, To);
        // On 10 April, cash is 1000 + 400 − 300 = 1100 and bank is +300. On 11 April, rent of 500
        // from the bank leaves cash at 1100 and bank at −200.
        Assert.Equal([(1100m, 300m), (1100m, -200m)], dayBook.Days.Select(d => (d.ClosingCash, d.ClosingBank)));
        Assert.All(dayBook.Rows.Where(r => r.Kind == DayBookRowKind.Total), r => Assert.Equal((r.LCash, r.LBank), (r.RCash, r.RBank)));
        // Bank receipts of 300 and cash payments of 300 are the two sides of the contra. Bank
        // payments of 500 are the rent.
        Assert.Equal((400m, 300m, 300m, 500m), (dayBook.ReceiptsCash, dayBook.ReceiptsBank, dayBook.PaymentsCash, dayBook.PaymentsBank));
        // Only the bank falls below zero, and only on 11 April, at −200.
        Assert.Equal([("Bank", -200m)], BookReports.DeficitDays(data, From, To).Select(d => (d.What, d.Bank)));

        var rent = BookReports.GeneralLedger(data, From, To, [h["5101"]]);
        // Rent has one item in April (500) and one in May (the 50 journal), each followed by its
        // month total, then a closing row and a total row.
        Assert.Equal([LedgerRowKind.Item, LedgerRowKind.MonthTotal, LedgerRowKind.Item, LedgerRowKind.MonthTotal, LedgerRowKind.Closing, LedgerRowKind.Total],
            rent.Select(r => r.Kind));
        // The closing balance is 500 + 50 = 550 on the debit side, and the total row's debit
        // agrees.
        Assert.Equal((550m, "Dr", 550m), (rent[^2].Balance, rent[^2].Side, rent[^1].Debit));
        var bank = BookReports.BankLedger(data, From, To);
        // The bank ends 200 overdrawn, shown as a credit balance.
        Assert.Equal((200m, "Cr"), (bank[^2].Balance, bank[^2].Side));
        // A head with no postings in the period yields a single Empty row.
        Assert.Equal(LedgerRowKind.Empty, BookReports.GeneralLedger(data, From, To, [h["5102"]]).Single().Kind);

        var statement = BookReports.ReceiptsAndPayments(data, From, To);
        // Opening cash 1000 + fees 400 + the overdrawn bank 200 = rent 500 + closing cash 1100.
        Assert.Equal((StatementRowKind.Total, 1600m, 1600m), (statement[^1].Kind, statement[^1].Receipts, statement[^1].Payments));
        // An ordinary income row is expected to have Emphasis 0, and the first row Emphasis 1.
        Assert.Equal((0, 1), (statement.Single(r => r.Name.Contains("Fees")).Emphasis, statement[0].Emphasis));

        var balances = BookReports.BankBalances(data, To);
        // The first row is the bank that ChartAsync made with account 1234. Its balance is 0 and
        // the 200 shows as overdrawn.
        Assert.Equal(("1234", 0m, 200m), (balances[0].Account, balances[0].Balance, balances[0].Overdrawn));
        // Cash on 31 March is the same 1100 the day book closed with.
        Assert.Equal((1100m, 1), (balances.Single(b => b.Name == "Cash in hand").Balance, balances[^1].Emphasis));

        var heads = BookReports.AccountHeadList(data);
        Assert.Equal(data.Heads.Count, heads.Count);
        Assert.Equal(("Asset", "Cash", "Yes"), (heads[0].TypeText, heads.Single(r => r.Code == "1101").CashBank, heads[0].Active));

        var trial = BookReports.TrialBalance(data, From, To);
        // The opening totals are the two 1000 sides written by OpeningsAsync.
        Assert.Equal((1000m, 1000m), (trial[^1].OpeningDebit, trial[^1].OpeningCredit));
        Assert.Equal(trial[^1].ClosingDebit, trial[^1].ClosingCredit);
        // The report's closing debit total is expected to equal the one Ledger computes from the
        // database.
        Assert.Equal((await Ledger.TrialBalanceAsync(books, From, To)).ClosingDebit, trial[^1].ClosingDebit);

        // A cost centre's statement holds only its lines and no opening balances.
        var general = await books.CostCentres.SingleAsync();
        // Posted after data was loaded, this payment reaches only the new load below.
        await t.PostAsync(VoucherBuilder.Payment(new(2025, 6, 1), h["1101"], [(h["5102"], 20m, (string?)null)], costCentreId: general.Id));
        var centre = await BookData.LoadAsync(books, general.Id);
        // Loaded for the centre, the data holds only the one voucher tagged with it and no opening
        // balances.
        Assert.Equal(("General", 1, 0), (centre.CostCentreName, centre.Vouchers.Count, centre.OpeningNet.Count));
    }

    [Fact]
    public async Task Budgets_are_reviewed_against_the_books_and_checked_before_they_are_saved()
    {
        await using var t = await TestBooks.StartAsync();
        var year = await t.YearAsync(2025);
        var h = await t.ChartAsync(year);
        await using var books = await t.BooksAsync(year);
        foreach (var (head, amount) in new[] { ("5101", 1200m), ("4101", 1000m) })
            books.BudgetLines.Add(new BudgetLine { AccountHeadId = h[head], Amount = amount, SerialNumber = await books.NextAsync("Budget", "BG") });
        await books.SaveChangesAsync();
        // Repairs (5102) has no budget line, so its 100 is expected under Unbudgeted.
        await t.PostAsync(VoucherBuilder.Payment(new(2025, 4, 10), h["1101"], [(h["5101"], 500m, (string?)null), (h["5102"], 100m, (string?)null)]));
        await t.PostAsync(VoucherBuilder.Receipt(new(2025, 4, 12), h["1101"], [(h["4101"], 1000m, (string?)null)]));

        var review = await Budgets.ReviewAsync(books, new DateTime(2025, 4, 30));
        var rent = review.Rows.Single(r => r.Code == "5101");
        // 98.63 equals 1200 × 30 / 365 rounded to paise: 30 days of the year have passed by 30
        // April, out of 365. With 500 already used, the line is expected in the Watch state.
        Assert.Equal((500m, 98.63m, BudgetState.Watch), (rent.Used, rent.ExpectedByNow, rent.State));
        Assert.Equal(BudgetState.Reached, review.Rows.Single(r => r.Code == "4101").State);
        Assert.Equal(("5102", 100m), (review.Unbudgeted.Single().Code, review.Unbudgeted.Single().Amount));
        // Income is 1000, expense is 500 + 100 = 600, and the surplus is 400. The planned surplus
        // is 1000 budgeted income − 1200 budgeted rent = −200.
        Assert.Equal((1000m, 600m, 400m, -200m), (review.Income, review.Expense, review.Surplus, review.PlannedSurplus));

        var summary = Assert.Single(await Budgets.ModuleSummaryAsync(books, From, To));
        // Both vouchers were posted manually. Rent, set up with directExpense, gives the direct
        // 500, and repairs gives the indirect 100.
        Assert.Equal((VoucherSource.Manual, 2, 1000m, 500m, 100m), (summary.Module, summary.Vouchers, summary.Income, summary.DirectExpense, summary.IndirectExpense));

        // Rent already has a budget line from above, so a second one is refused.
        Assert.Contains("already has an allocation", (await Budgets.ProblemsAsync(books, new BudgetLine { AccountHeadId = h["5101"], Amount = 1m }))[0]);
        Assert.Contains("Asset account", (await Budgets.ProblemsAsync(books, new BudgetLine { AccountHeadId = h["1101"], Amount = 1m }))[0]);
        Assert.Equal("Pick the account.", (await Budgets.ProblemsAsync(books, new BudgetLine()))[0]);
    }
}
