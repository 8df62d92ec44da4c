using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Contracting.Data;
using Contracting.Models;
using Voucher = Accounting.Models.Voucher;
using Microsoft.EntityFrameworkCore;

namespace Best.ContractingAccounting;

/// <summary>
/// Closes one day's contracting deskwork by posting it into the day's accounting year: every receipt and
/// every expense booked that day becomes one voucher, and a day that cannot post in full has the vouchers
/// it did post reversed.
///
/// Each voucher is stamped <c>SourceRef = contracting:{kind}:{id}</c> and remembered as a
/// <see cref="DayEndPosting"/>, which is how the screen tells what has been posted and how a
/// <b>re-open reverses exactly those vouchers</b>.
///
/// The accounting year is found for <b>the day</b> - not a year entered once and left to drift - and the
/// vouchers go through the books' <see cref="PostingService"/>.
/// </summary>
public class DayEndPostingService
{
    private readonly IDbContextFactory<ContractingDbContext> contractingFactory;
    private readonly DayEndSettingsService settingsService;
    private readonly Accounting.Services.FinancialYearService years;
    private readonly Accounting.Services.IFinancialYearContext yearContext;

    public DayEndPostingService(IDbContextFactory<ContractingDbContext> contractingFactory,
                                DayEndSettingsService settingsService,
                                Accounting.Services.FinancialYearService years,
                                Accounting.Services.IFinancialYearContext yearContext)
    {
        this.contractingFactory = contractingFactory;
        this.settingsService = settingsService;
        this.years = years;
        this.yearContext = yearContext;
    }

    /// <summary>The accounting <c>SourceRef</c> of a contracting record, for searching the books later.</summary>
    public static string SourceRefFor(string kind, int id) => $"contracting:{kind}:{id}";

    /// <summary>Every day end, newest first, each carrying the vouchers it posted.</summary>
    public async Task<List<DayEnd>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using ContractingDbContext context = await contractingFactory.CreateDbContextAsync(cancellationToken);
        return await context.DayEnds.AsNoTracking()
            .Include(d => d.Postings)
            .OrderByDescending(d => d.Date).ThenByDescending(d => d.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The earliest days that carry business in contracting but have no posted day end: the obvious things
    /// to close next. Only days already posted are left out, so a reopened day is offered again.
    /// </summary>
    public async Task<List<DateTime>> PendingDaysAsync(int max = 31, CancellationToken cancellationToken = default)
    {
        await using ContractingDbContext context = await contractingFactory.CreateDbContextAsync(cancellationToken);
        var posted = await context.DayEnds.AsNoTracking()
            .Where(d => d.Status == DayEndStatus.Posted)
            .Select(d => d.Date)
            .ToListAsync(cancellationToken);
        // The dates are truncated again in memory so that a posted date carrying a time of day
        // still matches the date-only days below.
        var postedSet = posted.Select(d => d.Date).ToHashSet();

        List<DateTime> receiptDays = await context.Receipts.AsNoTracking()
            .Select(r => r.ReceiptDate.Date).Distinct().ToListAsync(cancellationToken);
        List<DateTime> expenseDays = await context.ProjectExpenses.AsNoTracking()
            .Select(e => e.ExpenseDate.Date).Distinct().ToListAsync(cancellationToken);

        // Receipt and expense days are merged and made distinct, so a day with both kinds of entry
        // is offered once. Only days with Posted status are removed, which means a reopened day
        // shows up again. Take(max) keeps the earliest days: with max = 31 and 40 pending days,
        // days 32 to 40 wait for a later call.
        return receiptDays.Concat(expenseDays).Select(d => d.Date)
            .Distinct().Where(d => !postedSet.Contains(d)).Order().Take(max).ToList();
    }

    // ---------------------------------------------------------------- the preview

    /// <summary>
    /// What <paramref name="date"/> would post, without writing anything. The settings are validated in
    /// full ("X is not set" beats "no voucher was created"), and the accounts each entry would hit are
    /// resolved here - the very same <see cref="ResolveAsync"/> the posting runs - so a figure that would
    /// not go in, be it a missing account, a wrong account, an inactive one or a cash/bank account in the
    /// ledger position, is reported on the screen before it is lost on posting.
    /// </summary>
    public async Task<DayEndPreview> PreviewAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        // The time is dropped so the equality check on DayEnd.Date and the half-open range in
        // EntriesAsync both work on whole days.
        date = date.Date;
        await using ContractingDbContext contracting = await contractingFactory.CreateDbContextAsync(cancellationToken);

        DayEnd? posted = await contracting.DayEnds.AsNoTracking().Include(d => d.Postings)
            .FirstOrDefaultAsync(d => d.Date == date && d.Status == DayEndStatus.Posted, cancellationToken);

        DayEndSettings settings = await settingsService.GetAsync(cancellationToken);
        List<Entry> entries = await EntriesAsync(contracting, date, settings, cancellationToken);

        var problems = new List<string>();
        FinancialYear? year = await YearForAsync(date, problems, cancellationToken);
        // Without a year there are no books to check, and an empty day has no accounts to resolve.
        // In both cases the lines go out with no accounts (null), so Line reports no account
        // problems.
        if (year == null || entries.Count == 0)
        {
            return new DayEndPreview(date, year?.Name, entries.Select(e => Line(e, null, settings)).ToList(), problems, Array.Empty<string>(), posted);
        }

        await using AccountingDbContext acct = await yearContext.CreateDbContextForAsync(year, cancellationToken);
        await YearOpenProblemAsync(acct, year, date, problems, cancellationToken);

        // create: false keeps the preview read-only. Heads that the post would add are listed in
        // ToCreate, not written.
        Accounts accounts = await ResolveAsync(acct, settings, entries, year, create: false, cancellationToken);
        problems.AddRange(accounts.Problems);

        return new DayEndPreview(date, year.Name, entries.Select(e => Line(e, accounts, settings)).ToList(), problems, accounts.ToCreate, posted);
    }

