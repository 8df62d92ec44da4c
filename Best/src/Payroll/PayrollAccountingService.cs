/*
 * Turns a finalised payroll run into journal vouchers in the Accounting books, and keeps the run's
 * posting records in step with those vouchers. PostAsync loads the run and reconciles its existing
 * postings first. It then sums the run's lines per cost centre through CentreAmountsAsync and
 * resolves each account head it needs through ResolveHeadAsync. Last, it posts one voucher per
 * cost centre not yet posted, saving a PayrollPosting straight after each voucher. ReverseAsync
 * undoes live postings one at a time in each posting's own financial year. The private
 * ReconcileAsync runs before posting, reversing and pending counts, so a voucher reversed directly
 * in Accounting is seen as no longer posted.
 */
using System.Globalization;
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.Payroll;

/// <summary>
/// Posts a finalised <see cref="PayrollRun"/> to Accounting: one salary journal per cost
/// centre, and reverses those journals through <see cref="ReverseAsync"/>. The vouchers are
/// ordinary journal vouchers in the Accounting module, posted into the financial year that
/// contains the run's pay date, while <see cref="PayrollPosting"/> is the run-side link to them.
///
/// <para>THE VOUCHER. Debit Salary expense (HR Settings) for the cost centre's gross; credit
/// Salary payable (HR Settings) for its net. Adjustment heads (deductions, card fees, PF, ESI,
/// employer contribution, festival fund, kitty savings, reimbursements paid, TDS, professional
/// tax) are credited or debited for their amounts; lines with nothing on them are dropped.</para>
/// </summary>
public class PayrollAccountingService
{
    /// <summary>
    /// Each public method opens its own HR context from this factory and disposes it before
    /// returning, so no tracked state is kept between calls.
    /// </summary>
    private readonly IDbContextFactory<HumanResourceDbContext> hrFactory;
    private readonly FinancialYearService years;
    /// <summary>
    /// Opens the Accounting books of one given financial year; vouchers live in per-year books, so
    /// every voucher read or write goes through a context made for a specific year.
    /// </summary>
    private readonly IFinancialYearContext yearContext;
    private readonly HrSettingsService settingsService;
    public PayrollAccountingService(IDbContextFactory<HumanResourceDbContext> hrFactory,
        FinancialYearService years, IFinancialYearContext yearContext, HrSettingsService settingsService)
    {
        this.hrFactory = hrFactory;
        this.years = years;
        this.yearContext = yearContext;
        this.settingsService = settingsService;
    }
    
    /// <summary>
    /// Builds the voucher reference number from the run serial and the cost centre code, e.g.
    /// serial "PR-12" and code "GEN" give "PR-12/GEN"; PostAsync uses it both to tag a new voucher
    /// and to look for one already carrying it.
    /// </summary>
    public static string ReferenceFor(PayrollRun run, string costCentreCode) => run.SerialNumber + "/" + costCentreCode;
    
