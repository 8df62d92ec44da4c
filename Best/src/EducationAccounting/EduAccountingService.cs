/*
 * Compares the entries Education wants in the books with its own records of posted vouchers, and
 * turns the difference into Accounting vouchers or reversals. PendingAsync works out that
 * difference. PostPendingAsync walks it and hands each distinct document to SyncAsync. PostAsync
 * and ReverseAsync do the work for one voucher against the books of the financial year it belongs
 * to, opening a separate Accounting context for that year. The Education record is written only
 * after Accounting has accepted the voucher.
 */
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Payroll;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.EducationAccounting;

/// <summary>Posts Education money documents into the books as Accounting vouchers: one financial
/// year per voucher (by its date); a stored fingerprint tells whether a posted voucher is out of date.
/// The books' user is passed explicitly.</summary>
public partial class EduAccountingService
{
    /// <summary>
    /// Each call opens and disposes its own Education context, so no context is shared between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<EducationDbContext> _eduFactory;
    private readonly FinancialYearService _years;
    /// <summary>
    /// Opens the Accounting context for a chosen financial year; each year's books are reached only
    /// through this.
    /// </summary>
    private readonly IFinancialYearContext _yearContext;
    public EduAccountingService(IDbContextFactory<EducationDbContext> eduFactory, FinancialYearService years,
        IFinancialYearContext yearContext)
    {
        _eduFactory = eduFactory;
        _years = years;
        _yearContext = yearContext;
    }

    /// <summary>The document kind a voucher is posted under: deposit dues are posted as a deposit refund.</summary>
    public static string DocumentKindOf(string kind) => kind == "deposit-dues" ? "deposit-refund" : kind;

