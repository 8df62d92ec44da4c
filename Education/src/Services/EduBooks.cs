using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Services;

/// <summary>The posting of the school's documents to the registers. The
/// school's whole meaning of money comes from these, one route per document,
/// kept in one place so the register list and the register page can never
/// drift.</summary>
public static class EduBooks
{
    /// <summary>The label of a document kind, for the Kind column of a book
    /// and the summary above it.</summary>
    public static string KindLabel(string kind) => kind switch
    {
        "fee-invoice" => "Fee invoice",
        "fee-receipt" => "Fee receipt",
        "deposit" => "Caution deposit",
        "deposit-refund" => "Deposit refund",
        "library-fine" => "Library fine",
        _ => "Deposit kept",   // the deposit-dues part of a refund
    };

    /// <summary>A document while it is being viewed by itself: a deposit
    /// refund sits in two of a register's books, so viewing the register by
    /// that document also views the rest of it, so the person sees the
    /// deposit going down in the one and the income coming up in the other.
    /// Any other document lies in one book only.</summary>
    public static string[] KindsOf(string documentKind) =>
        documentKind == "deposit-refund"
            ? ["deposit-refund", "deposit-dues"]
            : [documentKind];

    /// <summary>The entries of an invoice for a POSTED invoice. A cancelled
    /// invoice, or one whose concession wiped it out, gives none.</summary>
    public static List<EduEntry> EntriesOf(FeeInvoice invoice, EduSettings s,
        string? studentName = null)
    {
        // A cancelled invoice, or one with nothing left to collect, posts nothing, so it never
        // shows as a zero entry in any book.
        if (invoice.Status == InvoiceStatus.Cancelled
            || invoice.NetAmount <= 0m)
            return [];
        // The name passed in wins over the loaded student, so callers that already know it need
        // not include the Student row.
        var who = studentName ?? invoice.Student?.Name ?? "student";
        // The fee income is the gross fees less the concession; for example 5000 billed with 500
        // concession credits 4500.
        var fees = invoice.TotalAmount - invoice.ConcessionAmount;
        // Only the unwaived part of the late fee is income; a fine of 200 with 50 waived credits
        // 150.
        var fine = invoice.FineAmount - invoice.FineWaived;
        List<EduEntryLine> lines =
        [
            new(s.ReceivableHeadCode, invoice.NetAmount, 0,
                $"Invoice {invoice.SerialNumber} - {who}"),
            new(s.FeeIncomeHeadCode, 0, fees, $"Fees {invoice.SerialNumber}")
        ];
        // A fully waived or absent late fee adds no line.
        if (fine > 0m)
            lines.Add(new(s.FineIncomeHeadCode, 0, fine, $"Late fee {invoice.SerialNumber}"));
        // A zero line would only clutter the book, so any line with neither debit nor credit is
        // dropped, such as the fees line when the concession equals the fees.
        lines.RemoveAll(l => l.Debit == 0 && l.Credit == 0);
        return
        [
            new("fee-invoice", invoice.Id, invoice.SerialNumber,
                invoice.InvoiceDate.Date,
                $"Fee invoice {invoice.SerialNumber} - {who}", null, false,
                lines, invoice.NetAmount)
        ];
    }

    /// <summary>The entries of a receipt for a POSTED receipt. A receipt paid
    /// out of the deposit does not bring money in: it moves the deposit to
    /// the fees, so the two accounts show where it went.</summary>
    public static List<EduEntry> EntriesOf(FeeReceipt receipt, EduSettings s,
        string? studentName = null)
    {
        // A cancelled or zero receipt reaches no book.
        if (receipt.IsCancelled || receipt.Amount <= 0m)
            return [];
        var who = studentName ?? receipt.Student?.Name ?? "student";
        var narration = $"Fee receipt {receipt.SerialNumber} - {who}";
        // A deposit-paid receipt brings no cash in, so it has no payment mode and is flagged
        // false; it debits the deposit and credits the receivable by the same amount so both heads
        // show the move.
        return receipt.PaymentMode == PayMode.Deposit
            ?
            [
                new("fee-receipt", receipt.Id, receipt.SerialNumber,
                    receipt.ReceiptDate.Date, $"{narration} (from the caution deposit)", null,
                    false, [new(s.DepositHeadCode, receipt.Amount, 0, narration),
                        new(s.ReceivableHeadCode, 0, receipt.Amount, narration)],
                    receipt.Amount)
            ]
            :
            [
                new("fee-receipt", receipt.Id, receipt.SerialNumber,
                    receipt.ReceiptDate.Date,
                    $"{narration} ({FeeRules.Label(receipt.PaymentMode)})",
                    receipt.PaymentMode, true,
                    [new(s.ReceivableHeadCode, 0, receipt.Amount, narration)],
                    receipt.Amount)
            ];
    }

