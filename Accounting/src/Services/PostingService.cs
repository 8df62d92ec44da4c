using Accounting.Data;
using Accounting.Models;

using Best.Core.Entry;

using Microsoft.EntityFrameworkCore;

namespace Accounting.Services;

/// <summary>
/// The single door through which a voucher reaches the books.
///
/// Every place that writes a voucher - the manual entry Save, auto-posting
/// from a screen such as Cash Sale or Stock Purchase, the receipt and payment
/// screens, and the year-end closing - must come through here. There is no
/// second way to write one and no backdoor.
///
/// Nothing about how entries are saved leaks in here: no widget state, no view model,
/// no business object. The Save in a widget builds the request; this decides.
///
/// Concurrency: the serial number is taken from the SerialNumbers table, whose
/// row lock is held to the end of the enclosing SQL transaction. The whole
/// thing runs in one, and a clash when saving is retried - up to five
/// attempts in all.
/// </summary>
public class PostingService
{
    // IDbContextFactory, not a scoped context: a POS sale posts in a detached
    // scope, so there is no ambient context to share. One context - and with
    // it one connection - per posting attempt. The retry loop gets a fresh
    // context per attempt because a context that saw a failed SaveChanges is
    // poisoned.
    private IDbContextFactory<AccountingDbContext> factory;

    public PostingService(IDbContextFactory<AccountingDbContext> factory)
    {
        this.factory = factory;
    }

    /// <summary>
    /// The total number of tries, the first one included, not the number of retries.
    /// </summary>
    private const int MaxAttempts = 5;

