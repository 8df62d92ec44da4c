/*
 * Posts vouchers through TestBooks and checks the numbering series, the stored lines, the audit
 * entries, reversal, the refusal of figure changes and deletes, and the reasons given for vouchers
 * that break a rule. Two theories call VoucherRules.ShapeProblems and the OpeningBalanceService
 * checks directly, with no database.
 */
using Accounting.Models;
using Accounting.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Accounting.Tests;

public class VoucherTests
{
    /// <summary>
    /// A date inside the 2025-26 year that each test creates.
    /// </summary>
    private static readonly DateTime Day = new(2025, 4, 10);

    [Fact]
    public async Task Receipt_payment_contra_and_journal_are_posted_each_in_its_own_series()
    {
        await using var t = await TestBooks.StartAsync();
        var year = await t.YearAsync(2025);
        var h = await t.ChartAsync(year);

        // Two credit lines, 1200 + 300, make the receipt total of 1500 checked below.
        var receipt = await t.PostAsync(VoucherBuilder.Receipt(Day, h["1101"], [(h["4101"], 1200m, "April fees"), (h["2101"], 300m, (string?)null)]));
        var payment = await t.PostAsync(VoucherBuilder.Payment(Day, h["1201"], [(h["5101"], 250m, (string?)null)], "Rent", "CHQ 12"));
        var contra = await t.PostAsync(VoucherBuilder.Contra(Day, h["1101"], h["1201"], 1000m));
        var journal = await t.PostAsync(VoucherBuilder.Journal(Day, [new(h["5101"], 50m, 0m), new(h["2101"], 0m, 50m)]));

        // Each voucher type has its own series, and each starts at 0001.
        Assert.Equal(["RV0001", "PV0001", "CV0001", "JV0001"], new[] { receipt, payment, contra, journal }.Select(r => r.VoucherNumber));
        Assert.Equal(1500m, receipt.Total);
        await using var books = await t.BooksAsync(year);
        var deposit = await books.Vouchers.Include(v => v.Lines).SingleAsync(v => v.Id == contra.VoucherId);
        Assert.Equal(ContraKind.Deposit, deposit.ContraKind);
        Assert.Equal("tester", deposit.CreatedBy);
        // Ordered by line number, the first line carries the 1000 debit and the second carries
        // none.
        Assert.Equal([1000m, 0m], deposit.Lines.OrderBy(l => l.LineNo).Select(l => l.Debit));
        // One "Created" audit entry is expected for each of the four vouchers.
        Assert.Equal(4, await books.AuditLog.CountAsync(a => a.EntityType == nameof(Voucher) && a.Action == "Created"));
    }