    /// <summary>One voucher per cost centre per run. Re-posting after a failed attempt skips the
    /// cost centres already posted, so a re-post never double-posts a salary voucher.</summary>
    public async Task<PayrollPostResult> PostAsync(int runId, string? userName = null, CancellationToken cancellationToken = default)
    {
        // Postings are included for the already-posted skip check, and Lines for the per-centre
        // totals.
        await using HumanResourceDbContext hr = await this.hrFactory.CreateDbContextAsync(cancellationToken);
        PayrollRun? found = await hr.PayrollRuns.Include(r => r.Postings).Include(r => r.Lines).FirstOrDefaultAsync(r => r.Id == runId, cancellationToken);
        PayrollRun run = found ?? throw new PayrollPostingException("The payroll run does not exist.");
        if (run.Status != PayrollStatus.Finalised)
        {
            throw new PayrollPostingException($"Payroll run {run.SerialNumber} is still a draft - finalise it before posting it to Accounting.");
        }
        // Reconciling first turns postings whose voucher was reversed in Accounting into Reversed
        // records, so their cost centres are posted again below instead of skipped; any changes
        // are saved inside the call, so the count can be discarded.
        _ = await this.ReconcileAsync(hr, run, cancellationToken);
        // Keys are compared ignoring case and kept in sorted order, so vouchers go out in cost
        // centre code order and "cc1" and "CC1" share one voucher.
        SortedDictionary<string, CentreAmounts> totals = await PayrollAccountingService.CentreAmountsAsync(hr, run, cancellationToken);
        if (totals.Count == 0)
        {
            throw new PayrollPostingException($"Payroll run {run.SerialNumber} has nothing to post - every line is nil.");
        }
        List<FinancialYear> allYears = await this.years.ListAsync(cancellationToken);
        // The target year is the first listed year whose range contains the pay date; the run is
        // posted wholly into that one year.
        FinancialYear? yearFound = allYears.FirstOrDefault(y => y.Contains(run.PayDate));
        if (yearFound == null)
        {
            throw new PayrollPostingException($"No financial year contains the payroll date {run.PayDate:d}. Create it under Administration > Financial Years, or change the run's pay date.");
        }
        FinancialYear year = yearFound;
        
        await using AccountingDbContext books = await this.yearContext.CreateDbContextForAsync(year, cancellationToken);
        books.UserNameProvider = () => userName;
        // SingleOrDefaultAsync expects the year's books to hold at most one year record; more than
        // one makes it throw rather than pick one.
        FiscalYearInfo? fiscalFound = await books.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        FiscalYearInfo fiscal = fiscalFound ?? throw new PayrollPostingException($"The books for {year.Name} have no year record.");
        if (!fiscal.IsOpen)
        {
            throw new PayrollPostingException($"The financial year {fiscal.Name} is closed - payroll {run.SerialNumber} (pay date {run.PayDate:d}) cannot be posted into it. A Super Admin can reopen it under Administration > Financial Years.");
        }
        // DateProblem returns a message when the pay date cannot take a voucher in this year, or
        // null when it can.
        string? dateProblem = VoucherRules.DateProblem(run.PayDate, fiscal);
        if (dateProblem != null)
        {
            throw new PayrollPostingException(dateProblem);
        }
        HrSettings settings = await this.settingsService.GetAsync(cancellationToken);
        var created = new List<string>();
        // A head is resolved only when at least one cost centre has an amount for it, so a role
        // nobody uses never needs an account and is never created.
        var anyDeductions = totals.Values.Any(a => a.Deductions > 0m);
        var anyCardFees = totals.Values.Any(a => a.CardFees > 0m);

        // Salary expense and payable are resolved for every post, because every voucher carries
        // the gross and net lines.
        var expenseHead = await PayrollAccountingService.ResolveHeadAsync(books, settings.SalaryExpenseHeadCode, PayrollAccounts.SalaryExpense, "Salary expense", year, created);
        var payableHead = await PayrollAccountingService.ResolveHeadAsync(books, settings.SalaryPayableHeadCode, PayrollAccounts.SalaryPayable, "Salary payable", year, created);

        AccountHead? deductionsHead = anyDeductions
            ? await PayrollAccountingService.ResolveHeadAsync(books, settings.DeductionsPayableHeadCode, PayrollAccounts.DeductionsPayable, "Deductions payable", year, created)
            : null;
        AccountHead? cardFeeHead = anyCardFees
            ? await PayrollAccountingService.ResolveHeadAsync(books, settings.CardFeeHeadCode, PayrollAccounts.CardFee, "ID card fee recovery", year, created)
            : null;
        // The statutory heads are read from the statutory settings in the HR database, not from HR
        // Settings like the four heads above.
        StatutorySettings statutory = await HumanResource.Services.StatutoryRules.GetAsync(hr, cancellationToken);
        AccountHead? pfHead = totals.Values.Any(a => a.Pf > 0m)
            ? await PayrollAccountingService.ResolveHeadAsync(books, statutory.PfPayableHeadCode, PayrollAccounts.PfPayable, "PF payable", year, created)
            : null;
        AccountHead? esiHead = totals.Values.Any(a => a.Esi > 0m)
            ? await PayrollAccountingService.ResolveHeadAsync(books, statutory.EsiPayableHeadCode, PayrollAccounts.EsiPayable, "ESI payable", year, created)
            : null;
        AccountHead? employerHead = totals.Values.Any(a => a.EmployerContribution > 0m)
            ? await PayrollAccountingService.ResolveHeadAsync(books, statutory.EmployerContributionHeadCode, PayrollAccounts.EmployerContribution, "Employer PF and ESI contribution", year, created)
            : null;
        // One festival fund head serves both money saved (credit) and money paid back (debit), so
        // it is resolved if either side has an amount anywhere.
        AccountHead? festivalHead = totals.Values.Any(a => a.FestivalFund > 0m || a.FestivalFundPaidBack > 0m)
            ? await PayrollAccountingService.ResolveHeadAsync(books, statutory.FestivalFundHeadCode, PayrollAccounts.FestivalFund, "Festival fund", year, created)
            : null;
        AccountHead? reimbursementHead = totals.Values.Any(a => a.Reimbursements > 0m)
            ? await PayrollAccountingService.ResolveHeadAsync(books, statutory.ReimbursementHeadCode, PayrollAccounts.Reimbursements, "Staff allowances reimbursed", year, created)
            : null;
        AccountHead? tdsHead = totals.Values.Any(a => a.Tds > 0m)
            ? await PayrollAccountingService.ResolveHeadAsync(books, statutory.TdsPayableHeadCode, PayrollAccounts.TdsPayable, "TDS payable", year, created)
            : null;
        AccountHead? professionalTaxHead = totals.Values.Any(a => a.ProfessionalTax > 0m)
            ? await PayrollAccountingService.ResolveHeadAsync(books, statutory.ProfessionalTaxHeadCode, PayrollAccounts.ProfessionalTax, "Professional tax payable", year, created)
            : null;
        AccountHead? kittyHead = totals.Values.Any(a => a.KittySavings > 0m || a.KittySavingsPaidBack > 0m)
            ? await PayrollAccountingService.ResolveHeadAsync(books, statutory.KittySavingsHeadCode, PayrollAccounts.KittySavings, "Kitty savings", year, created)
            : null;
        // Every cost centre of the run is checked before any voucher is posted, so a missing
        // centre fails the whole post up front rather than halfway through.
        Dictionary<string, CostCentre> centres = await books.CostCentres.AsNoTracking().ToDictionaryAsync(c => c.Code, StringComparer.OrdinalIgnoreCase, cancellationToken);
        foreach (string item in totals.Keys)
        {
            if (!centres.ContainsKey(item))
            {
                string departmentsText = totals[item].Departments.Count > 0 ? " (department " + string.Join(", ", totals[item].Departments) + ")" : string.Empty;
                throw new PayrollPostingException($"The cost centre {item}{departmentsText} does not exist in the books for {year.Name}. Fix the mapping in HR Settings, or add the cost centre under Accounting > Cost Centres.");
            }
        }
        // The run Id, as invariant text, goes on every voucher as SourceRef and is part of the
        // duplicate check below.
        string runRef = run.Id.ToString(CultureInfo.InvariantCulture);
        // The posting service gets a factory pinned to the chosen year, so its vouchers land in
        // the same books that were checked above.
        var postingService = new PostingService(new FixedYearDbContextFactory(this.yearContext, year, userName));
        var posted = new List<PayrollPosting>();
        var skipped = new List<string>();
        foreach ((string code, CentreAmounts amounts) in totals)
        {
            // A cost centre with a live Posted record is skipped, which is what lets a post that
            // failed partway be run again to finish the rest.
            if (run.Postings.Any(p => p.Status == PayrollPostingStatus.Posted && string.Equals(p.CostCentreCode, code, StringComparison.OrdinalIgnoreCase)))
            {
                skipped.Add(code);
                continue;
            }
            string reference = PayrollAccountingService.ReferenceFor(run, code);
            // Looks for a posted, non-reversing payroll voucher with this run's SourceRef and
            // reference that the run has no record of, e.g. after the run-side save failed;
            // throwing here keeps such a voucher from being posted twice.
            string? existing = await books.Vouchers.AsNoTracking()
                .Where(v => v.Source == VoucherSource.HrPayroll && v.SourceRef == runRef && v.ReferenceNo == reference && v.Status == VoucherStatus.Posted && v.ReversalOfId == null)
                .Select(v => v.SerialNumber)
                .FirstOrDefaultAsync(cancellationToken);
            if (existing != null)
            {
                throw new PayrollPostingException($"Voucher {existing} in the books for {year.Name} already carries payroll run {run.SerialNumber} for cost centre {code}, but this run has no record of it - nothing was posted again. Check Accounting > Journal Voucher.");
            }
            CostCentre centre = centres[code];
            string narration = PayrollAccountingService.Trim($"Payroll {run.SerialNumber} - {run.PeriodLabel} - {centre.Name}", 500);
            // Every voucher starts with the gross debited to salary expense and the net credited
            // to salary payable, both tagged with the cost centre.
            var lines = new List<VoucherLineRequest>
            {
                new VoucherLineRequest(
                    expenseHead.Id,
                    HumanResource.Services.PayrollCalculator.Round(amounts.Gross),
                    0m,
                    PayrollAccountingService.Trim("Salaries " + run.PeriodLabel, 200),
                    centre.Id),
                new VoucherLineRequest(
                    payableHead.Id,
                    0m,
                    HumanResource.Services.PayrollCalculator.Round(amounts.Net),
                    PayrollAccountingService.Trim("Net salary payable " + run.PeriodLabel, 200),
                    centre.Id)
            };
            if (amounts.Deductions > 0m)
            {
                lines.Add(new VoucherLineRequest(deductionsHead!.Id, 0m, HumanResource.Services.PayrollCalculator.Round(amounts.Deductions), PayrollAccountingService.Trim("Deductions from salary " + run.PeriodLabel, 200), centre.Id));
            }
            if (amounts.CardFees > 0m)
            {
                lines.Add(new VoucherLineRequest(cardFeeHead!.Id, 0m, HumanResource.Services.PayrollCalculator.Round(amounts.CardFees), PayrollAccountingService.Trim("ID card fees recovered " + run.PeriodLabel, 200), centre.Id));
            }

            // Adds a line only when its head was resolved and one side is above zero, so negative
            // or nil amounts add nothing; both sides are rounded the same way as the base lines.
            void Move(AccountHead? head, decimal debit, decimal credit, string text)
            {
                if (head != null && (debit > 0m || credit > 0m))
                {
                    lines.Add(new VoucherLineRequest(head.Id, HumanResource.Services.PayrollCalculator.Round(debit), HumanResource.Services.PayrollCalculator.Round(credit), PayrollAccountingService.Trim(text + " " + run.PeriodLabel, 200), centre.Id));
                }
            }

            // Employer contribution is a debit (a cost), while PF and ESI are credits that already
            // hold both the employee and employer shares.
            Move(employerHead, amounts.EmployerContribution, 0m, "Employer PF and ESI");
            Move(pfHead, 0m, amounts.Pf, "PF payable");
            Move(esiHead, 0m, amounts.Esi, "ESI payable");
            Move(festivalHead, 0m, amounts.FestivalFund, "Festival fund saved");
            Move(kittyHead, 0m, amounts.KittySavings, "Kitty savings saved");
            Move(tdsHead, 0m, amounts.Tds, "Income tax (TDS) from salary");
            Move(professionalTaxHead, 0m, amounts.ProfessionalTax, "Professional tax from salary");
            // Reimbursements and the two payouts are debits: money paid out with the salary that
            // is not part of the cost booked above.
            Move(reimbursementHead, amounts.Reimbursements, 0m, "Allowance claims paid with salary");
            Move(festivalHead, amounts.FestivalFundPaidBack, 0m, "Festival fund paid back");
            Move(kittyHead, amounts.KittySavingsPaidBack, 0m, "Kitty savings paid back");
            // Drops lines whose two sides are both zero, e.g. a centre whose net pay sums to 0.
            lines.RemoveAll(l => l.Debit == 0m && l.Credit == 0m);
            // The journal comes from VoucherBuilder, and the with-expression stamps it as
            // payroll-sourced with the run Id, which the duplicate check and the reconcile read
            // back.
            VoucherRequest request = VoucherBuilder.Journal(run.PayDate, lines, narration, reference) with
            {
                Source = VoucherSource.HrPayroll,
                SourceRef = runRef
            };
            PostingResult result;
            try
            {
                result = await postingService.PostAsync(request, userName, cancellationToken);
            }
            catch (Accounting.Services.PostingException ex)
            {
                // Vouchers posted earlier in this loop have already been saved as postings, so the
                // message tells the user that a re-post will skip them and do only the rest.
                string alreadyPosted = posted.Count > 0 ? " (Already posted in this attempt: " + string.Join(", ", posted.Select(p => p.VoucherNumber)) + " - the run now shows them; post again to do the rest.)" : string.Empty;
                throw new PayrollPostingException($"Accounting refused the voucher for cost centre {code}: {ex.Message}{alreadyPosted}");
            }
            // The posting records the year by name; ReverseAsync and ReconcileAsync later find the
            // voucher's books through that name.
            PayrollPosting posting = new PayrollPosting
            {
                PayrollRunId = run.Id,
                CostCentreCode = code,
                CostCentreName = centre.Name,
                YearName = year.Name,
                VoucherId = result.VoucherId,
                VoucherNumber = result.VoucherNumber,
                VoucherDate = run.PayDate,
                Amount = result.Total,
                Status = PayrollPostingStatus.Posted,
                PostedUtc = DateTime.UtcNow,
                PostedBy = userName
            };
            // Saving after each voucher, not once at the end, means a later failure still leaves
            // every voucher posted so far recorded on the run.
            hr.PayrollPostings.Add(posting);
            // The voucher already exists in Accounting; if THIS save fails the run record
            // does not know about it and a re-post would double it - say so, loudly.
            try
            {
                await hr.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException ex)
            {
                throw new PayrollPostingException($"Voucher {result.VoucherNumber} was posted in Accounting but could not be recorded on the payroll run ({ex.GetBaseException().Message}). Do not post again - check Accounting > Journal Voucher.");
            }
            posted.Add(posting);
        }
        // The result lists the postings made, the heads created on the way, and the cost centres
        // skipped as already posted.
        return new PayrollPostResult(posted, created, skipped);
    }
    
