using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Payroll;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.PointOfSaleAccounting;

/* The Point Of Sale side of the accounting bridge.

     Each posting carries a fingerprint of the document it covers, so a
     document changed since it was posted shows up as stale, and a posting
     whose document has vanished is listed for reversal. */

public partial class PosAccountingService(
    IDbContextFactory<PointOfSaleDbContext> posFactory,
    FinancialYearService years,
    IFinancialYearContext yearContext)
{
    private readonly IDbContextFactory<PointOfSaleDbContext> _pos = posFactory;
    private readonly FinancialYearService _years = years;
    private readonly IFinancialYearContext _yearContext = yearContext;

    /* A bill's receipt and a return's refund belong to the document they
       settle. */
    public static string DocumentKindOf(string kind) => kind switch
    {
        "bill-receipt" => "bill",
        "return-refund" => "return",
        _ => kind
    };

    /* The catch-up review: every document that is missing or stale, against
       what is already in the books. */
    public async Task<List<PosPendingItem>> PendingAsync(CancellationToken cancellationToken = default)
    {
        await using var pos = await _pos.CreateDbContextAsync(cancellationToken);
        var settings = await PosBooks.SettingsAsync(pos, cancellationToken);

        var desired = await PosBooks.AllEntriesAsync(pos, settings, cancellationToken);
        // Only postings still in Posted status count; a reversed posting no longer stands for its
        // document, so that document reads as not posted.
        var posted = await pos.Postings.AsNoTracking().Where(p => p.Status == PosPostingStatus.Posted).ToListAsync(cancellationToken);

        // The newest posting per document says where that document stands.
        var current = posted.GroupBy(p => (p.SourceKind, p.SourceId))
                            .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.Id).First());

        var pending = new List<PosPendingItem>();
        foreach (var entry in desired)
        {
            // Remove both finds the posting and takes it out of the map, so whatever is still in
            // the map after the loop has no matching document and is therefore a reversal
            // candidate.
            if (!current.Remove((entry.Kind, entry.SourceId), out var posting))
            {
                pending.Add(new PosPendingItem(entry.Kind, entry.SourceId, entry.Serial, entry.Date, entry.Amount, "Not posted"));
            }
            else if (posting.Fingerprint != entry.Fingerprint)
            {
                pending.Add(new PosPendingItem(entry.Kind, entry.SourceId, entry.Serial, entry.Date, entry.Amount,
                    $"Changed since voucher {posting.VoucherNumber}"));
            }
        }

        // Postings left over are stale: their documents are gone.
        pending.AddRange(current.Values.Select(p => new PosPendingItem(p.SourceKind, p.SourceId, p.SourceSerial, p.VoucherDate, p.Amount,
            $"Voucher {p.VoucherNumber} to reverse")));

        // Sorting by date then serial lists the oldest work first, mixing missing, changed and
        // to-reverse rows in one timeline.
        return [.. pending.OrderBy(p => p.Date).ThenBy(p => p.Serial)];
    }

    /* Brings every pending document into the books, one document at a time. */
    public async Task<PosSyncResult> PostPendingAsync(string? userName = null, CancellationToken cancellationToken = default)
    {
        var total = new PosSyncResult();
        // Pending rows are grouped by the document that owns them, so a bill and its receipt (both
        // mapping to "bill") are synced once, not once per row; the duplicate is removed by
        // Distinct.
        var documents = (await PendingAsync(cancellationToken)).Select(p => (p.DocumentKind, p.SourceId)).Distinct().ToList();
        foreach (var (kind, id) in documents)
        {
            // Each document is passed to SyncAsync with its own outcome folded into the total; a
            // failure on one document is left to SyncAsync to report rather than stopping the loop
            // here.
            total.Add(await SyncAsync(kind, id, userName, true, cancellationToken));
        }
        return total;
    }

    public async Task<List<PosPosting>> PostingsAsync(int max = 500, CancellationToken cancellationToken = default)
    {
        await using var pos = await _pos.CreateDbContextAsync(cancellationToken);
        return await pos.Postings.AsNoTracking().OrderByDescending(p => p.Id).Take(max).ToListAsync(cancellationToken);
    }

    /* Posts one document's voucher, in the year the document lies in. Account
       heads the year does not have yet are recreated from their default
       names, each one listed under what was created. */
    private async Task<PosPosting> PostAsync(PointOfSaleDbContext pos, PosEntry entry, PosSettings settings,
        IReadOnlyList<FinancialYear> allYears, string? userName, List<string> created, CancellationToken cancellationToken)
    {
        var what = $"{PosBooks.KindLabel(entry.Kind)} {entry.Serial}";
        // The year is chosen by the document's own date, not the current year, so a late posting
        // of an old sale lands in the books it belongs to.
        var year = allYears.FirstOrDefault(y => y.Contains(entry.Date))
                   ?? throw new PosPostingException($"{what}: no financial year contains {entry.Date:dd-MMM-yyyy}. Create it under Administration > Financial Years.");

        await using var acct = await _yearContext.CreateDbContextForAsync(year, cancellationToken);
        acct.UserNameProvider = () => userName;
        // SingleOrDefault expects a year's books to hold at most one year record; a second one
        // throws rather than picking either.
        var books = await acct.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken)
                    ?? throw new PosPostingException($"{what}: the books for {year.Name} have no year record.");

        if (!books.IsOpen)
        {
            throw new PosPostingException($"{what}: the financial year {books.Name} is closed. A Super Admin can reopen it under Administration > Financial Years.");
        }

        var dateProblem = VoucherRules.DateProblem(entry.Date, books);
        if (dateProblem is not null)
        {
            throw new PosPostingException($"{what}: {dateProblem}");
        }

        // The document's voucher already sits in these books though Point Of
        // Sale has no record of it: refuse before a second voucher doubles the
        // amounts.
        var existing = await acct.Vouchers.AsNoTracking()
            .Where(v => v.Source == VoucherSource.PointOfSale && v.SourceRef == entry.SourceRef
                        && v.Status == VoucherStatus.Posted && v.ReversalOfId == null)
            .Select(v => v.SerialNumber).FirstOrDefaultAsync(cancellationToken);
        if (existing is not null)
        {
            throw new PosPostingException($"{what}: voucher {existing} in the books for {year.Name} already carries it, but Point Of Sale has no record of that voucher - nothing was posted again. Reverse it under Accounting if it is stale.");
        }

        var roles = RoleTypes(settings);
        var lines = new List<(AccountHead House, PosEntryLine Line)>();
        foreach (var line in entry.Lines)
        {
            // Heads are resolved one line at a time in order, so a head missing from the year is
            // created at its first use and found by later lines of the same document.
            lines.Add((await ResolveHeadAsync(acct, line.HeadCode.Trim(), roles, what, year, created, cancellationToken), line));
        }

        VoucherRequest request;
        if (entry.CashBankMode is { } mode)
        {
            var bank = await CashBankAsync(acct, settings, mode, what, year, cancellationToken);
            // A receipt takes each line's credit and a payment each line's debit; the cash or bank
            // account supplies the balancing side, so lines carry one amount only.
            request = entry.IsReceipt
                ? VoucherBuilder.Receipt(entry.Date, bank.Id, [.. lines.Select(l => (Head: l.House.Id, Amount: l.Line.Credit, Remarks: Trim(l.Line.Text, 200)))],
                    entry.Narration, entry.Serial)
                : VoucherBuilder.Payment(entry.Date, bank.Id, [.. lines.Select(l => (Head: l.House.Id, Amount: l.Line.Debit, Remarks: Trim(l.Line.Text, 200)))],
                    entry.Narration, entry.Serial);
        }
        else
        {
            request = VoucherBuilder.Journal(entry.Date, [.. lines.Select(l =>
                new VoucherLineRequest(l.House.Id, l.Line.Debit, l.Line.Credit, Trim(l.Line.Text, 200)))],
                entry.Narration, entry.Serial);
        }

        PostingResult posted;
        try
        {
            // The voucher is tagged with the PosDesk source and the document's reference, which is
            // what the duplicate check above looks for on the next attempt.
            posted = await new PostingService(new FixedYearDbContextFactory(_yearContext, year, userName)).PostAsync(
                request with { Source = VoucherSource.PointOfSale, SourceRef = entry.SourceRef }, userName, cancellationToken);
        }
        catch (PostingException e)
        {
            throw new PosPostingException($"{what}: Accounting refused the voucher - {e.Message}");
        }

        // Amount is the total the posting service reports, not the entry's own amount, so the
        // record matches the voucher as it was booked.
        var record = new PosPosting
        {
            SourceKind = entry.Kind,
            SourceId = entry.SourceId,
            SourceSerial = entry.Serial,
            YearName = year.Name,
            VoucherId = posted.VoucherId,
            VoucherNumber = posted.VoucherNumber,
            VoucherDate = entry.Date,
            Amount = posted.Total,
            Fingerprint = entry.Fingerprint,
            Status = PosPostingStatus.Posted,
            PostedUtc = DateTime.UtcNow,
            PostedBy = userName
        };

        // The record is saved only after the voucher is posted; the two live in different
        // databases, so a failure between them leaves a voucher with no record, which the
        // duplicate check later catches.
        pos.Postings.Add(record);
        try
        {
            await pos.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException db)
        {
            // The voucher exists in the books but the record of it did not
            // persist: say plainly that a retry would create a second one.
            throw new PosPostingException($"{what}: voucher {posted.VoucherNumber} was posted in Accounting but could not be recorded in Point Of Sale ({db.GetBaseException().Message}). Do not post again - check it under Accounting.");
        }
        return record;
    }

    /* Reverses a posted voucher in its own year. A voucher whose year was since
       deleted cannot be reversed: refuse, naming it, so the books are not left
       silently out of step with what Point Of Sale believes. */
    private async Task ReverseAsync(PointOfSaleDbContext pos, PosPosting record, IReadOnlyList<FinancialYear> allYears, string reason, string? userName, CancellationToken cancellationToken)
    {
        // The year is found by stored name, case-insensitively, because the posting keeps the
        // year's name rather than its id.
        var year = allYears.FirstOrDefault(y => string.Equals(y.Name, record.YearName, StringComparison.OrdinalIgnoreCase))
                   ?? throw new PosPostingException($"The financial year {record.YearName} of voucher {record.VoucherNumber} no longer exists.");

        PostingResult reversal;
        try
        {
            // The reversal is dated with the original voucher's date, so it falls in the same year
            // as the voucher it cancels; the narration is cut to 500 characters.
            reversal = await new PostingService(new FixedYearDbContextFactory(_yearContext, year, userName))
                .ReverseAsync(record.VoucherId, record.VoucherDate, Trim($"{PosBooks.KindLabel(record.SourceKind)} {record.SourceSerial}: {reason}", 500), userName, cancellationToken);
        }
        catch (PostingException e)
        {
            throw new PosPostingException($"{PosBooks.KindLabel(record.SourceKind)} {record.SourceSerial}: Accounting refused to reverse voucher {record.VoucherNumber} - {e.Message}");
        }

        // The record is updated only after the reversal succeeds; a refusal above leaves it Posted
        // so the document stays listed.
        record.Status = PosPostingStatus.Reversed;
        record.ReversalVoucherNumber = reversal.VoucherNumber;
        await pos.SaveChangesAsync(cancellationToken);
    }

    /* The voucher may already have been reversed from Accounting's own
       screens. The books are the authority: if the voucher is reversed there,
       the record catches up, rather than a second reversal being stacked on
       it. */
    private async Task<bool> ReversedInBooksAsync(PosPosting record, IReadOnlyList<FinancialYear> allYears, CancellationToken cancellationToken)
    {
        // Unlike ReverseAsync, a missing year here is not an error: it answers "not reversed in
        // the books" and lets ReverseAsync raise the error.
        var year = allYears.FirstOrDefault(y => string.Equals(y.Name, record.YearName, StringComparison.OrdinalIgnoreCase));
        if (year is null)
        {
            return false;
        }

        await using var acct = await _yearContext.CreateDbContextForAsync(year, cancellationToken);
        var voucher = await acct.Vouchers.AsNoTracking().FirstOrDefaultAsync(v => v.Id == record.VoucherId, cancellationToken);
        if (voucher is null || voucher.Status != VoucherStatus.Reversed)
        {
            return false;
        }

        // The record is changed on a tracked entity without saving; the caller's SaveChanges
        // persists it.
        record.Status = PosPostingStatus.Reversed;
        // The reversal's serial may be absent from this year, in which case the reversal number is
        // left null.
        record.ReversalVoucherNumber = await acct.Vouchers.AsNoTracking()
            .Where(v => v.ReversalOfId == voucher.Id).Select(v => v.SerialNumber).FirstOrDefaultAsync(cancellationToken);
        return true;
    }

    /* The type a configured code must have, checked when the head has to be
       recreated from its name. */
    private static Dictionary<string, AccountType> RoleTypes(PosSettings s)
    {
        var roles = new Dictionary<string, AccountType>(StringComparer.OrdinalIgnoreCase);
        // Codes are trimmed and compared case-insensitively; if two settings share a code, the
        // later Set wins, so its type is the one used.
        void Set(string code, AccountType type) => roles[code.Trim()] = type;

        Set(s.SalesHeadCode, AccountType.Income);
        // A sales return is kept under Income, the same type as sales, rather than Expense.
        Set(s.SalesReturnHeadCode, AccountType.Income);
        Set(s.OtherChargesHeadCode, AccountType.Income);
        Set(s.PurchasesHeadCode, AccountType.Expense);
        Set(s.StockLossHeadCode, AccountType.Expense);
        // Round-off is typed Expense even though the adjustment can go either way.
        Set(s.RoundOffHeadCode, AccountType.Expense);
        Set(s.ReceivableHeadCode, AccountType.Asset);
        Set(s.InputCgstHeadCode, AccountType.Asset);
        Set(s.InputSgstHeadCode, AccountType.Asset);
        Set(s.InputIgstHeadCode, AccountType.Asset);
        Set(s.PayableHeadCode, AccountType.Liability);
        Set(s.StaffRecoveryHeadCode, AccountType.Liability);
        Set(s.OutputCgstHeadCode, AccountType.Liability);
        Set(s.OutputSgstHeadCode, AccountType.Liability);
        Set(s.OutputIgstHeadCode, AccountType.Liability);
        return roles;
    }

    /* An account a year's books lack is recreated from its default name and
       role type; a cash, bank or inactive account is refused. */
    private static async Task<AccountHead> ResolveHeadAsync(AccountingDbContext acct, string code,
        Dictionary<string, AccountType> roles, string what, FinancialYear year, List<string> created, CancellationToken cancellationToken)
    {
        var head = await acct.AccountHeads.Include(h => h.Group).FirstOrDefaultAsync(h => h.Code == code, cancellationToken);
        if (head is null)
        {
            var name = PosSettings.DefaultNameFor(code);
            // A head is only recreated when both a default name and a role type are known for the
            // code; any other code must already exist in the year's books.
            if (name is null || !roles.TryGetValue(code, out var type))
            {
                throw new PosPostingException($"{what}: the account {code} (POS Settings) does not exist in the books for {year.Name}.");
            }

            try
            {
                // The last argument is true only for code "5401", passing a flag that only that
                // head gets when created.
                head = (await ChartOfAccounts.EnsureHeadAsync(acct, code, name, type, cancellationToken, code == PosSettings.DefaultPurchasesCode)).Item1;
            }
            catch (InvalidOperationException e)
            {
                throw new PosPostingException($"{what}: {e.Message}");
            }
            // Each created head is listed as code, name and type label so the caller can report
            // what was added to the books.
            created.Add($"{head.Code} - {head.Name} ({AccountTypes.Label(type)})");
        }

        // The checks apply to found and newly created heads alike; cash and bank accounts are
        // refused here because they belong on the receipt or payment side only.
        if (head.CashBankKind != CashBankKind.None)
        {
            throw new PosPostingException($"{what}: the account {head.Display} is a cash or bank account - choose a ledger account under POS Settings.");
        }
        if (!head.IsActive)
        {
            throw new PosPostingException($"{what}: the account {head.Display} is inactive - reactivate it or choose another under POS Settings.");
        }
        return head;
    }

    /* The cash account of the sale's mode: the configured one where set; else
       the year's single active bank account. */
    private static async Task<AccountHead> CashBankAsync(AccountingDbContext acct, PosSettings settings, PaymentMode mode, string what, FinancialYear year, CancellationToken cancellationToken)
    {
        // Cash always uses a configured code; only a non-cash mode with no bank code set falls
        // back to searching the books.
        var code = mode == PaymentMode.Cash ? settings.CashHeadCode.Trim() : settings.BankHeadCode?.Trim();
        AccountHead head;
        if (string.IsNullOrEmpty(code))
        {
            var candidates = await acct.AccountHeads.Where(h => h.CashBankKind == CashBankKind.Bank && h.IsActive).ToListAsync(cancellationToken);
            // The fallback needs exactly one active bank account; with none or several it refuses
            // rather than guessing.
            if (candidates.Count != 1)
            {
                throw new PosPostingException(candidates.Count == 0
                    ? $"{what}: the books for {year.Name} have no bank account for {PosTotals.Label(mode)} - add one under Accounting > Bank Accounts."
                    : $"{what}: choose the bank account for {PosTotals.Label(mode)} under POS Settings (the books for {year.Name} have {candidates.Count}).");
            }
            head = candidates[0];
        }
        else
        {
            head = await acct.AccountHeads.FirstOrDefaultAsync(h => h.Code == code, cancellationToken)
                    ?? throw new PosPostingException($"{what}: the {(mode == PaymentMode.Cash ? "cash" : "bank")} account {code} (POS Settings) does not exist in the books for {year.Name}.");
        }

        // The configured account must be a cash or bank kind, the opposite of the ledger-line rule
        // in ResolveHeadAsync.
        if (head.CashBankKind == CashBankKind.None)
        {
            throw new PosPostingException($"{what}: the account {head.Display} is not a cash or bank account - change it under POS Settings.");
        }
        if (!head.IsActive)
        {
            throw new PosPostingException($"{what}: the account {head.Display} is inactive.");
        }
        return head;
    }

    /// <summary>
    /// Cuts text to at most max characters, e.g. 250 characters with max 200 keeps the first 200;
    /// shorter text is returned as is.
    /// </summary>
    private static string Trim(string text, int max) => text.Length <= max ? text : text[..max];

    private sealed class PosPostingException : Exception
    {
        public PosPostingException(string message) : base(message) { }
    }
}