    [Fact]
    public async Task A_posted_voucher_keeps_its_figures_its_words_may_change_and_a_mirror_reverses_it()
    {
        await using var t = await TestBooks.StartAsync();
        var year = await t.YearAsync(2025);
        var h = await t.ChartAsync(year);
        var posted = await t.PostAsync(VoucherBuilder.Payment(Day, h["1101"], [(h["5101"], 250m, "rent")]));
        using var scope = t.Services.CreateScope();
        var posting = scope.ServiceProvider.GetRequiredService<PostingService>();

        // The test expects the narration to be saved trimmed, as "Office rent", and the blank
        // reference to be saved as null.
        await posting.UpdateWordsAsync(posted.VoucherId, "  Office rent  ", " ", "tester");
        // The reversal is itself a payment, so it takes the next number in that series.
        var reversal = await posting.ReverseAsync(posted.VoucherId, Day.AddDays(2), "typed twice", "tester");
        Assert.Equal("PV0002", reversal.VoucherNumber);

        // Three refusals follow: a second reversal, reversing a reversal, and a reversal dated
        // before the voucher it reverses.
        Assert.Contains("already been reversed", (await Assert.ThrowsAsync<PostingException>(() => posting.ReverseAsync(posted.VoucherId, Day.AddDays(3)))).Problems[0]);
        Assert.Contains("itself a reversal", (await Assert.ThrowsAsync<PostingException>(() => posting.ReverseAsync(reversal.VoucherId, Day.AddDays(3)))).Problems[0]);
        var later = await t.PostAsync(VoucherBuilder.Payment(Day.AddDays(5), h["1101"], [(h["5101"], 10m, (string?)null)]));
        Assert.Contains("before the voucher", (await Assert.ThrowsAsync<PostingException>(() => posting.ReverseAsync(later.VoucherId, Day))).Problems[0]);

        await using var books = await t.BooksAsync(year);
        var original = await books.Vouchers.Include(v => v.Lines).SingleAsync(v => v.Id == posted.VoucherId);
        var mirror = await books.Vouchers.Include(v => v.Lines).SingleAsync(v => v.Id == reversal.VoucherId);
        Assert.Equal((VoucherStatus.Reversed, "Office rent", null), (original.Status, original.Narration, original.ReferenceNo));
        Assert.Equal((original.Id, "Reversal of PV0001 - typed twice"), (mirror.ReversalOfId, mirror.Narration));
        // Line by line, the mirror's debit equals the original's credit and its credit equals the
        // original's debit.
        Assert.Equal(original.Lines.OrderBy(l => l.LineNo).Select(l => (l.Credit, l.Debit)), mirror.Lines.OrderBy(l => l.LineNo).Select(l => (l.Debit, l.Credit)));
        Assert.Equal("Reversal: rent", mirror.Lines.Single(l => l.LineNo == 1).Narration);
        // The rent head nets to 250 − 250 + 10 = 10: the reversed payment cancels out and only the
        // later one remains.
        Assert.Equal(10m, (await Ledger.TrialBalanceAsync(books)).Rows.Single(r => r.Code == "5101").ClosingNet);

        // The books refuse a change of figures and a delete; a locked period refuses even the words.
        original.TotalAmount = 1m;
        // Changing a posted voucher's figure is refused when the context saves, not when the
        // property is set.
        Assert.Contains("cannot be changed", (await Assert.ThrowsAsync<InvalidOperationException>(() => books.SaveChangesAsync())).Message);
        // Clearing the tracker drops the refused change, so the next save tries only the delete.
        books.ChangeTracker.Clear();
        books.Remove(await books.Vouchers.SingleAsync(v => v.Id == reversal.VoucherId));
        Assert.Contains("reverse it instead", (await Assert.ThrowsAsync<InvalidOperationException>(() => books.SaveChangesAsync())).Message);
        // Locking through Day puts the original voucher, dated Day, inside the locked period.
        await t.Years.SetPostingLockAsync(year.Id, Day);
        Assert.Contains("locked period", (await Assert.ThrowsAsync<PostingException>(() => posting.UpdateWordsAsync(posted.VoucherId, "x", null))).Problems[0]);
    }