    // ---------------------------------------------------------------- posting

    /// <summary>
    /// Closes the day: every receipt and expense of it becomes one voucher in the year the date lies in
    /// (accounts the settings name by a default are created when the year lacks them), and the day end is
    /// recorded with its postings. A day already posted, an empty day or any problem the preview would
    /// show stops it before anything is written; a voucher the books refuse part-way has the vouchers
    /// already posted reversed.
    /// </summary>
    public async Task<DayEndResult> PostAsync(DateTime date, string? userName = null, CancellationToken cancellationToken = default)
    {
        date = date.Date;
        await using ContractingDbContext contracting = await contractingFactory.CreateDbContextAsync(cancellationToken);
        if (await contracting.DayEnds.AnyAsync(d => d.Date == date && d.Status == DayEndStatus.Posted, cancellationToken))
        {
            throw new DayEndException($"{date:dd-MMM-yyyy} is already posted.");
        }

        DayEndSettings settings = await settingsService.GetAsync(cancellationToken);
        List<Entry> entries = await EntriesAsync(contracting, date, settings, cancellationToken);
        if (entries.Count == 0)
        {
            throw new DayEndException($"Nothing was entered on {date:dd-MMM-yyyy}.");
        }

        var problems = new List<string>();
        FinancialYear year = await YearForAsync(date, problems, cancellationToken)
            ?? throw new DayEndException(string.Join(" ", problems));
        Accounts accounts;
        await using (AccountingDbContext acct = await yearContext.CreateDbContextForAsync(year, cancellationToken))
        {
            acct.UserNameProvider = () => userName;
            await YearOpenProblemAsync(acct, year, date, problems, cancellationToken);
            accounts = await ResolveAsync(acct, settings, entries, year, create: problems.Count == 0, cancellationToken);
            problems.AddRange(accounts.Problems);
        }
        if (problems.Count > 0)
        {
            throw new DayEndException(string.Join(" ", problems));
        }

        var posting = new Accounting.Services.PostingService(new Best.Payroll.FixedYearDbContextFactory(yearContext, year, userName));
        var made = new List<DayEndPosting>();
        foreach (Entry entry in entries)
        {
            int cashBank = accounts.CashBank[entry.Method]!.Id;
            int ledger = accounts.Ledger[entry.Kind == DayEndPosting.ReceiptKind ? settings.ReceiptsHeadCode.Trim() : entry.ExpenseCode!]!.Id;
            VoucherRequest request = entry.Kind == DayEndPosting.ReceiptKind
                ? VoucherBuilder.Receipt(date, cashBank, [(ledger, entry.Amount, entry.LineNarration)], entry.Narration, entry.Serial)
                : VoucherBuilder.Payment(date, cashBank, [(ledger, entry.Amount, entry.LineNarration)], entry.Narration, entry.Serial);
            try
            {
                PostingResult posted = await posting.PostAsync(
                    request with { Source = VoucherSource.ContractingDayEnd, SourceRef = SourceRefFor(entry.Kind, entry.Id) }, userName, cancellationToken);
                made.Add(new DayEndPosting
                {
                    SourceKind = entry.Kind, SourceId = entry.Id, SourceSerial = entry.Serial,
                    VoucherId = posted.VoucherId, VoucherNumber = posted.VoucherNumber, Amount = entry.Amount,
                });
            }
            catch (PostingException error)
            {
                string? stuck = await UndoAsync(posting, made, date, userName);
                throw new DayEndException($"{entry.Serial}: Accounting refused the voucher - {error.Message} "
                    + (stuck ?? "The day was not posted."));
            }
        }

        var dayEnd = new DayEnd
        {
            Date = date,
            YearName = year.Name,
            ReceiptsTotal = entries.Where(e => e.Kind == DayEndPosting.ReceiptKind).Sum(e => e.Amount),
            PaymentsTotal = entries.Where(e => e.Kind != DayEndPosting.ReceiptKind).Sum(e => e.Amount),
            EntryCount = entries.Count,
            Status = DayEndStatus.Posted,
            PostedUtc = DateTime.UtcNow,
            PostedBy = userName,
            Postings = made,
        };
        contracting.DayEnds.Add(dayEnd);
        await contracting.SaveChangesAsync(cancellationToken);
        return new DayEndResult(dayEnd, accounts.ToCreate);
    }