    /// <summary>The entries of a caution deposit.</summary>
    public static List<EduEntry> EntriesOf(CautionDeposit deposit, EduSettings s,
        string? studentName = null)
    {
        // The serial and name go into every narration so each line can be traced back to its
        // document from any book.
        var who = studentName ?? deposit.Student?.Name ?? "student";
        var narration = $"Caution deposit {deposit.SerialNumber} - {who}";
        return deposit.Amount <= 0m
            ? []
            :
            [
                new("deposit", deposit.Id, deposit.SerialNumber,
                    deposit.DepositDate.Date,
                    $"{narration} ({FeeRules.Label(deposit.PaymentMode)})",
                    deposit.PaymentMode, true,
                    [new(s.DepositHeadCode, 0, deposit.Amount, narration)],
                    deposit.Amount)
            ];
    }

    /// <summary>The entries of a deposit refund: one book's part is the money
    /// given back, the other's is what was kept.</summary>
    public static List<EduEntry> EntriesOf(DepositRefund refund, EduSettings s,
        string? studentName = null)
    {
        var who = studentName ?? refund.Student?.Name ?? "student";
        var narration = $"Deposit refund {refund.SerialNumber} - {who}";
        List<EduEntry> entries = [];
        // The refund part and the kept part are built separately, so a refund of zero still posts
        // what was kept, and a refund with no deduction posts one entry only.
        if (refund.RefundAmount > 0m)
            entries.Add(new("deposit-refund", refund.Id, refund.SerialNumber,
                refund.RefundDate.Date, $"{narration} ({FeeRules.Label(refund.PaymentMode)})",
                refund.PaymentMode, false,
                [new(s.DepositHeadCode, refund.RefundAmount, 0, narration)],
                refund.RefundAmount));
        // What was kept moves from the deposit to fine income, with no cash, under the kind
        // "deposit-dues" and the refund's own id and serial, which KindsOf relies on.
        if (refund.OtherDeduction > 0m)
        {
            // The deduction reason is carried into the narration so the kept amount explains
            // itself in both books.
            var dues = $"Kept from the deposit, {refund.SerialNumber} - {who}: {refund.DeductionReason}";
            entries.Add(new("deposit-dues", refund.Id, refund.SerialNumber,
                refund.RefundDate.Date, dues, null, false,
                [new(s.DepositHeadCode, refund.OtherDeduction, 0, dues),
                    new(s.FineIncomeHeadCode, 0, refund.OtherDeduction, dues)],
                refund.OtherDeduction));
        }
        return entries;
    }

    /// <summary>The entries of a book issue's paid fine. There is no
    /// receivable here: a fine that was never charged to the student's account
    /// is income received. A deposit paid fine moves the deposit to the fine
    /// income instead: the books already hold that money as the deposit's.</summary>
    public static List<EduEntry> EntriesOf(BookIssue issue, EduSettings s,
        string? studentName = null)
    {
        // Only a fine that was paid, not waived, above zero, and has both a paid date and a
        // payment mode reaches the books; any one missing gives no entry.
        if (!issue.FinePaid || issue.FineWaived || issue.FineAmount <= 0m
            || issue.FinePaidOn is not { } paidOn || issue.FinePayMode is not { } mode)
            return [];
        var who = studentName ?? issue.Student?.Name ?? "student";
        var narration = $"Library fine {issue.SerialNumber} - {who}";
        // A deposit-paid fine debits the deposit and credits fine income, with no cash; any other
        // mode is cash in straight to fine income, since no receivable was ever raised for it.
        return mode == PayMode.Deposit
            ?
            [
                new("library-fine", issue.Id, issue.SerialNumber,
                    paidOn.Date, $"{narration} (from the caution deposit)", null,
                    false, [new(s.DepositHeadCode, issue.FineAmount, 0, narration),
                        new(s.FineIncomeHeadCode, 0, issue.FineAmount, narration)],
                    issue.FineAmount)
            ]
            :
            [
                new("library-fine", issue.Id, issue.SerialNumber,
                    paidOn.Date,
                    $"{narration} ({FeeRules.Label(mode)})",
                    mode, true,
                    [new(s.FineIncomeHeadCode, 0, issue.FineAmount, narration)],
                    issue.FineAmount)
            ];
    }