    /// <summary>Reverses every posting of the run that is still posted - one reversing voucher in
    /// Accounting per posting, dated <paramref name="date"/> or the original voucher date, and
    /// carrying <paramref name="reason"/> (or a default text) as its narration.</summary>
    public async Task<IReadOnlyList<PayrollPosting>> ReverseAsync(int runId, DateTime? date = null, string? reason = null, string? userName = null, CancellationToken cancellationToken = default)
    {
        // The context is disposed in the finally block, so it is released whether reversing
        // succeeds or throws.
        HumanResourceDbContext hr = await this.hrFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            PayrollRun? found = await hr.PayrollRuns.Include(r => r.Postings).FirstOrDefaultAsync(r => r.Id == runId, cancellationToken);
            PayrollRun run = found ?? throw new PayrollPostingException("The payroll run does not exist.");
            // Reconciling first marks postings already reversed in Accounting, so they drop out of
            // the live list and are not reversed a second time.
            await this.ReconcileAsync(hr, run, cancellationToken);
            // Postings are reversed in cost centre code order.
            List<PayrollPosting> live = run.Postings.Where(p => p.Status == PayrollPostingStatus.Posted).OrderBy(p => p.CostCentreCode).ToList();
            if (live.Count == 0)
            {
                throw new PayrollPostingException($"Payroll run {run.SerialNumber} has nothing posted to reverse.");
            }
            List<FinancialYear> allYears = await this.years.ListAsync(cancellationToken);
            List<PayrollPosting> reversed = new List<PayrollPosting>();
            foreach (PayrollPosting record in live)
            {
                // The year is found by the name stored on the posting, not by date, so each
                // voucher is reversed in the books it was posted into.
                FinancialYear year = allYears.FirstOrDefault(y => string.Equals(y.Name, record.YearName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new PayrollPostingException($"The financial year {record.YearName} of voucher {record.VoucherNumber} no longer exists.");
                var service = new PostingService(new FixedYearDbContextFactory(this.yearContext, year, userName));
                PostingResult result;
                try
                {
                    // With no date given, the reversal takes the original voucher date; a blank or
                    // whitespace reason falls back to a text built from the run serial.
                    result = await service.ReverseAsync(
                        record.VoucherId,
                        date ?? record.VoucherDate,
                        string.IsNullOrWhiteSpace(reason) ? "Payroll " + run.SerialNumber + " posting reversed" : reason.Trim(),
                        userName,
                        cancellationToken);
                }
                catch (Accounting.Services.PostingException ex)
                {
                    // Postings reversed earlier in this loop are already saved as Reversed, so
                    // calling this again reverses only those still live.
                    throw new PayrollPostingException("Accounting refused to reverse voucher " + record.VoucherNumber + ": " + ex.Message);
                }
                record.Status = PayrollPostingStatus.Reversed;
                record.ReversedUtc = DateTime.UtcNow;
                record.ReversedBy = userName;
                record.ReversalVoucherNumber = result.VoucherNumber;
                // Saved per posting, so the run record matches Accounting after each reversal,
                // even if a later one fails.
                await hr.SaveChangesAsync(cancellationToken);
                reversed.Add(record);
            }
            return reversed;
        }
        finally
        {
            if (hr != null)
            {
                await hr.DisposeAsync();
            }
        }
    }
    
    private static async Task<SortedDictionary<string, CentreAmounts>> CentreAmountsAsync(HumanResourceDbContext hr, PayrollRun run, CancellationToken cancellationToken)
    {
        // All departments are loaded once into a dictionary, so each line's department lookup is
        // in memory.
        Dictionary<int, Department> departments = await hr.Departments.AsNoTracking().ToDictionaryAsync(d => d.Id, cancellationToken);
        var totals = new SortedDictionary<string, CentreAmounts>(StringComparer.OrdinalIgnoreCase);
        foreach (PayrollLine line in run.Lines)
        {
            Department? department = line.DepartmentId.HasValue && departments.TryGetValue(line.DepartmentId.Value, out Department? found) ? found : null;
            // A line with no department, an unknown department, or a blank cost centre code goes
            // to "GEN"; otherwise the trimmed code is the key, e.g. " CC1 " becomes "CC1".
            string key = string.IsNullOrWhiteSpace(department?.CostCentreCode) ? "GEN" : department.CostCentreCode.Trim();
            if (!totals.TryGetValue(key, out CentreAmounts? amounts))
            {
                amounts = new CentreAmounts();
                totals[key] = amounts;
            }
            amounts.Gross += line.Gross;
            amounts.Net += line.NetPay;
            amounts.Deductions += line.OtherDeductions;
            amounts.CardFees += line.CardFees;
            // PF and ESI each sum the employee and employer shares into one amount, which
            // PostAsync credits to a single payable head.
            amounts.Pf += line.PfEmployee + line.PfEmployer;
            amounts.Esi += line.EsiEmployee + line.EsiEmployer;
            amounts.EmployerContribution += line.EmployerContribution;
            amounts.FestivalFund += line.FestivalFund;
            amounts.KittySavings += line.KittySavings;
            amounts.FestivalFundPaidBack += line.FestivalFundPayout;
            amounts.KittySavingsPaidBack += line.KittySavingsPayout;
            amounts.Tds += line.Tds;
            amounts.ProfessionalTax += line.ProfessionalTax;
            amounts.Reimbursements += line.Reimbursements;
            // Department names are gathered once each, only for the missing-cost-centre message in
            // PostAsync.
            if (department != null && !amounts.Departments.Contains(department.Name))
            {
                amounts.Departments.Add(department.Name);
            }
        }
        // A centre whose gross sums to zero or less is dropped with all its other amounts, e.g. a
        // centre with gross 0 but reimbursements of 500 gets no voucher; keys are collected first
        // because a dictionary cannot be changed while it is enumerated.
        List<string> empty = totals.Where(a => a.Value.Gross <= 0m).Select(a => a.Key).ToList();
        foreach (string item in empty)
        {
            _ = totals.Remove(item);
        }
        return totals;
    }
    
    /// <summary>
    /// Counts the cost centres that would get a voucher but have no live posting; a missing or
    /// non-finalised run counts as 0. Reconciling first counts centres reversed in Accounting as
    /// pending again.
    /// </summary>
    public async Task<int> PendingCountAsync(int runId, CancellationToken cancellationToken = default)
    {
        await using HumanResourceDbContext hr = await this.hrFactory.CreateDbContextAsync(cancellationToken);
        PayrollRun? run = await hr.PayrollRuns.Include(r => r.Postings).Include(r => r.Lines).FirstOrDefaultAsync(r => r.Id == runId, cancellationToken);
        if (run == null || run.Status != PayrollStatus.Finalised)
        {
            return 0;
        }
        _ = await this.ReconcileAsync(hr, run, cancellationToken);
        // The set ignores case, matching the keys of the totals.
        HashSet<string> live = run.Postings.Where(p => p.Status == PayrollPostingStatus.Posted).Select(p => p.CostCentreCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
        SortedDictionary<string, CentreAmounts> totals = await PayrollAccountingService.CentreAmountsAsync(hr, run, cancellationToken);
        return totals.Keys.Count(code => !live.Contains(code));
    }
    
    /// <summary>Re-checks the run's postings against their vouchers, because Accounting allows
    /// these vouchers to be reversed from Journal Voucher directly, behind the run's back.
    /// Returns how many posting records changed.</summary>
    public async Task<int> ReconcileAsync(int runId, CancellationToken cancellationToken = default)
    {
        // Public entry point that opens its own context and returns 0 for a run that does not
        // exist.
        await using HumanResourceDbContext hr = await this.hrFactory.CreateDbContextAsync(cancellationToken);
        PayrollRun? run = await hr.PayrollRuns.Include(r => r.Postings).FirstOrDefaultAsync(r => r.Id == runId, cancellationToken);
        int result;
        if (run == null)
        {
            result = 0;
        }
        else
        {
            result = await this.ReconcileAsync(hr, run, cancellationToken);
        }
        return result;
    }
    
    /// <summary>A posting whose voucher has since been REVERSED in Accounting is marked Reversed,
    /// with the reversing voucher's number. Each voucher is read from the books of the posting's
    /// own financial year; a posting whose year no longer exists is skipped. Returns how many
    /// records changed.</summary>
    private async Task<int> ReconcileAsync(HumanResourceDbContext hr, PayrollRun run, CancellationToken cancellationToken)
    {
        // Only Posted records are checked; records already Reversed never change back.
        List<PayrollPosting> live = run.Postings.Where(p => p.Status == PayrollPostingStatus.Posted).ToList();
        if (live.Count == 0)
        {
            return 0;
        }
        List<FinancialYear> allYears = await this.years.ListAsync(cancellationToken);
        int changed = 0;
        foreach (PayrollPosting record in live)
        {
            // A posting whose year is no longer listed is left as Posted, because its voucher
            // cannot be read.
            FinancialYear? year = allYears.FirstOrDefault(y => string.Equals(y.Name, record.YearName, StringComparison.OrdinalIgnoreCase));
            if (year == null)
            {
                continue;
            }
            // Each posting opens the books of its own year, since postings of one run may sit in
            // different years.
            await using AccountingDbContext books = await this.yearContext.CreateDbContextForAsync(year, cancellationToken);
            Voucher? voucher = await books.Vouchers.AsNoTracking().FirstOrDefaultAsync(v => v.Id == record.VoucherId, cancellationToken);
            // A voucher that is missing from the books or not Reversed leaves the record as it is;
            // only an actual reversal changes it.
            if (voucher == null || voucher.Status != VoucherStatus.Reversed)
            {
                continue;
            }
            record.Status = PayrollPostingStatus.Reversed;
            record.ReversedUtc = DateTime.UtcNow;
            // "Accounting" as ReversedBy marks a reversal that was found in the books, not one
            // made through ReverseAsync.
            record.ReversedBy = "Accounting";
            // The reversing voucher is the one whose ReversalOfId points at the original; if none
            // is found the number stays null.
            record.ReversalVoucherNumber = await books.Vouchers.AsNoTracking().Where(v => v.ReversalOfId == voucher.Id).Select(v => v.SerialNumber).FirstOrDefaultAsync(cancellationToken);
            changed++;
        }
        // One save covers every changed record, and no save happens when nothing changed.
        if (changed > 0)
        {
            await hr.SaveChangesAsync(cancellationToken);
        }
        return changed;
    }
    
    public async Task<List<PayrollPosting>> PostingsAsync(int runId, CancellationToken cancellationToken = default)
    {
        await using HumanResourceDbContext hr = await this.hrFactory.CreateDbContextAsync(cancellationToken);
        List<PayrollPosting> records = await hr.PayrollPostings.AsNoTracking().Where(p => p.PayrollRunId == runId).ToListAsync(cancellationToken);
        // Sorting runs in memory after loading: by status value, then cost centre code, then
        // newest posting first within the same centre.
        return records.OrderBy(p => p.Status).ThenBy(p => p.CostCentreCode).ThenByDescending(p => p.PostedUtc).ToList();
    }
    
    /// <summary>A role's account: the code configured in HR Settings. If the books are MISSING
    /// it, and the code is still the shipped default for that role, the account is created
    /// through <see cref="ChartOfAccounts.EnsureHeadAsync"/>. An account the Admin has
    /// deliberately PUT IN its place is never created: a different code means "use that one",
    /// so a typo still fails loudly rather than silently spawning a spare head.
    /// The role is also CHECKED, not only assumed: the account's group must carry the role's
    /// account type, and an inactive account must not be picked either.
    /// Created heads come back (through <paramref name="created"/>) so the result names them.</summary>
    private static async Task<AccountHead> ResolveHeadAsync(AccountingDbContext acct, string code, (string, string, AccountType) role, string what, FinancialYear year, List<string> created)
    {
        // The role tuple carries the default code first, then the second value and the account
        // type that are passed to EnsureHeadAsync; the configured code is trimmed before the
        // lookup.
        string trimmed = code.Trim();
        AccountHead? head = await acct.AccountHeads.Include(h => h.Group).FirstOrDefaultAsync(h => h.Code == trimmed);
        if (head == null)
        {
            // Only the shipped DEFAULT code is created when it is genuinely missing.
            if (!string.Equals(trimmed, role.Item1, StringComparison.OrdinalIgnoreCase))
            {
                throw new PayrollPostingException($"The {what} account {trimmed} (HR Settings) does not exist in the books for {year.Name}.");
            }
            try
            {
                (AccountHead ensured, bool _) = await ChartOfAccounts.EnsureHeadAsync(acct, role.Item1, role.Item2, role.Item3);
                head = ensured;
            }
            catch (InvalidOperationException ex)
            {
                // Wrapping the creation error keeps PayrollPostingException the single error type
                // callers of PostAsync see.
                throw new PayrollPostingException(ex.Message);
            }
            // Adds a label such as "code - name (type label)" so the post result can name each
            // head it created.
            created.Add($"{head.Code} - {head.Name} ({AccountTypes.Label(role.Item3)})");
        }
        // A head with no group fails here too and is reported as an "unknown" account; a newly
        // created head is checked the same way.
        if (head.Group?.AccountType != role.Item3)
        {
            string? actual = head.Group is AccountGroup accountGroup ? AccountTypes.Label(accountGroup.AccountType) : null;
            throw new PayrollPostingException($"The {what} account {head.Code} - {head.Name} is a {actual ?? "unknown"} account; it must be a {AccountTypes.Label(role.Item3)} account. Change it in HR Settings.");
        }
        if (!head.IsActive)
        {
            throw new PayrollPostingException($"The {what} account {head.Code} - {head.Name} is inactive - reactivate it or choose another in HR Settings.");
        }
        return head;
    }
    
    /// <summary>
    /// Cuts text to its first max characters, e.g. a 210-character line text becomes 200;
    /// narrations use 500 and line texts use 200.
    /// </summary>
    private static string Trim(string text, int max)
    {
        if (text.Length > max)
        {
            return text.Substring(0, max);
        }
        return text;
    }
    /// <summary>Amounts for one cost centre, summed over its departments and their staffers.</summary>
    private sealed class CentreAmounts
    {
        /// <summary>
        /// Running sums over every line of the run mapped to one cost centre, filled in by
        /// CentreAmountsAsync and read by PostAsync to build that centre's voucher lines.
        /// </summary>
        public decimal Gross;
        public decimal Net;
        public decimal Deductions;
        public decimal CardFees;
        public decimal Pf;
        public decimal Esi;
        public decimal EmployerContribution;
        public decimal FestivalFund;
        public decimal KittySavings;
        public decimal FestivalFundPaidBack;
        public decimal KittySavingsPaidBack;
        public decimal Tds;
        public decimal Reimbursements;
        public decimal ProfessionalTax;
        /// <summary>
        /// Distinct department names mapped to this cost centre, used only to name them in the
        /// missing-cost-centre error.
        /// </summary>
        public readonly List<string> Departments = [];
    }
}