    /// <summary>
    /// Reverses every voucher in <paramref name="made"/>, in the order given. Returns null when all are
    /// reversed, otherwise a message naming the vouchers the books refused.
    /// </summary>
    private static async Task<string?> UndoAsync(PostingService posting, List<DayEndPosting> made, DateTime date, string? userName)
    {
        var stuck = new List<string>();

        foreach (DayEndPosting record in made)
        {
            try
            {
                // Each reversal is caught on its own, so one refusal does not stop the rest from
                // being tried. Each stuck voucher number is collected into the message.
                await posting.ReverseAsync(record.VoucherId, date, $"Day end of {date:dd-MMM-yyyy} not completed", userName);
            }
            catch (Exception)
            {
                stuck.Add(record.VoucherNumber);
            }
        }

        return stuck.Count == 0 ? null
            : "Voucher(s) " + string.Join(", ", stuck) + " were posted but could not be reversed - reverse them under Accounting before posting the day again.";
    }

    // ---------------------------------------------------------------- re-opening

    /// <summary>
    /// Takes a day end back: reverses every voucher it posted and marks the day
    /// <see cref="DayEndStatus.Reopened"/>, which lets its receipts and expenses be corrected and posted
    /// again. The reason is kept on the day.
    ///
    /// The reversals run in order of posting, each a voucher in the books - so the trail shows the
    /// day posted and the day reopened rather than unwritten. A voucher the books refuse (a closed year,
    /// a later period already closed) stops the reopening, and the day stays posted.
    /// </summary>
    public async Task<DayEnd> ReopenAsync(int dayEndId, string reason, string? userName = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new DayEndException("Say why the day is being reopened.");
        }

        await using ContractingDbContext contracting = await contractingFactory.CreateDbContextAsync(cancellationToken);
        DayEnd dayEnd = await contracting.DayEnds.Include(d => d.Postings).FirstOrDefaultAsync(d => d.Id == dayEndId, cancellationToken)
            ?? throw new DayEndException("The day end does not exist.");
        if (dayEnd.Status != DayEndStatus.Posted)
        {
            throw new DayEndException($"{dayEnd.Date:dd-MMM-yyyy} is not posted - nothing to reopen.");
        }