    /// <summary>The entries of one document, found by its kind and id: the
    /// single code path for the register list, the account statement and the
    /// day book, so none of them can drift from the rest. Empty when there is
    /// nothing that should have reached the books.</summary>
    public static async Task<List<EduEntry>> EntriesAsync(EducationDbContext context,
        string documentKind, int id, EduSettings s,
        CancellationToken cancellationToken = default)
    {
        // The kind strings here must match those that the EntriesOf overloads stamp on their
        // entries.
        switch (documentKind)
        {
            case "fee-invoice":
                // Loaded without tracking because the rows are only read to build entries; the
                // student is included for the narration.
                var invoice = await context.FeeInvoices.AsNoTracking()
                    .Include(i => i.Student).FirstOrDefaultAsync(i => i.Id == id,
                        cancellationToken);
                return invoice == null ? [] : EntriesOf(invoice, s);
            case "fee-receipt":
                var receipt = await context.FeeReceipts.AsNoTracking()
                    .Include(r => r.Student).FirstOrDefaultAsync(r => r.Id == id,
                        cancellationToken);
                return receipt == null ? [] : EntriesOf(receipt, s);
            case "deposit":
                var deposit = await context.CautionDeposits.AsNoTracking()
                    .Include(d => d.Student).FirstOrDefaultAsync(d => d.Id == id,
                        cancellationToken);
                return deposit == null ? [] : EntriesOf(deposit, s);
            case "deposit-refund":
                var refund = await context.DepositRefunds.AsNoTracking()
                    .Include(r => r.Student).FirstOrDefaultAsync(r => r.Id == id,
                        cancellationToken);
                return refund == null ? [] : EntriesOf(refund, s);
            case "library-fine":
                var issue = await context.BookIssues.AsNoTracking()
                    .Include(b => b.Student).FirstOrDefaultAsync(b => b.Id == id,
                        cancellationToken);
                return issue == null ? [] : EntriesOf(issue, s);
            // An unknown kind, including "deposit-dues", gives no entries rather than an error.
            default:
                return [];
        }
    }

    /// <summary>Every entry of every document, built from the source rows so
    /// it can never drift from the vouchers. There is no stored ledger to
    /// rebuild.</summary>
    public static async Task<List<EduEntry>> AllEntriesAsync(EducationDbContext context,
        EduSettings s, CancellationToken cancellationToken = default)
    {
        var entries = new List<EduEntry>();
        var invoices = await context.FeeInvoices.AsNoTracking().Include(i => i.Student)
            .ToListAsync(cancellationToken);
        // Each document type is loaded whole and the EntriesOf overloads decide what posts, so the
        // list and the single-document view follow the same rules.
        entries.AddRange(invoices.SelectMany(i => EntriesOf(i, s)));
        var receipts = await context.FeeReceipts.AsNoTracking().Include(r => r.Student)
            .ToListAsync(cancellationToken);
        entries.AddRange(receipts.SelectMany(r => EntriesOf(r, s)));
        var deposits = await context.CautionDeposits.AsNoTracking().Include(d => d.Student)
            .ToListAsync(cancellationToken);
        entries.AddRange(deposits.SelectMany(d => EntriesOf(d, s)));
        var refunds = await context.DepositRefunds.AsNoTracking().Include(r => r.Student)
            .ToListAsync(cancellationToken);
        entries.AddRange(refunds.SelectMany(r => EntriesOf(r, s)));
        // Unpaid issues are filtered in the query to avoid loading every book issue; EntriesOf
        // still checks the waiver, amount and mode.
        var issues = await context.BookIssues.AsNoTracking().Include(b => b.Student)
            .Where(b => b.FinePaid && b.FinePaidOn != null)
            .ToListAsync(cancellationToken);
        entries.AddRange(issues.SelectMany(b => EntriesOf(b, s)));
        // Sorting by date, then serial, then kind gives a stable order, and keeps a refund's two
        // entries together.
        return entries.OrderBy(e => e.Date).ThenBy(e => e.Serial).ThenBy(e => e.Kind)
            .ToList();
    }
}