    [Fact]
    public async Task A_voucher_breaking_a_rule_is_refused_with_every_reason_and_takes_no_number()
    {
        await using var t = await TestBooks.StartAsync();
        var year = await t.YearAsync(2025);
        var h = await t.ChartAsync(year);
        // The default cost centre's id is kept after the centre is made inactive, so one request
        // below can name it.
        int centre;
        await using (var books = await t.BooksAsync(year))
        {
            var general = await books.CostCentres.SingleAsync();
            general.IsActive = false;
            await books.SaveChangesAsync();
            centre = general.Id;
        }

        (VoucherRequest Request, string Problem)[] refused =
        [
            (VoucherBuilder.Receipt(Day, h["1101"], [(h["1201"], 5m, (string?)null)]), "use a contra voucher"),
            (VoucherBuilder.Payment(Day, h["2101"], [(h["5101"], 5m, (string?)null)]), "paid from cash or a bank account"),
            (VoucherBuilder.Journal(Day, [new(h["1101"], 5m, 0m), new(h["4101"], 0m, 5m)]), "cannot touch cash or bank"),
            (VoucherBuilder.Contra(Day, h["1101"], h["1101"], 5m), "two different accounts"),
            (VoucherBuilder.Contra(Day, h["1101"], h["5101"], 5m), "is neither"),
            (VoucherBuilder.Receipt(Day, h["1101"], [(9999, 5m, (string?)null)]), "does not exist"),
            (VoucherBuilder.Receipt(new DateTime(2026, 4, 1), h["1101"], [(h["4101"], 5m, (string?)null)]), "outside the financial year"),
            (VoucherBuilder.Receipt(Day, h["1101"], [(h["4101"], 5m, (string?)null)], costCentreId: centre), "is inactive - pick another"),
            (VoucherBuilder.Journal(Day, [new(h["5101"], 5m, 0m), new(h["4101"], 0m, 4m)]), "does not balance"),
        ];
        // Each request must be refused, and its reasons must include the expected text. None of
        // them takes a number, so the valid receipt that follows still gets RV0001.
        foreach (var (request, problem) in refused)
            Assert.Contains((await Assert.ThrowsAsync<PostingException>(() => t.PostAsync(request))).Problems, p => p.Contains(problem));

        Assert.Equal("RV0001", (await t.PostAsync(VoucherBuilder.Receipt(Day, h["1101"], [(h["4101"], 5m, (string?)null)]))).VoucherNumber);
    }

    [Theory]
    [InlineData(100, 0, 0, 100, null)]
    [InlineData(-5, 0, 0, 5, "cannot be negative")]
    [InlineData(0, 0, 0, 5, "amount is zero")]
    [InlineData(5, 5, 0, 5, "not both")]
    [InlineData(1.005, 0, 0, 1.005, "two decimal places")]
    [InlineData(10000000000000, 0, 0, 10000000000000, "too large")]
    public void A_voucher_is_balanced_lines_of_one_side_each(double debit1, double credit1, double debit2, double credit2, string? problem)
    {
        // Each row builds two lines. The double-to-decimal cast keeps values such as 1.005, which
        // should be reported as having more than two decimal places, and 10000000000000, which
        // should be reported as too large.
        var problems = VoucherRules.ShapeProblems([new(1, (decimal)debit1, (decimal)credit1), new(2, (decimal)debit2, (decimal)credit2)]);
        if (problem is null) Assert.Empty(problems);
        else Assert.Contains(problems, p => p.Contains(problem));
        // A single line is refused whatever its amounts.
        Assert.Contains("at least two lines", VoucherRules.ShapeProblems([new(1, 5m, 0m)])[0]);
    }

    [Theory]
    [InlineData(100, 0, null)]
    [InlineData(100, 50, "not both")]
    [InlineData(0, 0, "Enter the amount")]
    [InlineData(-1, 0, "cannot be negative")]
    public void An_opening_balance_is_one_side_of_one_account_in_an_open_unlocked_year(double debit, double credit, string? problem)
    {
        var problems = OpeningBalanceService.Problems(new OpeningBalance { AccountHeadId = 1, Debit = (decimal)debit, Credit = (decimal)credit });
        if (problem is null) Assert.Empty(problems);
        else Assert.Contains(problems, p => p.Contains(problem));

        var year = new FiscalYearInfo { Name = "2025-26", StartDate = new(2025, 4, 1), EndDate = new(2026, 3, 31) };
        // A year that is open and has no lock raises no problem.
        Assert.Null(OpeningBalanceService.YearProblem(year));
        // A lock set through the start date already counts as locked.
        Assert.Contains("locked", OpeningBalanceService.YearProblem(new FiscalYearInfo { StartDate = year.StartDate, PostingLockedThrough = year.StartDate }));
        Assert.Contains("closed", OpeningBalanceService.YearProblem(new FiscalYearInfo { Status = FinancialYearStatus.Closed }));
    }
}