        // The year is looked up by the name saved on the day end, not by the date. That way the
        // reversals go to the same books the vouchers were posted in, even if year boundaries have
        // changed since. The true argument also brings back years the plain listing leaves out.
        FinancialYear year = (await years.ListAsync(true, cancellationToken))
            .FirstOrDefault(y => string.Equals(y.Name, dayEnd.YearName, StringComparison.OrdinalIgnoreCase))
            ?? throw new DayEndException($"The financial year {dayEnd.YearName} of {dayEnd.Date:dd-MMM-yyyy} no longer exists.");

        // The posting service is tied to that one year, so every reversal lands in the books that
        // hold the original vouchers.
        var posting = new Accounting.Services.PostingService(new Best.Payroll.FixedYearDbContextFactory(yearContext, year, userName));
        var words = Trim($"Day end {dayEnd.Date:dd-MMM-yyyy} reopened: {reason.Trim()}", 500);

        // Postings are reversed in id order, which is the order they were posted. Each one is
        // saved as soon as it is reversed, so a refusal part-way leaves the earlier ones marked
        // reversed and the day still Posted. Running the reopen again picks up only what is still
        // marked posted.
        foreach (DayEndPosting record in dayEnd.Postings.Where(p => p.Status == DayEndPostingStatus.Posted).OrderBy(p => p.Id))
        {
            // A record saying "posted" is not proof the voucher still stands: a reversal whose marking was
            // cut off has left it posted while the books have reversed it. What is still standing is
            // reversed; what is already reversed is only marked.
            await using AccountingDbContext books = await yearContext.CreateDbContextForAsync(year, cancellationToken);
            Voucher? already = await books.Vouchers.AsNoTracking().FirstOrDefaultAsync(v => v.Id == record.VoucherId, cancellationToken);
            if (already == null || already.Status == VoucherStatus.Reversed)
            {
                record.Status = DayEndPostingStatus.Reversed;
                // A voucher missing from the books is marked reversed with no reversal number,
                // because there is nothing to link it to.
                record.ReversalVoucherNumber = already == null
                    ? null
                    : await books.Vouchers.AsNoTracking().Where(v => v.ReversalOfId == already.Id).Select(v => v.SerialNumber).FirstOrDefaultAsync(cancellationToken);
                // Saved one record at a time so the marking survives a later refusal. Without it,
                // a retry would try to reverse a voucher the books have already reversed.
                await contracting.SaveChangesAsync(cancellationToken);
                continue;
            }

            PostingResult reversal;
            try
            {
                reversal = await posting.ReverseAsync(record.VoucherId, dayEnd.Date, words, userName, cancellationToken);
            }
            catch (PostingException error)
            {
                // Only PostingException is turned into a message for the user. Any other exception
                // propagates as it is, and the day stays Posted either way.
                throw new DayEndException($"Accounting refused to reverse voucher {record.VoucherNumber}: {error.Message} The day stays posted.");
            }

            record.Status = DayEndPostingStatus.Reversed;
            record.ReversalVoucherNumber = reversal.VoucherNumber;
            await contracting.SaveChangesAsync(cancellationToken);
        }