    /// <summary>
    /// Post a voucher. <paramref name="userName"/> is who posts it - the
    /// controller resolves it from the request; null in tests.
    /// </summary>
    public async Task<PostingResult> PostAsync(VoucherRequest request,
                                               string userName = null,
                                               CancellationToken cancellationToken = default)
    {
        // The shape check needs no database, so it runs before any context is opened. It sits
        // outside the retry loop, so a bad shape is reported once.
        List<string> shape = VoucherRules.ShapeProblems(request.Lines);
        if (shape.Count > 0)
        {
            throw new PostingException(shape);
        }

        // The loop has no exit condition. It ends by returning, or by an exception. The catch
        // filters only match while attempt < MaxAttempts, so the failure on the fifth attempt
        // reaches the caller. A PostingException is never caught here, so a broken rule fails at
        // once and is not retried.
        for (int attempt = 1; ; attempt++)
        {
            // A fresh context for each attempt, disposed when the iteration ends. Nothing tracked
            // by a failed attempt carries over into the retry.
            await using AccountingDbContext context = await factory.CreateDbContextAsync(cancellationToken);
            // ??= keeps any provider the factory already installed and only falls back to the
            // caller's name when none was set, so audit stamps on this context name the poster.
            context.UserNameProvider ??= () => userName;
            try
            {
                // If the block is left without CommitAsync, disposing the transaction rolls it
                // back. Any counter bump from NextAsync is undone along with the insert.
                await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

                // --- Check every rule, collect every
                // problem, and throw once if there are any. Nothing is saved
                // until the list comes back empty.
                FiscalYearInfo year = await LoadYearAsync(context, cancellationToken);
                string dateProblem = VoucherRules.DateProblem(request.Date, year);
                if (dateProblem != null)
                {
                    throw new PostingException(dateProblem);
                }

                Dictionary<int, AccountHead> heads =
                    await LoadHeadsAsync(context, request.Lines, cancellationToken);
                List<string> headProblems = VoucherRules.HeadProblems(request.Type, request.Lines, heads, true);
                if (headProblems.Count > 0)
                {
                    throw new PostingException(headProblems);
                }

                List<string> costCentreProblems = await CostCentreProblemsAsync(context, request.Lines, cancellationToken);
                if (costCentreProblems.Count > 0)
                {
                    throw new PostingException(costCentreProblems);
                }

                // --- Build the header with its calculated figures
                // and allocate the serial number.
                Voucher voucher = Build(request, heads);
                (string serialColumn, string serialParameter) = AccountingSerials.For(request.Type);
                // The number is taken only after every check has passed and inside the
                // transaction, so a rejected voucher never consumes a serial.
                voucher.SerialNumber = await context.NextAsync(serialColumn, serialParameter);

                // --- Record who posts it, then save inside the
                // transaction.
                context.Vouchers.Add(voucher);
                voucher.CreatedBy = userName;

                await context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);

                // --- The header now carries its id and serial
                // number - done in EF Core, the id having already come back
                // from SaveChanges. There is no bundle to feed a form.
                return new PostingResult(voucher.Id, voucher.SerialNumber, voucher.TotalAmount);
            }
            catch (DbUpdateConcurrencyException) when (attempt < MaxAttempts)
            {
                // Another posting got the same serial number between this
                // one's read and its commit. The retry re-reads the counter
                // and gets the next one.
            }
            catch (DbUpdateException) when (attempt < MaxAttempts)
            {
                // The same race one layer down: the second insert hit the
                // serial's unique index. A fresh context re-reads the counter.
            }
        }
    }

    /// <summary>
    /// Reverse a posted voucher.
    ///
    /// The original is never edited and never deleted - that is what makes
    /// the books auditable. Instead a new voucher is posted that swaps every
    /// line's debit and credit and points back at the original.
    /// </summary>
    public async Task<PostingResult> ReverseAsync(int voucherId,
                                                  DateTime date,
                                                  string reason = null,
                                                  string userName = null,
                                                  CancellationToken cancellationToken = default)
    {
        for (int attempt = 1; ; attempt++)
        {
            await using AccountingDbContext context = await factory.CreateDbContextAsync(cancellationToken);
            context.UserNameProvider ??= () => userName;
            try
            {
                await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

                Voucher original = await context.Vouchers
                                                .Include(v => v.Lines)
                                                .FirstOrDefaultAsync(v => v.Id == voucherId, cancellationToken)
                                   ?? throw new PostingException("The voucher does not exist.");

                // A voucher that is already a reversal is refused here. The Reversed status check
                // below stops a second reversal of the same original.
                if (original.ReversalOfId != null)
                {
                    throw new PostingException(
                        $"Voucher {original.SerialNumber} is itself a reversal and cannot be reversed - post a new voucher instead.");
                }

                if (original.Status == VoucherStatus.Reversed)
                {
                    throw new PostingException($"Voucher {original.SerialNumber} has already been reversed.");
                }

                FiscalYearInfo year = await LoadYearAsync(context, cancellationToken);
                string dateProblem = VoucherRules.DateProblem(date, year);
                if (dateProblem != null)
                {
                    throw new PostingException(dateProblem);
                }

                // Only the calendar dates are compared. A reversal on the same day as the original
                // is allowed whatever the times.
                if (date.Date < original.Date.Date)
                {
                    throw new PostingException(
                        $"A reversal cannot be dated before the voucher it cancels ({original.Date:d}).");
                }

                // Each line of the reversal is built fresh, not created by
                // rewriting the original's lines in place.
                var reversed = original.Lines.OrderBy(l => l.LineNo).Select(l => new VoucherLineRequest(
                    l.AccountHeadId,
                    l.Credit,
                    l.Debit,
                    ReversalLineNarration(l.Narration),
                    l.CostCentreId)).ToList();

                // Build needs the heads to work out the Contra kind of the mirror entry.
                Dictionary<int, AccountHead> heads =
                    await LoadHeadsAsync(context, reversed, cancellationToken);

                var request = new VoucherRequest(
                    original.VoucherType,
                    date,
                    reversed,
                    ReversalNarration(original, reason),
                    original.ReferenceNo,
                    VoucherSource.Manual,
                    original.SerialNumber,
                    null);

                Voucher voucher = Build(request, heads);
                // This link is what the ReversalOfId check above reads, so a reversal can never
                // itself be reversed.
                voucher.ReversalOfId = original.Id;
                voucher.CreatedBy = userName;
                (string serialColumn, string serialParameter) = AccountingSerials.For(original.VoucherType);
                voucher.SerialNumber = await context.NextAsync(serialColumn, serialParameter);

                context.Vouchers.Add(voucher);
                // The original was loaded with tracking, so this status change is saved by the
                // same SaveChanges as the new voucher. The two commit or roll back together.
                original.Status = VoucherStatus.Reversed;

                await context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);

                return new PostingResult(voucher.Id, voucher.SerialNumber, voucher.TotalAmount);
            }
            catch (DbUpdateConcurrencyException) when (attempt < MaxAttempts)
            {
            }
            catch (DbUpdateException) when (attempt < MaxAttempts)
            {
            }
        }
    }

    /// <summary>
    /// Correct a voucher's words - narration and reference number - in place.
    ///
    /// These fields are not part of the figures, so rewriting them does not
    /// touch the amounts in the books. Nothing is posted: no new number and
    /// no reversal. VoucherRules.EditProblem decides whether the voucher may
    /// still be edited.
    /// </summary>
    public async Task UpdateWordsAsync(int voucherId,
                                       string narration,
                                       string referenceNo,
                                       string userName = null,
                                       CancellationToken cancellationToken = default)
    {
        await using AccountingDbContext context = await factory.CreateDbContextAsync(cancellationToken);
        context.UserNameProvider ??= () => userName;

        Voucher voucher = await context.Vouchers.FirstOrDefaultAsync(v => v.Id == voucherId, cancellationToken)
                          ?? throw new PostingException("The voucher does not exist.");

        FiscalYearInfo year = await LoadYearAsync(context, cancellationToken);
        // The edit rule is checked against the current financial year before any field is touched.
        // A refusal leaves the voucher unchanged.
        string problem = VoucherRules.EditProblem(voucher, year);
        if (problem != null)
        {
            throw new PostingException(problem);
        }

        // Blank or whitespace-only input clears the field to null. Anything else is stored
        // trimmed.
        voucher.Narration = string.IsNullOrWhiteSpace(narration) ? null : narration.Trim();
        voucher.ReferenceNo = string.IsNullOrWhiteSpace(referenceNo) ? null : referenceNo.Trim();
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Narration for one reversed line: "Reversal: &lt;original&gt;", truncated to the column.
    /// </summary>
    private static string ReversalLineNarration(string original)
    {
        if (string.IsNullOrWhiteSpace(original))
        {
            return null;
        }
        string text = "Reversal: " + original.Trim();
        // Capped at 200 characters. A longer result is cut, not rejected.
        return text.Length <= 200 ? text : text[..200];
    }

    /// <summary>
    /// Every chosen cost centre must exist and still be active.
    /// </summary>
    private static async Task<List<string>> CostCentreProblemsAsync(
        AccountingDbContext context,
        IReadOnlyList<VoucherLineRequest> lines,
        CancellationToken cancellationToken)
    {
        var problems = new List<string>();

        var ids = lines.Where(l => l.CostCentreId != null)
                       .Select(l => l.CostCentreId.Value)
                       .Distinct()
                       .ToList();
        // No cost centre chosen on any line means no query is needed.
        if (ids.Count == 0)
        {
            return problems;
        }

        Dictionary<int, CostCentre> centres = await context.CostCentres
                                                           .AsNoTracking()
                                                           .Where(c => ids.Contains(c.Id))
                                                           .ToDictionaryAsync(c => c.Id, cancellationToken);
        // The loop runs over the lines, not the distinct ids, so every line that uses a bad centre
        // gets its own message. Line numbers are 1-based, as on the screen.
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].CostCentreId is not int chosen)
            {
                continue;
            }

            if (!centres.TryGetValue(chosen, out CostCentre centre))
            {
                problems.Add($"Line {i + 1}: the cost centre does not exist.");
            }
            else if (!centre.IsActive)
            {
                problems.Add($"Line {i + 1}: the cost centre {centre.Name} is inactive - pick another.");
            }
        }

        return problems;
    }

    /// <summary>
    /// Narration for the reversing voucher: "Reversal of &lt;serial&gt;",
    /// followed by the reason after a dash when one is given, truncated to
    /// the column.
    /// </summary>
    private static string ReversalNarration(Voucher original, string reason)
    {
        string text = string.IsNullOrWhiteSpace(reason)
            ? "Reversal of " + original.SerialNumber
            : "Reversal of " + original.SerialNumber + " - " + reason.Trim();

        // Capped at 500 characters. A long reason is cut rather than failing the reversal.
        return text.Length <= 500 ? text : text[..500];
    }

    private static async Task<FiscalYearInfo> LoadYearAsync(AccountingDbContext context,
                                                            CancellationToken cancellationToken)
    {
        // SingleOrDefault expects at most one financial year row. With none, the poster is told
        // where to create one. With more than one, it throws.
        return await context.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken)
               ?? throw new PostingException(
                   "This set of books has no financial year defined - create the year in Administration > Financial Years.");
    }

    private static async Task<Dictionary<int, AccountHead>> LoadHeadsAsync(
        AccountingDbContext context,
        IReadOnlyList<VoucherLineRequest> lines,
        CancellationToken cancellationToken)
    {
        // Distinct means a head used on several lines is fetched once. A head id that does not
        // exist is simply absent from the dictionary.
        var ids = lines.Select(l => l.AccountHeadId).Distinct().ToList();
        return await context.AccountHeads.AsNoTracking()
                            .Where(h => ids.Contains(h.Id))
                            .ToDictionaryAsync(h => h.Id, cancellationToken);
    }

    /// <summary>
    /// Build the voucher header and its numbered lines from a request.
    ///
    /// The total is the sum of the debits. For a Contra, the kind is read off
    /// the lines, not off anything the caller asserted: the first debited
    /// head and the first credited head decide it.
    /// </summary>
    private static Voucher Build(VoucherRequest request, IReadOnlyDictionary<int, AccountHead> heads)
    {
        var voucher = new Voucher
        {
            VoucherType = request.Type,
            Date = request.Date.Date,
            Narration = request.Narration,
            ReferenceNo = request.ReferenceNo,
            Source = request.Source,
            SourceRef = request.SourceRef,
            LegacyId = request.LegacyId,
            Status = VoucherStatus.Posted,

            // Redundant with summing the lines, kept because the reports want
            // one indexed column rather than a join.
            TotalAmount = request.Lines.Sum(l => l.Debit),
        };

        // Line numbers start at 1 and follow the request's line order.
        int lineNumber = 1;
        foreach (VoucherLineRequest line in request.Lines)
        {
            voucher.Lines.Add(new VoucherLine
            {
                LineNo = lineNumber++,
                AccountHeadId = line.AccountHeadId,
                Debit = line.Debit,
                Credit = line.Credit,
                Narration = line.Narration,
                CostCentreId = line.CostCentreId,
            });
        }

        // Direction is simply which column holds the value.
        if (request.Type == VoucherType.Contra)
        {
            // First throws unless there is at least one line with a debit and one with a credit.
            // For a Contra, only the first of each decides the kind.
            VoucherLineRequest drawn = request.Lines.First(l => l.Debit > 0m);
            VoucherLineRequest credited = request.Lines.First(l => l.Credit > 0m);
            voucher.ContraKind = VoucherRules.ContraKindOf(heads[drawn.AccountHeadId], heads[credited.AccountHeadId]);
        }

        return voucher;
    }
}