    /// <summary>Every document still <b>pending</b> a voucher - never posted, changed since it
    /// was posted, or with one to reverse - across all years, in document order. Read without
    /// writing anything.</summary>
    public async Task<List<EduPendingItem>> PendingAsync(CancellationToken cancellationToken = default)
    {
        await using var edu = await _eduFactory.CreateDbContextAsync(cancellationToken);
        EduSettings settings = await FeeRules.SettingsAsync(edu, cancellationToken);
        List<EduEntry> desired = await EduBooks.AllEntriesAsync(edu, settings, cancellationToken);
        // Only live postings count; a posting already marked Reversed is treated as absent, so its
        // document comes back as "Not posted".
        List<EduPosting> live = await edu.Postings.AsNoTracking().Where(p => p.Status == EduPostingStatus.Posted).ToListAsync(cancellationToken);
        // When a document has several live postings, the one with the highest Id is compared and
        // the rest are ignored. For example, postings 12 and 17 for the same fee document leave
        // 17.
        Dictionary<(string Kind, int Id), EduPosting> posted = live.GroupBy(p => (p.SourceKind, p.SourceId)).ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.Id).First());
        var pending = new List<EduPendingItem>();
        foreach (EduEntry entry in desired)
        {
            // Remove takes each matched posting out of the dictionary, so whatever is left after
            // the loop has no desired entry behind it.
            if (!posted.Remove((entry.Kind, entry.SourceId), out EduPosting? p))
            {
                pending.Add(new EduPendingItem(entry.Kind, entry.SourceId, entry.Serial, entry.Date, entry.Amount,
                    "Not posted"));
                continue;
            }
            // A matching fingerprint means the voucher is up to date, and nothing is added for
            // that entry.
            if (p.Fingerprint != entry.Fingerprint)
                pending.Add(new EduPendingItem(entry.Kind, entry.SourceId, entry.Serial, entry.Date, entry.Amount,
                    "Changed since voucher " + p.VoucherNumber));
        }
        // Leftover postings belong to documents that no longer yield an entry, so their vouchers
        // are listed for reversal using the stored voucher date and amount.
        pending.AddRange(posted.Values.Select(p => new EduPendingItem(p.SourceKind, p.SourceId, p.SourceSerial,
            p.VoucherDate, p.Amount, "Voucher " + p.VoucherNumber + " to reverse")));
        // Reversal items sort by their voucher date, all other items by the entry date, with the
        // serial breaking ties.
        return pending.OrderBy(p => p.Date).ThenBy(p => p.Serial).ToList();
    }

    /// <summary>The whole unposted/changed lot in one run - each pending document is posted once,
    /// the same action as posting it on its own.</summary>
    public async Task<EduSyncResult> PostPendingAsync(string? userName = null, CancellationToken cancellationToken = default)
    {
        var total = new EduSyncResult();
        // Distinct makes sure each (kind, id) pair is synced once, even if it appears in several
        // pending items.
        List<(string Kind, int Id)> documents = (await PendingAsync(cancellationToken))
            .Select(p => (p.DocumentKind, p.SourceId)).Distinct().ToList();
        foreach (var (kind, id) in documents)
            total.Add(await SyncAsync(kind, id, userName, true, cancellationToken));
        return total;
    }

    /// <summary>Entries made in the Accounting books for the Education documents.</summary>
    public async Task<List<EduPosting>> PostingsAsync(int max = 500, CancellationToken cancellationToken = default)
    {
        await using var edu = await _eduFactory.CreateDbContextAsync(cancellationToken);
        // Newest records come first, capped at max rows (500 by default).
        return await edu.Postings.AsNoTracking().OrderByDescending(p => p.Id).Take(max).ToListAsync(cancellationToken);
    }

    private async Task<EduPosting> PostAsync(EducationDbContext edu, EduEntry entry, EduSettings settings,
        IReadOnlyList<FinancialYear> allYears, string? userName, List<string> created, CancellationToken cancellationToken)
    {
        string what = EduBooks.KindLabel(entry.Kind) + " " + entry.Serial;
        // The year is chosen by the entry's date; if more than one year contains it, the first in
        // list order wins.
        FinancialYear year = allYears.FirstOrDefault(y => y.Contains(entry.Date))
            ?? throw new EduPostingException($"{what}: no financial year contains {entry.Date:dd-MMM-yyyy}. Create it under Administration > Financial Years.");
        await using AccountingDbContext acct = await _yearContext.CreateDbContextForAsync(year, cancellationToken);
        // The Accounting context reports the user passed in for its writes, not any ambient user.
        acct.UserNameProvider = () => userName;

        // SingleOrDefault expects at most one year record in the year's books; a second row makes
        // it throw instead of picking one.
        FiscalYearInfo ledgerYear = await acct.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken)
            ?? throw new EduPostingException(what + ": the books for " + year.Name + " have no year record.");
        if (!ledgerYear.IsOpen)
            throw new EduPostingException(what + ": the financial year " + ledgerYear.Name + " is closed. A Super Admin can reopen it under Administration > Financial Years.");
        string? dateProblem = VoucherRules.DateProblem(entry.Date, ledgerYear);
        if (dateProblem is not null)
            throw new EduPostingException(what + ": " + dateProblem);
        // Guards against double posting. A live (posted, not itself a reversal) imported voucher
        // with this SourceRef means Accounting already holds the document while Education has no
        // live record of it.
        string? existing = await acct.Vouchers.AsNoTracking().Where(v => v.Source == VoucherSource.Import
                && v.SourceRef == entry.SourceRef && v.Status == VoucherStatus.Posted && v.ReversalOfId == null)
            .Select(v => v.SerialNumber).FirstOrDefaultAsync(cancellationToken);
        if (existing is not null)
            throw new EduPostingException($"{what}: voucher {existing} in the books for {year.Name} already carries it, but Education has no record of that voucher - nothing was posted again. Reverse it under Accounting if it is stale.");

        // Maps each configured head code to the account type used when a missing head has to be
        // created.
        Dictionary<string, AccountType> roles = RoleTypes(settings);
        var lines = new List<(AccountHead Head, EduEntryLine Line)>();
        // Codes are trimmed before lookup, and the lines are resolved in entry order.
        foreach (EduEntryLine line in entry.Lines)
            lines.Add((await ResolveHeadAsync(acct, line.HeadCode.Trim(), roles, what, year, created, cancellationToken), line));

        VoucherRequest request;
        // Receipts and payments put the cash or bank head on one side and the ledger lines on the
        // other. Any entry without a pay mode becomes a journal carrying both debit and credit on
        // every line.
        if (entry.CashBankMode is PayMode mode)
        {
            AccountHead cashBank = await CashBankAsync(acct, settings, mode, what, year, cancellationToken);
            // A receipt takes only each line's Credit and a payment only its Debit; the other
            // column is not passed on.
            request = entry.IsReceipt
                ? VoucherBuilder.Receipt(entry.Date, cashBank.Id,
                    lines.Select(l => (l.Head.Id, l.Line.Credit, Trim(l.Line.Text, 200))),
                    entry.Narration, entry.Serial)
                : VoucherBuilder.Payment(entry.Date, cashBank.Id,
                    lines.Select(l => (l.Head.Id, l.Line.Debit, Trim(l.Line.Text, 200))),
                    entry.Narration, entry.Serial);
        }
        else
            request = VoucherBuilder.Journal(entry.Date,
                lines.Select(l => new VoucherLineRequest(l.Head.Id, l.Line.Debit, l.Line.Credit,
                    Trim(l.Line.Text, 200))),
                entry.Narration, entry.Serial);

        PostingResult posted;
        try
        {
            // The fixed-year factory makes PostingService write into the chosen year's books.
            // Source and SourceRef are set so that the guard above finds this voucher on any later
            // attempt.
            posted = await new PostingService(new FixedYearDbContextFactory(_yearContext, year, userName))
                .PostAsync(request with { Source = VoucherSource.Import, SourceRef = entry.SourceRef }, userName, cancellationToken);
        }
        catch (PostingException accountingPostingException)
        {
            // Accounting's refusal is rewrapped so the message names the Education document.
            throw new EduPostingException(what + ": Accounting refused the voucher - " + accountingPostingException.Message);
        }

        // Amount is the total that Accounting posted, not entry.Amount. The fingerprint is kept
        // for PendingAsync to compare against later.
        var record = new EduPosting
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
            Status = EduPostingStatus.Posted,
            PostedUtc = DateTime.UtcNow,
            PostedBy = userName,
        };
        edu.Postings.Add(record);
        try { await edu.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException recordException)
        {
            // The voucher now exists without a record. A later pending pass would list the
            // document as "Not posted", and the SourceRef guard would then stop a second voucher.
            throw new EduPostingException($"{what}: voucher {posted.VoucherNumber} was posted in Accounting but could not be recorded in Education ({recordException.GetBaseException().Message}). Do not post again - check it under Accounting.");
        }
        return record;
    }

    private async Task ReverseAsync(EducationDbContext edu, EduPosting record, IReadOnlyList<FinancialYear> allYears,
        string reason, string? userName, CancellationToken cancellationToken)
    {
        // The year is found by the stored name, compared case-insensitively, not by the voucher
        // date.
        FinancialYear year = allYears.FirstOrDefault(y => string.Equals(y.Name, record.YearName, StringComparison.OrdinalIgnoreCase))
            ?? throw new EduPostingException($"The financial year {record.YearName} of voucher {record.VoucherNumber} no longer exists.");
        PostingResult reversed;
        try
        {
            // The reversal is dated on the original voucher date, and its narration is cut to 500
            // characters.
            reversed = await new PostingService(new FixedYearDbContextFactory(_yearContext, year, userName))
                .ReverseAsync(record.VoucherId, record.VoucherDate,
                    Trim($"{EduBooks.KindLabel(record.SourceKind)} {record.SourceSerial}: {reason}", 500),
                    userName, cancellationToken);
        }
        catch (PostingException postingException)
        {
            throw new EduPostingException($"{EduBooks.KindLabel(record.SourceKind)} {record.SourceSerial}: Accounting refused to reverse voucher {record.VoucherNumber} - {postingException.Message}");
        }
        // These changes reach the database only if edu is tracking record; a record loaded without
        // tracking would not be updated by this save.
        record.Status = EduPostingStatus.Reversed;
        record.ReversalVoucherNumber = reversed.VoucherNumber;
        await edu.SaveChangesAsync(cancellationToken);
    }

    /// <summary>True when the record's voucher has been reversed in the books; marks the record
    /// Reversed with the reversing voucher's number. Nothing is saved.</summary>
    private async Task<bool> ReversedInBooksAsync(EduPosting record, IReadOnlyList<FinancialYear> allYears,
        CancellationToken cancellationToken)
    {
        // A missing year returns false here, whereas ReverseAsync throws in the same case.
        FinancialYear? year = allYears.FirstOrDefault(y => string.Equals(y.Name, record.YearName, StringComparison.OrdinalIgnoreCase));
        if (year is null) return false;
        await using AccountingDbContext books = await _yearContext.CreateDbContextForAsync(year, cancellationToken);
        Voucher? voucher = await books.Vouchers.AsNoTracking().FirstOrDefaultAsync(v => v.Id == record.VoucherId, cancellationToken);
        if (voucher is null || voucher.Status != VoucherStatus.Reversed) return false;
        // Only the tracked record is changed; the caller must save it.
        record.Status = EduPostingStatus.Reversed;
        // Null when no voucher in these books points back at the reversed one.
        record.ReversalVoucherNumber = await books.Vouchers.AsNoTracking().Where(v => v.ReversalOfId == voucher.Id)
            .Select(v => v.SerialNumber).FirstOrDefaultAsync(cancellationToken);
        return true;
    }

    /// <summary>Account type a role is listed under in the year's chart.</summary>
    private static Dictionary<string, AccountType> RoleTypes(EduSettings s)
    {
        // Keys are compared case-insensitively after trimming. Settings that share a code keep the
        // type of the last Set call; for example, a receivable and deposit on the same code end up
        // as Liability.
        var roles = new Dictionary<string, AccountType>(StringComparer.OrdinalIgnoreCase);
        void Set(string code, AccountType type)
        {
            roles[code.Trim()] = type;
        }
        Set(s.FeeIncomeHeadCode, AccountType.Income);
        Set(s.FineIncomeHeadCode, AccountType.Income);
        Set(s.ReceivableHeadCode, AccountType.Asset);
        Set(s.DepositHeadCode, AccountType.Liability);
        return roles;
    }

    /// <summary>The head for a code, created on the year's chart when the role is one Education
    /// was seeded with and the year simply does not have the head.</summary>
    private static async Task<AccountHead> ResolveHeadAsync(AccountingDbContext acct, string code,
        Dictionary<string, AccountType> roles, string what, FinancialYear year, List<string> created,
        CancellationToken cancellationToken)
    {
        // The lookup includes the head's group and matches the already trimmed code.
        AccountHead? head = await acct.AccountHeads.Include(h => h.Group).FirstOrDefaultAsync(h => h.Code == code, cancellationToken);
        if (head is null)
        {
            string? name = EduSettings.DefaultNameFor(code);
            // A missing head is created only when the code has both a default name and a role
            // type; otherwise the entry fails.
            if (name is null || !roles.TryGetValue(code, out AccountType type))
                throw new EduPostingException($"{what}: the account {code} (Education Settings) does not exist in the books for {year.Name}.");
            // The chart's own InvalidOperationException is rewrapped so the message names the
            // document.
            try { head = (await ChartOfAccounts.EnsureHeadAsync(acct, code, name, type, cancellationToken, false)).Item1; }
            catch (InvalidOperationException chartException)
            {
                throw new EduPostingException(what + ": " + chartException.Message);
            }
            // The caller collects each created head as "code - name (type)".
            created.Add($"{head.Code} - {head.Name} ({AccountTypes.Label(type)})");
        }
        // Ledger lines may not use cash or bank heads, existing or newly created.
        if (head.CashBankKind != CashBankKind.None)
            throw new EduPostingException(what + ": the account " + head.Display + " is a cash or bank account - choose a ledger account under Education Settings.");
        if (!head.IsActive)
            throw new EduPostingException(what + ": the account " + head.Display + " is inactive - reactivate it or choose another under Education Settings.");
        return head;
    }

    /// <summary>The settings account for the mode, else the books' single active bank account.</summary>
    private static async Task<AccountHead> CashBankAsync(AccountingDbContext acct, EduSettings settings, PayMode mode,
        string what, FinancialYear year, CancellationToken cancellationToken)
    {
        // Cash reads CashHeadCode; every other mode reads BankHeadCode, which may be null.
        string? code = mode == PayMode.Cash ? settings.CashHeadCode.Trim() : settings.BankHeadCode?.Trim();
        AccountHead head;
        // With no configured code, the books must have exactly one active bank head to fall back
        // on.
        if (string.IsNullOrEmpty(code))
        {
            List<AccountHead> candidates = await acct.AccountHeads.Where(h =>
                h.CashBankKind == CashBankKind.Bank && h.IsActive).ToListAsync(cancellationToken);
            // Zero candidates and several candidates both fail, each with its own message; the
            // second reports the count.
            if (candidates.Count != 1)
                throw new EduPostingException(candidates.Count == 0
                    ? $"{what}: the books for {year.Name} have no bank account for {FeeRules.Label(mode)} - add one under Accounting > Bank Accounts."
                    : $"{what}: choose the bank account for {FeeRules.Label(mode)} under Education Settings (the books for {year.Name} have {candidates.Count}).");
            head = candidates[0];
        }
        else
            head = await acct.AccountHeads.FirstOrDefaultAsync(h => h.Code == code, cancellationToken)
                ?? throw new EduPostingException($"{what}: the {(mode == PayMode.Cash ? "cash" : "bank")} account {code} (Education Settings) does not exist in the books for {year.Name}.");
        // A configured code must name a cash or bank head, but either kind is accepted for either
        // mode.
        if (head.CashBankKind == CashBankKind.None)
            throw new EduPostingException(what + ": the account " + head.Display + " is not a cash or bank account - change it under Education Settings.");
        if (!head.IsActive)
            throw new EduPostingException(what + ": the account " + head.Display + " is inactive.");
        return head;
    }

    /// <summary>
    /// Cuts text to at most max characters; for example, 250 characters with max 200 keeps the
    /// first 200.
    /// </summary>
    private static string Trim(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>
    /// Because the type is private, only code inside this class can catch it by type; everything
    /// else sees it only as an Exception.
    /// </summary>
    private sealed class EduPostingException(string message) : Exception(message);
}