        // This is reached only once every posting record is marked reversed. A refusal throws
        // before this point and leaves the day Posted.
        dayEnd.Status = DayEndStatus.Reopened;
        dayEnd.ReopenedUtc = DateTime.UtcNow;
        dayEnd.ReopenedBy = userName;
        dayEnd.ReopenReason = Trim(reason.Trim(), 300);
        await contracting.SaveChangesAsync(cancellationToken);
        return dayEnd;
    }

    // ---------------------------------------------------------------- what the day holds

    /// <summary>
    /// The day's business, one entry per receipt and per expense, whether posted or not. The preview and
    /// the posting both read this, so they cannot disagree.
    /// </summary>
    private static async Task<List<Entry>> EntriesAsync(ContractingDbContext context, DateTime date, DayEndSettings settings, CancellationToken cancellationToken)
    {
        // The range is half-open, [date, date + 1 day). For 05-Mar this takes everything from
        // 05-Mar 00:00 up to but not including 06-Mar 00:00, so entries with a time of day are
        // still caught.
        DateTime next = date.AddDays(1);
        List<Receipt> receipts = await context.Receipts.AsNoTracking()
            .Include(r => r.Customer).Include(r => r.Project).ThenInclude(p => p!.Customer)
            .Where(r => r.ReceiptDate >= date && r.ReceiptDate < next)
            .OrderBy(r => r.Id).ToListAsync(cancellationToken);
        List<ProjectExpense> expenses = await context.ProjectExpenses.AsNoTracking()
            .Include(e => e.Project).Include(e => e.Supplier)
            .Where(e => e.ExpenseDate >= date && e.ExpenseDate < next)
            .OrderBy(e => e.Id).ToListAsync(cancellationToken);
        var entries = new List<Entry>();

        foreach (Receipt r in receipts)
        {
            entries.Add(new Entry(
                "receipt", r.Id, r.SerialNumber, r.Amount, r.PaymentMethod,
                Trim(Join("Receipt " + r.SerialNumber, r.PayerCustomer?.Name, r.Project?.Name, r.Remarks), 500),
                Trim(string.IsNullOrWhiteSpace(r.Remarks) ? Join("Receipt " + r.SerialNumber, r.PayerCustomer?.Name) : r.Remarks, 200),
                Join(r.PayerCustomer?.Name, r.Project?.Name, r.Remarks), null));
        }

        foreach (ProjectExpense e in expenses)
        {
            // Supplier expenses always go to the supplier payments head. Every other expense goes
            // to the head set for its category. The code is trimmed here, and ResolveAsync and
            // Line look it up by the trimmed form.
            string? head = e.ExpenseType == ExpenseType.SupplierPayment ? settings.SupplierPaymentsHeadCode : settings.ExpenseCodeFor(e.Category);
            entries.Add(new Entry(
                "expense", e.Id, e.SerialNumber, e.Amount, e.PaymentMethod,
                Trim(Join("Expense " + e.SerialNumber, e.Description, e.Supplier?.Name ?? e.PaidTo, e.Project?.Name), 500),
                Trim(e.Description, 200),
                Join(e.Description, e.Supplier?.Name ?? e.PaidTo, e.Project?.Name), head.Trim()));
        }
        return entries;
    }

    /// <summary>
    /// Blank and null parts are skipped and the rest are trimmed. For example, ("Receipt R1", null,
    /// "Site A") gives "Receipt R1 - Site A", and all-blank parts give an empty string.
    /// </summary>
    private static string Join(params string?[] parts) => string.Join(" - ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
    /// <summary>
    /// This cuts to the first max characters with no ellipsis. Text of max characters or fewer is
    /// returned unchanged.
    /// </summary>
    private static string Trim(string text, int max) => text.Length <= max ? text : text[..max];

    // ---------------------------------------------------------------- the year and its vouchers

    /// <summary>
    /// The financial year a date belongs to - by the date, whatever year the screen had been set to last.
    /// </summary>
    private async Task<FinancialYear?> YearForAsync(DateTime date, List<string> problems, CancellationToken cancellationToken)
    {
        // The year is chosen by whether it contains the date, not by the year currently selected
        // on screen. If more than one contains it, the first listed wins.
        FinancialYear? year = (await years.ListAsync(cancellationToken: cancellationToken)).FirstOrDefault(y => y.Contains(date));
        if (year == null)
        {
            problems.Add($"No financial year contains {date:dd-MMM-yyyy}. Create it under Administration > Financial Years.");
        }
        return year;
    }

    /// <summary>The books themselves: the year must be open and the date inside its lockdown window.</summary>
    private static async Task YearOpenProblemAsync(AccountingDbContext acct, FinancialYear year, DateTime date, List<string> problems, CancellationToken cancellationToken)
    {
        // SingleOrDefault expects at most one year record in each year's books.
        FiscalYearInfo? fiscalYear = await acct.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        if (fiscalYear == null)
        {
            problems.Add($"The books for {year.Name} have no year record.");
            return;
        }
        // A closed year is reported on its own and the date window is not checked, because one
        // message is enough to stop the post.
        if (!fiscalYear.IsOpen)
        {
            problems.Add($"The financial year {fiscalYear.Name} is closed. A Super Admin can reopen it under Administration > Financial Years.");
            return;
        }
        string? dateProblem = VoucherRules.DateProblem(date, fiscalYear);
        if (dateProblem != null)
        {
            problems.Add(dateProblem);
        }
    }

    /// <summary>One entry of the day, before it is placed on an account.</summary>
    private sealed record Entry(string Kind, int Id, string Serial, decimal Amount, PaymentMethod Method, string Narration, string LineNarration, string Description, string? ExpenseCode);

    /// <summary>The accounts the day's entries resolved to, keyed by code.</summary>
    private sealed class Accounts
    {
        public readonly Dictionary<string, AccountHead> ByCode = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<PaymentMethod, AccountHead?> CashBank = new();
        public readonly Dictionary<string, AccountHead?> Ledger = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Problems = new();
        public readonly List<string> ToCreate = new();
    }

    /// <summary>
    /// Resolves every account the entries touch - each payment method's cash/bank account, the receipts
    /// head and each expense's head - to a <b>usable ledger head</b>, reporting, in one message per cause,
    /// anything that is missing, the wrong kind, inactive, or cash/bank in the ledger position. With
    /// <paramref name="create"/> the suggested heads that do not exist yet are added to the chart.
    ///
    /// A head that <b>exists and is simply wrong</b> is never created beside it: it is reported until the
    /// right head is chosen.
    /// </summary>
    private static async Task<Accounts> ResolveAsync(AccountingDbContext acct, DayEndSettings settings, List<Entry> entries, FinancialYear year, bool create, CancellationToken cancellationToken)
    {
        var found = new Accounts();

        // Every head is loaded with its group, so the kind checks below need no further queries.
        // Codes are matched without regard to case.
        List<AccountHead> heads = await acct.AccountHeads.Include(h => h.Group).ToListAsync(cancellationToken);
        foreach (AccountHead h in heads)
        {
            found.ByCode[h.Code] = h;
        }

        // Cash and bank first: a bank account chosen in the settings works whatever its group, and one
        // that does not is reported rather than being taken as something else.
        foreach (PaymentMethod method in entries.Select(e => e.Method).Distinct().Order())
        {
            string? chosen = settings.CashBankCodeFor(method);
            AccountHead? head = null;
            // When no account is chosen in the settings, a single active bank account is taken.
            // With none, or with more than one, the method is reported instead of guessed.
            if (chosen == null)
            {
                List<AccountHead> banks = heads.Where(h => h.CashBankKind == CashBankKind.Bank && h.IsActive).ToList();
                if (banks.Count == 1)
                {
                    head = banks[0];
                }
                else
                {
                    found.Problems.Add(banks.Count == 0
                        ? $"The books for {year.Name} have no bank account for {MethodName(method)} entries - add one under Accounting > Bank Accounts."
                        : $"Choose the bank account for {MethodName(method)} entries under Accounting > Day-End Accounts (the books for {year.Name} have {banks.Count}).");
                }
            }
            else if (!found.ByCode.TryGetValue(chosen, out head))
            {
                found.Problems.Add($"The {MethodName(method)} account {chosen} (Day-End Accounts) does not exist in the books for {year.Name}.");
            }
            else if (head.CashBankKind == CashBankKind.None)
            {
                found.Problems.Add($"The {MethodName(method)} account {head.Display} is not a cash or bank account - change it under Accounting > Day-End Accounts.");
                head = null;
            }
            else if (!head.IsActive)
            {
                found.Problems.Add($"The {MethodName(method)} account {head.Display} is inactive.");
                head = null;
            }
            // A method is always given an entry, null when it failed, so Line can tell
            // "unresolved" apart from "not looked up".
            found.CashBank[method] = head;
        }

        // ---- every ledger head the day posts to, in one place each ----
        var needed = new List<(string Code, AccountType Type, string Role)>();
        // The receipts head is needed only when the day has at least one receipt.
        if (entries.Any(e => e.Kind == "receipt")) needed.Add((settings.ReceiptsHeadCode, AccountType.Income, "receipts"));
        foreach (string code in entries.Where(e => e.Kind == "expense").Select(e => e.ExpenseCode!).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            needed.Add((code, AccountType.Expense, "expense"));
        }

        foreach ((string code, AccountType type, string role) in needed)
        {
            // A code that serves several roles is resolved and reported only once.
            if (found.Ledger.ContainsKey(code))
            {
                continue;
            }
            if (!found.ByCode.TryGetValue(code, out AccountHead? head))
            {
                string? suggestedName = DayEndSettings.DefaultNameFor(code);
                // Only codes that have a default name can be created. An unknown code is reported
                // as missing and never invented.
                if (suggestedName == null)
                {
                    found.Problems.Add($"The {role} account {code} (Day-End Accounts) does not exist in the books for {year.Name}.");
                    found.Ledger[code] = null;
                    continue;
                }
                if (!create)
                {
                    // The preview names what the first post would add.
                    found.ToCreate.Add($"{code} - {suggestedName} ({AccountTypes.Label(type)})");
                    found.Ledger[code] = null;
                    continue;
                }

                try
                {
                    bool created;
                    (head, created) = await ChartOfAccounts.EnsureHeadAsync(acct, code, suggestedName, type, cancellationToken, type == AccountType.Expense);
                    found.ByCode[code] = head;
                    // Only heads that were really added are listed. A head that someone else
                    // created at the same moment is used without being listed.
                    if (created)
                    {
                        found.ToCreate.Add($"{code} - {suggestedName} ({AccountTypes.Label(type)})");
                    }
                }
                catch (InvalidOperationException error)
                {
                    found.Problems.Add(error.Message);
                    found.Ledger[code] = null;
                    continue;
                }
            }

            // A head that exists and is wrong is never created beside it: the role is reported as wrong
            // and no voucher is made until the right head is chosen.
            AccountGroup? actualGroup = head.Group;
            // An existing head in the wrong group, with no group, or marked cash/bank is refused.
            // The role stays null, so no voucher posts to it.
            if (actualGroup == null || actualGroup.AccountType != type || head.CashBankKind != CashBankKind.None)
            {
                found.Problems.Add($"The {role} account {head.Display} is a {(actualGroup == null ? null : AccountTypes.Label(actualGroup.AccountType)) ?? "unknown"} account; it must be a {AccountTypes.Label(type)} account. Change it under Accounting > Day-End Accounts.");
                found.Ledger[code] = null;
            }
            else if (!head.IsActive)
            {
                found.Problems.Add($"The {role} account {head.Display} is inactive - reactivate it or choose another under Accounting > Day-End Accounts.");
                found.Ledger[code] = null;
            }
            else
            {
                found.Ledger[code] = head;
            }
        }

        return found;
    }

    /// <summary>One line of the preview, with the accounts it would post to where they resolve.</summary>
    private static DayEndLine Line(Entry entry, Accounts? accounts, DayEndSettings settings)
    {
        // Cash/bank resolves only when the method has a non-null head.
        string? cashBank = accounts != null && accounts.CashBank.TryGetValue(entry.Method, out AccountHead? cb) && cb != null ? cb.Display : null;
        string headCode = entry.Kind == "receipt" ? settings.ReceiptsHeadCode.Trim() : entry.ExpenseCode!;
        // Where a ledger entry is null but the code has a default name, the suggested head is
        // shown as "(new)" instead of as missing.
        string? ledger = accounts != null && accounts.Ledger.TryGetValue(headCode, out AccountHead? head)
            ? head?.Display ?? (DayEndSettings.DefaultNameFor(headCode) is { } name ? headCode + " - " + name + " (new)" : null)
            : null;

        // Without the resolution (the preflight) no account line is reported; with it, a missing one is.
        string? problem = accounts == null
            ? null
            : cashBank == null
                ? $"No {entry.Method} account."
                : ledger == null
                    ? $"No account for {headCode}."
                    : null;

        return new DayEndLine(
            entry.Kind,
            entry.Id,
            entry.Serial,
            entry.Description,
            entry.Method,
            entry.Amount,
            entry.Kind == "receipt" ? cashBank : ledger,
            entry.Kind == "receipt" ? ledger : cashBank,
            problem);
    }

    /// <summary>The payment method as a person says it.</summary>
    private static string MethodName(PaymentMethod method) => method == PaymentMethod.Upi ? "UPI" : method.ToString();
}
