/*
 * Turns a legacy cash/bank book into vouchers in a financial year's database, in three stages.
 * ReadAsync loads the book, first exporting an .mdb to a temporary CSV folder unless it is given
 * an already exported folder. PreviewAsync plans the book against an existing or a guessed year
 * and reports counts, totals, rejects and warnings without writing anything. ImportAsync does the
 * write in one database transaction: WriteChartAsync builds or reuses heads, groups and bank
 * accounts and returns a ChartMap that turns planned lines into head ids, WriteOpeningsAsync adds
 * opening balances, then each voucher is checked and added in chunks. After the commit,
 * RunChecksAsync compares the books with the legacy figures, the year may be closed, and the log
 * is saved; stored vouchers are matched by LegacyId, so a repeat run adds only what is missing.
 */
using System.Diagnostics;
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Accounting.Import;

/// <summary>
/// Imports a year of the legacy Access cash/bank book into the target financial year's database, as real
/// <see cref="VoucherSource.Import"/> vouchers checked by the same <see cref="VoucherRules"/> as the rest of the app.
/// </summary>
public sealed class LegacyImportService
{
    /// <summary>
    /// After this many added vouchers ImportAsync saves and clears the change tracker, so tracked
    /// entities stay few; every chunk still belongs to the one transaction and rolls back with it.
    /// </summary>
    private const int ChunkSize = 500;
    private readonly FinancialYearService years;
    /// <summary>
    /// Opens a DbContext on the database of a given financial year; the preview, the opening
    /// comparison and the import each open their own.
    /// </summary>
    private readonly IFinancialYearContext yearContexts;
    /// <summary>
    /// Converts an .mdb file into a folder of CSV tables that LegacyCsvReader reads.
    /// </summary>
    private readonly ILegacyExporter exporter;
    /// <summary>
    /// Stores the finished import log; Save returns the path that ends up in the result.
    /// </summary>
    private readonly ImportLogStore logs;

    public LegacyImportService(
        FinancialYearService years,
        IFinancialYearContext yearContexts,
        ILegacyExporter exporter,
        ImportLogStore logs)
    {
        this.years = years;
        this.yearContexts = yearContexts;
        this.exporter = exporter;
        this.logs = logs;
    }

    /// <summary>Exports the *.mdb and reads it; nothing is written to any financial year until <see cref="ImportAsync"/>.</summary>
    public async Task<LegacyBook> ReadAsync(string mdbPath, CancellationToken cancellationToken = default)
    {
        // A folder the tables were already exported to (on a Windows PC) is read as it is.
        if (Directory.Exists(mdbPath))
        {
            // The path is trimmed of a trailing separator first, because GetFileName of
            // "...\1998\" would be empty; with it trimmed the folder name "1998" becomes the
            // book's source name.
            return await Task.Run(() => LegacyCsvReader.ReadFolder(mdbPath, Path.GetFileName(Path.TrimEndingDirectorySeparator(mdbPath))), cancellationToken);
        }

        // A new GUID in the name gives every call its own folder, so two reads never share or
        // delete each other's files.
        var folder = Path.Combine(Path.GetTempPath(), "best-legacy-csv-" + Guid.NewGuid().ToString("N"));
        try
        {
            // If the export or the read throws, the finally block below still removes the
            // temporary folder.
            await exporter.ExportAsync(mdbPath, folder, cancellationToken);
            // The source name is the .mdb file name, not the name of the temporary folder the CSVs
            // were read from.
            return await Task.Run(() => LegacyCsvReader.ReadFolder(folder, Path.GetFileName(mdbPath)), cancellationToken);
        }
        finally
        {
            // Cleanup failures are swallowed so they neither hide the result nor replace an
            // exception from the export; a folder that was never created raises
            // DirectoryNotFoundException, an IOException, and is ignored too.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Plans the import and tells what it would do. Clean perfection is not required: what cannot be read
    /// is listed by row and skipped, and a chart suggestion that is wrong can be corrected in
    /// <paramref name="overrides"/> (legacy head number → type) before <see cref="ImportAsync"/> is run.
    /// </summary>
    public async Task<LegacyPreview> PreviewAsync(
        LegacyBook book,
        int? targetYearId = null,
        IReadOnlyDictionary<string, AccountType>? overrides = null,
        CancellationToken cancellationToken = default)
    {
        // The guessed year is kept in the preview even when another target year is chosen.
        var guess = LegacyPlanner.GuessYear(book);
        // Archived years are included so a guess that matches an archived year is reported as a
        // problem rather than proposed as a new, overlapping year.
        var all = await years.ListAsync(includeArchived: true, cancellationToken);
        // Picks the chosen year, else a year with exactly the guessed dates, else a new year on
        // the guessed dates.
        var target = ResolveTarget(guess, all, targetYearId);

        // The plan checks dates against the target's own range, which is the existing year's range
        // whenever one was found.
        var plan = LegacyPlanner.Plan(book, target.Start, target.End, overrides);
        var imported = 0;
        // A year still to be created has no YearId and so no stored vouchers; imported stays 0
        // then.
        if (target.YearId is { } yearId)
        {
            // Cannot fail: ResolveTarget took YearId from this same list.
            var year = all.First(y => y.Id == yearId);
            // An archived year's database is not opened here; ResolveTarget has already set the
            // archived problem text.
            if (!year.IsArchived)
            {
                try
                {
                    await using var context = await yearContexts.CreateDbContextForAsync(year, cancellationToken);
                    // Ordinal comparison, the same as the lookup ImportAsync uses to skip vouchers
                    // that are already stored.
                    var done = plan.Vouchers.Select(v => v.LegacyId).ToHashSet(StringComparer.Ordinal);
                    var stored = await context.Vouchers.AsNoTracking()
                        .Where(v => v.LegacyId != null)
                        .Select(v => v.LegacyId!)
                        .ToListAsync(cancellationToken);
                    // Counts only stored ids that this plan also has, so vouchers from other
                    // legacy files do not count. Example: 300 planned, 120 stored legacy vouchers
                    // of which 100 match, giving AlreadyImported 100 and VouchersToImport 200.
                    imported = stored.Count(done.Contains);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A read failure becomes a warning and leaves imported at 0; cancellation is
                    // excluded by the filter and still propagates.
                    plan.Warnings.Add($"The database of {year.Name} could not be read to see what is already imported: {ex.GetBaseException().Message}");
                }
            }
        }

        // Null when no year ends the day before the target starts, or when that year's books
        // cannot be read.
        var opening = await CompareOpeningAsync(book, target, all, cancellationToken);
        // Dates come from every row of the book, including rows the plan rejected, so first and
        // last date describe the file itself.
        var entryDates = book.Rows.Where(r => r.Date != null).Select(r => r.Date!.Value).ToList();
        var lastEntry = entryDates.Count == 0 ? (DateTime?)null : entryDates.Max();

        // Only planned, non-rejected vouchers feed the counts and totals below.
        var valid = plan.Vouchers;
        // The same LegacyClosing call, with the vouchers accepted at write time, produces the
        // expected figures for the closing checks after an import.
        var (cash, bank) = LegacyPlanner.LegacyClosing(book, valid);
        // A copy, so inserting at the front does not change plan.Warnings.
        var warnings = new List<string>(plan.Warnings);
        // Whole days between the last entry and the year end, both cut to their date. Example:
        // last entry 15 March and year end 31 March give 16; no dated rows, or a last entry on or
        // after the end, give 0.
        var shortOfYearEnd = lastEntry is { } last && last.Date < target.End.Date ? (int)(target.End.Date - last.Date).TotalDays : 0;
        if (shortOfYearEnd > 0)
        {
            // Inserted at index 0 so the incomplete-copy warning is listed first.
            warnings.Insert(0, $"This file ends on {lastEntry:d}, {shortOfYearEnd} day(s) before the financial year ends ({target.End:d}) - it looks like an incomplete copy. " +
                               "Check that this is the real book (a fuller copy may be in a backup folder) before importing; the year is left open so the rest can be added.");
        }
        // Matches only a non-null comparison whose Matches is false; a null comparison adds no
        // warning.
        if (opening is { Matches: false } o)
        {
            warnings.Add($"The legacy opening balances differ from what {o.PreviousYear} closes with here (cash {o.CashDifference:N2}, bank {o.BankDifference:N2}). " +
                         "They are imported as the legacy file has them, no plug is made.");
        }
        // The preview only warns about a closed year; ImportAsync refuses to write into one.
        if (target.IsClosed)
        {
            warnings.Add($"The financial year {target.Name} is closed - reopen it under Administration > Financial Years before importing.");
        }

        // The type counters test the row's one-letter type. Receipts and payments total both
        // columns, deposits only the bank column and withdrawals only the cash column; transfers
        // are counted but not totalled. VouchersToImport leaves out the ones already stored.
        return new LegacyPreview
        {
            SourceName = book.SourceName,
            Rows = book.Rows.Count,
            FirstDate = entryDates.Count == 0 ? null : entryDates.Min(),
            LastDate = lastEntry,
            Year = guess,
            Target = target,
            Receipts = valid.Count(v => v.Row.Type == "R"),
            Payments = valid.Count(v => v.Row.Type == "P"),
            Deposits = valid.Count(v => v.Row.Type == "D"),
            Withdrawals = valid.Count(v => v.Row.Type == "W"),
            Transfers = valid.Count(v => v.Row.Type == "T"),
            ReceiptsTotal = Sum("R", r => r.Cash + r.Bank),
            PaymentsTotal = Sum("P", r => r.Cash + r.Bank),
            DepositsTotal = Sum("D", r => r.Bank),
            WithdrawalsTotal = Sum("W", r => r.Cash),
            OpeningCash = book.Cash is { } cashHead ? LegacyPlanner.OpeningNet(cashHead.Debit, cashHead.Credit) : 0m,
            OpeningBank = book.Banks.Sum(b => LegacyPlanner.OpeningNet(b.Debit, b.Credit)),
            ClosingCash = cash,
            ClosingBank = bank,
            VouchersToImport = valid.Count - imported,
            AlreadyImported = imported,
            Rejects = plan.Rejects,
            Warnings = warnings,
            Heads = plan.Heads,
            Opening = opening,
            DaysShortOfYearEnd = shortOfYearEnd
        };

        // Local function over the captured valid list. Example: Sum("R", r => r.Cash + r.Bank)
        // with one receipt of 50 cash and 0 bank returns 50.
        decimal Sum(string type, Func<LegacyRow, decimal> amount) =>
            valid.Where(v => v.Row.Type == type).Sum(v => amount(v.Row));
    }

    /// <summary>
    /// Decides where the import would go. A chosen id wins; otherwise a year with exactly the
    /// guessed dates is used; otherwise the guessed year is proposed as new, with a Problem when it
    /// overlaps an existing year. YearId stays null for a proposed new year.
    /// </summary>
    private static LegacyTarget ResolveTarget(LegacyYearGuess guess, List<FinancialYear> all, int? chosenId)
    {
        // Only the date parts are compared, so a time of day stored on either side does not break
        // the match.
        var existing = chosenId is { } id ? all.FirstOrDefault(y => y.Id == id)
                                          : all.FirstOrDefault(y => y.StartDate.Date == guess.Start.Date && y.EndDate.Date == guess.End.Date);

        if (existing is not null)
        {
            // An archived target is still returned, with its id, but carries the problem text
            // because it is read-only.
            var problem = existing.IsArchived
                ? existing.Name + " is archived - unarchive it first (an archived year is read-only)."
                : null;
            return new LegacyTarget
            {
                YearId = existing.Id,
                Name = existing.Name,
                Start = existing.StartDate,
                End = existing.EndDate,
                Problem = problem,
                IsClosed = !existing.IsOpen
            };
        }

        // A chosen id that is not in the list falls back to the guessed dates with a problem, and
        // no overlap check is made.
        if (chosenId is not null)
        {
            return new LegacyTarget { Name = guess.Name, Start = guess.Start, End = guess.End, Problem = "The chosen financial year does not exist." };
        }

        // Two ranges overlap when each one starts on or before the other ends. Example: a guess
        // from 1 April to 31 March overlaps an existing 1 January to 31 December. An exact match
        // was handled above, so any overlap found here has other dates.
        var overlapping = all.FirstOrDefault(y => guess.Start.Date <= y.EndDate.Date && guess.End.Date >= y.StartDate.Date);
        return new LegacyTarget
        {
            Name = guess.Name,
            Start = guess.Start,
            End = guess.End,
            Problem = overlapping is null
                ? null
                : $"A financial year already overlaps these dates ({overlapping.Name}, {overlapping.StartDate:d} to {overlapping.EndDate:d}) but with other dates - " +
                  "pick it as the target or fix it in Administration > Financial Years."
        };
    }

    /// <summary>Compares the legacy opening cash + bank with the closing of the year before the target's, if that year is in the books.</summary>
    private async Task<OpeningComparison?> CompareOpeningAsync(LegacyBook book, LegacyTarget target, List<FinancialYear> all, CancellationToken cancellationToken)
    {
        // The previous year is the one whose end date is the day before the target's start, e.g.
        // ending 31 March for a target starting 1 April.
        var previous = all.FirstOrDefault(y => y.EndDate.Date.AddDays(1) == target.Start.Date);
        if (previous is null)
        {
            // No previous year in the books means there is nothing to compare.
            return null;
        }

        try
        {
            await using var books = await yearContexts.CreateDbContextForAsync(previous, cancellationToken);
            // The trial balance is read from the previous year's own database.
            var trial = await Ledger.TrialBalanceAsync(books, cancellationToken: cancellationToken);
            // Closing nets are summed over all cash heads and, below, over all bank heads, so
            // several banks compare as one total against the legacy banks' sum.
            var cash = trial.Rows.Where(r => r.CashBankKind == CashBankKind.Cash).Sum(r => r.ClosingNet);
            var bank = trial.Rows.Where(r => r.CashBankKind == CashBankKind.Bank).Sum(r => r.ClosingNet);
            // Arguments in order: the previous year's name, its closing cash and bank, then the
            // legacy opening cash and the sum of the legacy bank openings.
            return new OpeningComparison(previous.Name, cash, bank,
                book.Cash is { } cb ? LegacyPlanner.OpeningNet(cb.Debit, cb.Credit) : 0m,
                book.Banks.Sum(b => LegacyPlanner.OpeningNet(b.Debit, b.Credit)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any read failure simply gives no comparison; cancellation is excluded by the filter
            // and still propagates.
            return null;
        }
    }

    /// <summary>
    /// Writes the import into the target year: the chart of accounts, the opening balances and the
    /// vouchers. One transaction for the whole write, so a broken file leaves nothing half-imported. The
    /// year is closed afterwards only when asked and when the file reaches the year end and every check passes.
    /// </summary>
    public async Task<LegacyImportResult> ImportAsync(
        LegacyBook book,
        LegacyImportOptions options,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Covers the whole import, including the checks and closing the year; the elapsed time
        // goes into the log and the result.
        var stopwatch = Stopwatch.StartNew();
        var log = new List<string>();
        // Every message goes to the log with a local-time stamp and, without it, to the optional
        // progress callback.
        void say(string text)
        {
            log.Add($"{DateTime.Now:HH:mm:ss}  {text}");
            progress?.Invoke(text);
        }

        say($"Legacy import of {options.SourceName} ({book.Rows.Count} entries) by {options.UserName}.");

        // Resolve (or create) the target year.
        var all = await years.ListAsync(includeArchived: true, cancellationToken);
        // Tells the caller whether this run created the year.
        var createdYear = false;
        FinancialYear year;
        if (options.TargetYearId is { } chosen)
        {
            // The chosen year is looked up among all years, archived ones included; an archived
            // one is refused just below.
            year = all.FirstOrDefault(y => y.Id == chosen) ?? throw new LegacyImportException("The chosen financial year does not exist.");
        }
        else
        {
            var guess = LegacyPlanner.GuessYear(book);
            // Name and dates from the options override the guess; a default DateTime means that
            // date was not given.
            var name = string.IsNullOrWhiteSpace(options.NewName) ? guess.Name : options.NewName.Trim();
            var start = options.NewStart == default ? guess.Start : options.NewStart;
            var end = options.NewEnd == default ? guess.End : options.NewEnd;
            try
            {
                // The year is created before the transaction below, so it stays even if the rest
                // of the import fails; FinancialYearException is rethrown as
                // LegacyImportException.
                year = await years.CreateAsync(name, start, end, copyChartFromYearId: null, options.UserName, cancellationToken);
            }
            catch (FinancialYearException ex)
            {
                throw new LegacyImportException(ex.Message, ex);
            }

            createdYear = true;
            say($"Created the financial year {year.Name} ({year.StartDate:d} - {year.EndDate:d}) with the default chart of accounts.");
        }

        // Applies to both a chosen and a newly created year.
        if (year.IsArchived)
        {
            throw new LegacyImportException($"{year.Name} is archived - unarchive it first.");
        }

        await using var context = await yearContexts.CreateDbContextForAsync(year, cancellationToken);
        // The context's user name for this run comes from the options.
        context.UserNameProvider = () => options.UserName;
        // SingleAsync expects exactly one FiscalYear row in the year's database and throws
        // otherwise.
        var fiscal = await context.FiscalYear.AsNoTracking().SingleAsync(cancellationToken);
        // The open status is read from the year's own database rather than from the list of years.
        if (fiscal.Status != FinancialYearStatus.Open)
        {
            throw new LegacyImportException($"The financial year {fiscal.Name} is closed - reopen it under Administration > Financial Years first.");
        }
        say($"Target: {fiscal.Name} ({fiscal.StartDate:d} - {fiscal.EndDate:d}).");

        // Planned again against the year's actual dates and the overrides, so the result can
        // differ from the preview if the year's dates differ from what the preview used.
        var plan = LegacyPlanner.Plan(book, fiscal.StartDate, fiscal.EndDate, options.TypeOverrides);
        foreach (var note in plan.Warnings)
        {
            say("Note: " + note);
        }

        var createdHeads = 0;
        var createdBanks = 0;
        var openingsWritten = 0;
        var imported = 0;
        var alreadyThere = 0;
        var extraWarnings = new List<string>();
        var writeRejects = new List<LegacyReject>();
        // Starts from the plan's warnings; the openings step appends its own, and warnings about
        // vouchers already stored are added after the commit.
        var warnings = new List<string>(plan.Warnings);

        // One transaction holds the chart, the openings and every voucher chunk; if anything
        // throws before CommitAsync, disposal rolls all of it back, including chunks already
        // saved.
        await using (var transaction = await context.Database.BeginTransactionAsync(cancellationToken))
        {
            var chart = await WriteChartAsync(context, book, plan, options.TypeOverrides, say, cancellationToken);
            createdHeads = chart.HeadsCreated;
            createdBanks = chart.BanksCreated;

            openingsWritten = await WriteOpeningsAsync(context, book, chart, fiscal, say, warnings, cancellationToken);
            // The openings are saved before the stored vouchers and heads are read below.
            await context.SaveChangesAsync(cancellationToken);

            // Maps LegacyId to the stored total; ToDictionaryAsync throws if two stored vouchers
            // share a LegacyId.
            var existing = await context.Vouchers.AsNoTracking()
                .Where(v => v.LegacyId != null)
                .Select(v => new { v.LegacyId, v.TotalAmount })
                .ToDictionaryAsync(v => v.LegacyId!, v => v.TotalAmount, StringComparer.Ordinal, cancellationToken);
            // Loaded after the chart was saved, so heads created in this run are present for the
            // head checks and for ContraKindOf.
            var heads = await context.AccountHeads.AsNoTracking().ToDictionaryAsync(h => h.Id, cancellationToken);

            say($"Writing {plan.Vouchers.Count} voucher(s)" + (existing.Count > 0 ? $" ({existing.Count} legacy voucher(s) are already in this year and will be left as they are)" : string.Empty) + "...");
            var inChunk = 0;
            foreach (var planned in plan.Vouchers)
            {
                // Cancelling between vouchers throws, and the transaction is not committed.
                cancellationToken.ThrowIfCancellationRequested();
                // A stored voucher is never changed; only its total is compared. Example: stored
                // 1,200.00 and file 1,250.00 give a warning and the voucher is left as it is.
                if (existing.TryGetValue(planned.LegacyId, out var storedTotal))
                {
                    alreadyThere++;
                    if (storedTotal != planned.Total)
                    {
                        extraWarnings.Add($"{planned.LegacyId}: the books have {storedTotal:N2}, the legacy file now has {planned.Total:N2} - not changed (vouchers are immutable; reverse and re-enter if it is right)");
                    }
                    continue;
                }

                // chart.Resolve turns each planned line into a head id; a key missing from the map
                // throws and aborts the whole import.
                var lines = planned.Lines.Select(l => new VoucherLineRequest(chart.Resolve(l), l.Debit, l.Credit, Narration: null)).ToList();
                // The checks run in stages: the date is checked only when the shape is right, and
                // the heads only when shape and date are right, so a reject carries the problems
                // of one stage.
                var problems = VoucherRules.ShapeProblems(lines);
                if (problems.Count == 0)
                {
                    var dateProblem = VoucherRules.DateProblem(planned.Date, fiscal);
                    if (dateProblem is not null)
                    {
                        problems.Add(dateProblem);
                    }
                }
                if (problems.Count == 0)
                {
                    problems.AddRange(VoucherRules.HeadProblems(planned.Type, lines, heads, checkActive: true));
                }

                if (problems.Count > 0)
                {
                    // The reject keeps the file row and the joined reasons, and the loop goes on
                    // with the next voucher.
                    writeRejects.Add(new LegacyReject(planned.Row.Line, planned.LegacyId, string.Join(" ", problems)));
                    continue;
                }

                // Both SourceRef and LegacyId carry the legacy id; LegacyId is what later runs and
                // the preview match on.
                var voucher = new Voucher
                {
                    VoucherType = planned.Type,
                    Date = planned.Date,
                    Narration = planned.Narration,
                    ReferenceNo = planned.Reference,
                    Source = VoucherSource.Import,
                    SourceRef = planned.LegacyId,
                    LegacyId = planned.LegacyId,
                    Status = VoucherStatus.Posted,
                    TotalAmount = planned.Total,
                    CreatedBy = options.UserName
                };
                // Line numbers start at 1 and follow the planned line order.
                var lineNo = 1;
                foreach (var line in lines)
                {
                    voucher.Lines.Add(new VoucherLine
                    {
                        LineNo = lineNo++,
                        AccountHeadId = line.AccountHeadId,
                        Debit = line.Debit,
                        Credit = line.Credit
                    });
                }
                // For a contra voucher, the first debit line gives the from head and the first
                // credit line the to head; both must be in the heads dictionary loaded above.
                if (planned.Type == VoucherType.Contra)
                {
                    var from = lines.First(r => r.Debit > 0).AccountHeadId;
                    var to = lines.First(r => r.Credit > 0).AccountHeadId;
                    voucher.ContraKind = VoucherRules.ContraKindOf(heads[from], heads[to]);
                }

                // Each voucher type has its own serial series and prefix; the next serial is taken
                // before the voucher is added.
                var (series, prefix) = AccountingSerials.For(planned.Type);
                voucher.SerialNumber = await SerialNumbers.NextAsync(context, series, prefix);
                context.Vouchers.Add(voucher);
                imported++;
                // Clearing detaches everything saved so far; the loop works from the untracked
                // heads dictionary and the chart map's ids, not from tracked entities.
                if (++inChunk >= ChunkSize)
                {
                    await context.SaveChangesAsync(cancellationToken);
                    context.ChangeTracker.Clear();
                    inChunk = 0;
                    say($"  {imported} voucher(s) written...");
                }
            }
            // Saves the last, partial chunk before the commit.
            await context.SaveChangesAsync(cancellationToken);
            context.ChangeTracker.Clear();

            await transaction.CommitAsync(cancellationToken);
        }

        // The rejected count adds the planner's rejects to the ones found while writing.
        say($"Vouchers: {imported} imported, {alreadyThere} already in the books, {plan.Rejects.Count + writeRejects.Count} rejected.");
        foreach (var note in extraWarnings)
        {
            warnings.Add(note);
            say("Note: " + note);
        }

        // The merged rejects are ordered by file row for the log and the result.
        var rejects = plan.Rejects.Concat(writeRejects).OrderBy(r => r.Line).ToList();
        // Row numbers must be unique, because ToDictionary throws on a duplicate key.
        var rows = book.Rows.ToDictionary(r => r.Line);
        foreach (var reject in rejects)
        {
            // The raw legacy row is appended to the log line; it is empty when no row has that
            // line number.
            var row = rows.TryGetValue(reject.Line, out var found) ? $"[{found.Type} {found.SlNo}.{found.SuNo} {found.Date:yyyy-MM-dd} cash {found.Cash:0.00} bank {found.Bank:0.00} bno '{found.Bno}' vno '{found.Vno}' \"{found.Desc.Trim()}\"]" : string.Empty;
            say($"REJECTED {reject.LegacyId} (file row {reject.Line}): {reject.Reason} {row}");
        }

        // Planner rejects are already absent from plan.Vouchers, so removing the write rejects
        // leaves the accepted set, which includes vouchers that were already stored.
        var accepted = plan.Vouchers.Where(v => writeRejects.All(w => w.LegacyId != v.LegacyId)).ToList();
        // The checks run after the commit, on the same context and against committed data.
        var checks = await RunChecksAsync(context, book, accepted, rejects.Count, cancellationToken);
        foreach (var check in checks)
        {
            say($"Check - {check.Name}: expected {check.Expected}, books {check.Actual} - {(check.Ok ? "OK" : "DIFFERENT")}{(check.Note is null ? string.Empty : $" ({check.Note})")}");
        }

        // DateTime.MinValue stands for an empty plan, so a file with no vouchers never counts as
        // reaching the year end.
        var lastDate = plan.Vouchers.Select(v => v.Date).DefaultIfEmpty(DateTime.MinValue).Max();
        // Closing needs all three: the file reaching the year end, every check passing, and
        // CloseAsync succeeding; each failure becomes a warning instead of an exception.
        if (options.CloseYearAfter)
        {
            if (lastDate.Date < fiscal.EndDate.Date)
            {
                warnings.Add($"The year was NOT closed: the file ends on {lastDate:d}, before the year ends ({fiscal.EndDate:d}), so it looks incomplete.");
                // warnings[^1] is the warning added on the line above.
                say("Not closed: " + warnings[^1]);
            }
            else if (!checks.All(c => c.Ok))
            {
                warnings.Add("The year was NOT closed: a check shows a difference (see the log).");
                say("Not closed: " + warnings[^1]);
            }
            else
            {
                try
                {
                    // The import is already committed, so a refusal to close leaves the imported
                    // data in place.
                    await years.CloseAsync(year.Id, options.UserName, cancellationToken);
                    say($"The financial year {year.Name} was closed.");
                }
                catch (FinancialYearException ex)
                {
                    warnings.Add("The year could not be closed: " + ex.Message);
                    say("Not closed: " + ex.Message);
                }
            }
        }

        stopwatch.Stop();
        say($"Done in {stopwatch.Elapsed.TotalSeconds:0.0} s.");

        // The log is saved under the year's name, and the returned path is part of the result.
        var logPath = logs.Save(year.Name, log);
        return new LegacyImportResult
        {
            YearName = year.Name,
            CreatedYear = createdYear,
            Imported = imported,
            AlreadyThere = alreadyThere,
            Rejects = rejects,
            Warnings = warnings,
            Checks = checks,
            Log = log,
            LogPath = logPath,
            HeadsCreated = createdHeads,
            BanksCreated = createdBanks,
            OpeningsWritten = openingsWritten,
            Elapsed = stopwatch.Elapsed
        };
    }

    /// <summary>Maps the legacy cash, banks and heads to the year's account head ids.</summary>
    private sealed class ChartMap
    {
        /// <summary>
        /// Head id of the year's cash account; Resolve returns it for every cash line.
        /// </summary>
        public int Cash { get; set; }
        /// <summary>Legacy head key (see <see cref="LegacyPlanner.HeadKey(string,string)"/>) → account head id.</summary>
        public Dictionary<string, int> Heads { get; } = new(StringComparer.Ordinal);
        /// <summary>Legacy bank number → account head id.</summary>
        public Dictionary<string, int> Banks { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts of heads and bank accounts this run added, as opposed to reused.
        /// </summary>
        public int HeadsCreated { get; set; }
        public int BanksCreated { get; set; }

        /// <summary>
        /// Cash lines ignore their Key; bank and head lines look their Key up, and the dictionary
        /// indexer throws when the key is missing.
        /// </summary>
        public int Resolve(PlannedLine line) => line.Kind switch
        {
            PlannedRefKind.Cash => Cash,
            PlannedRefKind.Bank => Banks[line.Key],
            _ => Heads[line.Key]
        };
    }

    /// <summary>
    /// Adds one account head per legacy head (under a new group when the legacy uses a two-level number),
    /// and one bank account with its head per legacy bank, on top of the year's default chart. An account
    /// or group already carrying the legacy number is reused, so a second run is not a second chart.
    /// </summary>
    private static async Task<ChartMap> WriteChartAsync(
        AccountingDbContext context,
        LegacyBook book,
        LegacyPlan plan,
        IReadOnlyDictionary<string, AccountType>? overrides,
        Action<string> say,
        CancellationToken cancellationToken)
    {
        // Filled in two passes: heads during the first pass, then again after the save below,
        // together with cash and banks.
        var map = new ChartMap();
        // Groups and heads are loaded tracked; entities added in this run are appended to these
        // lists, so lookups find them before they are saved.
        var groups = await context.AccountGroups.ToListAsync(cancellationToken);
        var heads = await context.AccountHeads.ToListAsync(cancellationToken);
        // Codes already taken, which UniqueCode consults and extends so new codes never clash.
        var codes = heads.Select(h => h.Code).ToHashSet(StringComparer.Ordinal);
        var groupCodes = groups.Select(g => g.Code).ToHashSet(StringComparer.Ordinal);
        // Head keys used by any planned voucher line; a new head whose key is not in this set is
        // described as unused.
        var usedKeys = plan.Vouchers.SelectMany(v => v.Lines).Where(l => l.Kind == PlannedRefKind.Head).Select(l => l.Key).ToHashSet(StringComparer.Ordinal);
        var existingGroups = 0;
        var existingHeads = 0;

        // Looks for the type's default root group by code and type, then for any top-level group
        // of that type, and fails the import when neither exists. Example: Income looks for "4000"
        // first.
        AccountGroup GroupFor(AccountType type) =>
            groups.FirstOrDefault(g => g.Code == RootCode(type) && g.AccountType == type)
            ?? groups.FirstOrDefault(g => g.ParentGroupId is null && g.Parent is null && g.AccountType == type)
            ?? throw new LegacyImportException("The year's chart of accounts has no " + AccountTypes.Label(type) + " group to put the legacy accounts in.");

        // Adds a new head to the chart. A blank name becomes "Account 12.3" for group 12, sub 3;
        // the code is made unique and the head joins the heads list so later lookups reuse it.
        async Task<AccountHead> AddHeadAsync(string code, string name, AccountGroup group, int legacyGroup, int legacySub, bool unused)
        {
            var head = new AccountHead
            {
                Code = UniqueCode(code, codes),
                Name = Limit(string.IsNullOrWhiteSpace(name) ? $"Account {legacyGroup}.{legacySub}" : name, 100),
                Group = group,
                CashBankKind = CashBankKind.None,
                LegacyGroupNo = legacyGroup,
                LegacySubNo = legacySub,
                Description = unused ? "Not used by any entry in the legacy year" : null
            };
            head.SerialNumber = await SerialNumbers.NextAsync(context, "AccountHead", "AH");
            context.AccountHeads.Add(head);
            heads.Add(head);
            map.HeadsCreated++;
            return head;
        }

        foreach (var head in plan.Heads)
        {
            // A legacy number that is not an integer aborts the import with LegacyImportException.
            var slno = ParseNumber(head.SlNo, "account number");
            // Overrides are keyed by the legacy head number; without one, the planner's suggested
            // type is used.
            var type = overrides is not null && overrides.TryGetValue(head.SlNo, out var overridden) ? overridden : head.Suggested;

            // Sub-accounts under this legacy number decide between a two-level chart (a group plus
            // heads) and a one-level one (a single head).
            var subs = book.Heads.Where(h => h.SlNo == head.SlNo && h.IsSub).ToList();
            var pendingHeads = new List<(string Key, AccountHead Head)>();
            if (subs.Count > 0)
            {
                // Two-level: one group per legacy group, then the heads under it. A group already carrying
                // the legacy group number is reused.
                var group = groups.FirstOrDefault(g => g.LegacyId == slno);
                // Groups are reused by their stored legacy number, not by their code.
                if (group is null)
                {
                    // Group codes are "G" plus three digits, e.g. legacy 7 gives "G007"; the new
                    // group sits under the root group of the chosen type.
                    group = new AccountGroup
                    {
                        Code = UniqueCode($"G{slno:000}", groupCodes),
                        Name = Limit(head.Name.Length == 0 ? $"Account {slno}" : head.Name, 100),
                        Parent = GroupFor(type),
                        AccountType = type,
                        LegacyId = slno
                    };
                    group.SerialNumber = await SerialNumbers.NextAsync(context, "AccountGroup", "AG");
                    context.AccountGroups.Add(group);
                    groups.Add(group);
                }
                else
                {
                    existingGroups++;
                }

                foreach (var sub in subs)
                {
                    // A sub-account number that is not an integer aborts the import as well.
                    var suno = ParseNumber(sub.SuNo, "sub-account number");
                    var key = LegacyPlanner.HeadKey(sub.SlNo, sub.SuNo);
                    // Reused by the legacy group and sub numbers stored on the head, whatever its
                    // code became.
                    var account = heads.FirstOrDefault(h => h.LegacyGroupNo == slno && h.LegacySubNo == suno);
                    if (account is null)
                    {
                        // Code is group and sub padded, e.g. 7 and 3 give "007.03".
                        account = await AddHeadAsync($"{slno:000}.{suno:00}", sub.Name, group, slno, suno, unused: !usedKeys.Contains(key));
                    }
                    else
                    {
                        existingHeads++;
                    }
                    pendingHeads.Add((key, account));
                }
            }
            else
            {
                // One-level: the legacy group number is the account code; a head already there under that
                // number is reused, else a new head is added.
                var key = LegacyPlanner.HeadKey(head.SlNo, "0");
                // A one-level head is stored with legacy sub number 0, and its code is the padded
                // group number, e.g. "007".
                var account = heads.FirstOrDefault(h => h.LegacyGroupNo == slno && h.LegacySubNo == 0);
                if (account is null)
                {
                    account = await AddHeadAsync($"{slno:000}", head.Name, GroupFor(type), slno, 0, unused: !usedKeys.Contains(key));
                }
                else
                {
                    existingHeads++;
                }
                pendingHeads.Add((key, account));
            }

            // Heads added in this run get their database ids only at the SaveChangesAsync below;
            // the loop after that save writes their map entries again.
            foreach (var (pendingKey, pendingHead) in pendingHeads)
            {
                map.Heads[pendingKey] = pendingHead.Id;
            }
        }

        // Prefers the cash head with code 1101, else any cash head, and fails the import when the
        // chart has none.
        var cash = heads.FirstOrDefault(h => h.Code == "1101" && h.CashBankKind == CashBankKind.Cash)
            ?? heads.FirstOrDefault(h => h.CashBankKind == CashBankKind.Cash)
            ?? throw new LegacyImportException("The year's chart of accounts has no Cash head (code 1101).");
        // Bank accounts are loaded tracked, and new ones are appended so later legacy banks can
        // find them.
        var bankAccounts = await context.BankAccounts.ToListAsync(cancellationToken);
        // New bank heads go under the group with code 1200; without it the import fails.
        var bankGroup = groups.FirstOrDefault(g => g.Code == "1200")
            ?? throw new LegacyImportException("The year's chart of accounts has no Bank Accounts group (code 1200).");
        // Keyed by the legacy bank number as written, ignoring case, the same as ChartMap.Banks.
        var bankHeads = new Dictionary<string, AccountHead>(StringComparer.OrdinalIgnoreCase);
        foreach (var bank in book.Banks)
        {
            var bno = ParseNumber(bank.Bno, "bank number");
            // An existing bank account with the same legacy number is reused with its head.
            var account = bankAccounts.FirstOrDefault(b => b.LegacyId == bno);
            AccountHead head;
            if (account is null)
            {
                // The next code is one above the highest numeric code among the bank group's
                // heads, with non-numeric codes counting as 0. Example: 1201 and 1202 give 1203;
                // no heads give the group code plus one, 1201, and 1201 is also used when the
                // group code is not numeric.
                var next = heads.Where(h => h.Group is not null && h.Group.Id == bankGroup.Id || h.AccountGroupId == bankGroup.Id)
                    .Select(h => int.TryParse(h.Code, out var code) ? code : 0).DefaultIfEmpty(0).Max();
                var code = next > 0 ? next + 1 : int.TryParse(bankGroup.Code, out var nextCode) ? nextCode + 1 : 1201;
                head = new AccountHead
                {
                    Code = UniqueCode(code.ToString(System.Globalization.CultureInfo.InvariantCulture), codes),
                    Name = Limit(bank.Name.Length == 0 ? $"Bank {bno}" : bank.Name, 100),
                    Group = bankGroup,
                    CashBankKind = CashBankKind.Bank
                };
                head.SerialNumber = await SerialNumbers.NextAsync(context, "AccountHead", "AH");
                context.AccountHeads.Add(head);
                heads.Add(head);
                // The bank account shares the head's name and is linked through the AccountHead
                // navigation, so both are inserted by the same save.
                account = new BankAccount { BankName = Limit(bank.Name.Length == 0 ? $"Bank {bno}" : bank.Name, 100), AccountHead = head, LegacyId = bno };
                account.SerialNumber = await SerialNumbers.NextAsync(context, "BankAccount", "BA");
                context.BankAccounts.Add(account);
                bankAccounts.Add(account);
                map.BanksCreated++;
            }
            else
            {
                // The reused account's head must be in the loaded heads; First throws otherwise.
                head = heads.First(h => h.Id == account.AccountHeadId);
            }
            bankHeads[bank.Bno] = head;
        }

        // Assigns database ids to every new group, head and bank account, so the passes below read
        // real ids.
        await context.SaveChangesAsync(cancellationToken);

        // A legacy head already on the chart under the right legacy number (re-run) is reused, so a second run is not a second chart.
        foreach (var head in plan.Heads)
        {
            // SlNo was already parsed with ParseNumber in the first pass, so a bad number has
            // already aborted the import before this point.
            var slno = int.Parse(head.SlNo, System.Globalization.CultureInfo.InvariantCulture);
            foreach (var sub in book.Heads.Where(h => h.SlNo == head.SlNo))
            {
                var suno = int.Parse(sub.SuNo, System.Globalization.CultureInfo.InvariantCulture);
                // Every head on the chart with these legacy numbers, whether created now or
                // earlier, gets its map entry set to its stored id.
                if (heads.FirstOrDefault(x => x.LegacyGroupNo == slno && x.LegacySubNo == suno) is { } existing)
                {
                    map.Heads[LegacyPlanner.HeadKey(sub.SlNo, sub.SuNo)] = existing.Id;
                }
            }
        }
        // Cash and bank ids are read only after the save, so new bank heads carry their real ids.
        map.Cash = cash.Id;
        foreach (var (number, head) in bankHeads)
        {
            map.Banks[number] = head.Id;
        }

        // Only created heads and banks are reported; reused groups are counted but not logged.
        say($"Chart: {map.HeadsCreated} account(s) created, {existingHeads} already there; {map.BanksCreated} bank account(s) created.");
        return map;
    }

    /// <summary>Writes the legacy cash and bank opening balances as <see cref="OpeningBalance"/> rows dated this year; the General Fund takes the difference so the books open balanced.</summary>
    private static async Task<int> WriteOpeningsAsync(
        AccountingDbContext context,
        LegacyBook book,
        ChartMap chart,
        FiscalYearInfo year,
        Action<string> say,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        // Loaded tracked, so changing an imported General Fund row below is saved by the caller's
        // next SaveChangesAsync.
        var existing = await context.OpeningBalances.ToListAsync(cancellationToken);
        var written = 0;
        // Running sum of debit minus credit over every opening except the General Fund's, which
        // the fund then offsets.
        decimal netOthers = 0m;

        // Cash, then each legacy bank.
        var wanted = new List<(int HeadId, string Label, decimal Net)>
        {
            (chart.Cash, "Cash", book.Cash is { } cashHead ? LegacyPlanner.OpeningNet(cashHead.Debit, cashHead.Credit) : 0m)
        };
        foreach (var bank in book.Banks)
        {
            // Each legacy bank's opening goes to the head mapped for its bank number; a bank
            // missing from the map throws.
            wanted.Add((chart.Banks[bank.Bno], "Bank " + bank.Name, LegacyPlanner.OpeningNet(bank.Debit, bank.Credit)));
        }

        // What is already on the books for those accounts. Re-running is safe: an identical opening is left
        // as it is, a different one is reported rather than doubled.
        foreach (var (headId, label, net) in wanted)
        {
            // Only the first existing opening of a head is looked at; its stored value, not the
            // file's, counts toward netOthers, so the fund balances what is really on the books.
            if (existing.FirstOrDefault(o => o.AccountHeadId == headId) is { } have)
            {
                var netHave = have.Debit - have.Credit;
                netOthers += netHave;
                if (netHave != net)
                {
                    warnings.Add($"{label}: an opening balance of {netHave:N2} is already there ({have.Source}); the legacy file says {net:N2}. Left as it is.");
                    say("Note: " + warnings[^1]);
                }
                continue;
            }

            netOthers += net;
            // A zero opening writes no row.
            if (net != 0m)
            {
                await AddOpeningAsync(context, headId, net, year);
                written++;
            }
        }

        // Accumulated Surplus / Deficit adjusts whatever the other opening balances do not, so the opening trial balance is finished.
        var (fund, _) = await ChartOfAccounts.EnsureHeadAsync(context, "3001", "General Fund (Accumulated Surplus / Deficit)", AccountType.Capital, cancellationToken);
        // Openings on heads other than cash, the legacy banks and the fund also count, so the fund
        // balances the whole opening trial balance.
        netOthers += existing.Where(o => o.AccountHeadId != fund.Id && wanted.All(w => w.HeadId != o.AccountHeadId)).Sum(o => o.Debit - o.Credit);
        var fundOpening = existing.FirstOrDefault(o => o.AccountHeadId == fund.Id);
        var netFund = fundOpening is null ? 0m : fundOpening.Debit - fundOpening.Credit;
        // The fund takes the opposite of everything else. Example: cash 1,000 debit and bank 4,000
        // debit give netOthers 5,000, needed -5,000, so a 5,000 credit.
        var needed = -netOthers;
        if (fundOpening is null)
        {
            if (needed != 0m)
            {
                await AddOpeningAsync(context, fund.Id, needed, year);
                written++;
            }
        }
        else if (netFund != needed && fundOpening.Source == OpeningBalanceSource.Import)
        {
            // A previous run of this import wrote it: refresh, so a re-run over fixed rows converges.
            fundOpening.Debit = needed > 0m ? needed : 0m;
            fundOpening.Credit = needed < 0m ? -needed : 0m;
            written++;
        }
        else if (netFund != needed)
        {
            warnings.Add($"The General Fund opening ({netFund:N2}) does not balance the other opening balances ({needed:N2} needed) and was not entered by this import, so it is left as it is.");
            say("Note: " + warnings[^1]);
        }

        say($"Opening balances: {written} written.");
        return written;
    }

    /// <summary>
    /// A positive net becomes a debit and a negative one a credit of its absolute value, dated the
    /// year's start and marked as imported.
    /// </summary>
    private static async Task AddOpeningAsync(AccountingDbContext context, int headId, decimal net, FiscalYearInfo year)
    {
        var opening = new OpeningBalance
        {
            AccountHeadId = headId,
            Debit = net > 0m ? net : 0m,
            Credit = net < 0m ? -net : 0m,
            AsOfDate = year.StartDate,
            Source = OpeningBalanceSource.Import
        };
        // The opening gets the next serial of its series before it is added; the caller saves it.
        opening.SerialNumber = await SerialNumbers.NextAsync(context, "OpeningBalance", "OB");
        context.OpeningBalances.Add(opening);
    }

    /// <summary>Compares the year's trial balance and voucher count with the legacy file.</summary>
    private static async Task<List<ImportCheck>> RunChecksAsync(
        AccountingDbContext context,
        LegacyBook book,
        List<PlannedVoucher> accepted,
        int rejected,
        CancellationToken cancellationToken)
    {
        var checks = new List<ImportCheck>();

        // The trial balance covers every voucher in the year, imported or not.
        var trial = await Ledger.TrialBalanceAsync(context, cancellationToken: cancellationToken);
        checks.Add(new ImportCheck("Debits equal credits", trial.ClosingDebit.ToString("N2"), trial.ClosingCredit.ToString("N2"), trial.IsBalanced));

        // A year may already hold vouchers not from this file; the cash / bank / surplus checks are expected
        // to differ then, and the note says so.
        var importedVouchers = await context.Vouchers.AsNoTracking().CountAsync(v => v.Source != VoucherSource.Import, cancellationToken);
        var others = importedVouchers;

        // Expected closing from the book and the accepted vouchers, which include vouchers that
        // were already stored.
        var (cash, bank) = LegacyPlanner.LegacyClosing(book, accepted);
        var cashBooks = trial.Rows.Where(r => r.CashBankKind == CashBankKind.Cash).Sum(r => r.ClosingNet);
        var bankBooks = trial.Rows.Where(r => r.CashBankKind == CashBankKind.Bank).Sum(r => r.ClosingNet);
        var note = others > 0 ? $"the year also holds {others} entry(ies) made in this app, so a difference is expected" : null;
        checks.Add(new ImportCheck("Closing cash = the legacy closing cash", cash.ToString("N2"), cashBooks.ToString("N2"), cashBooks == cash || others > 0, note));
        checks.Add(new ImportCheck("Closing bank = the legacy closing bank", bank.ToString("N2"), bankBooks.ToString("N2"), bankBooks == bank || others > 0, note));

        // Income minus expense from the books: ClosingNet is negated so a credit balance on income
        // counts as positive.
        var surplusBooks = trial.Rows.Where(r => AccountTypes.IsNominal(r.AccountType)).Sum(r => -r.ClosingNet);
        // Legacy key to the type of the head's group, for heads carrying a legacy number;
        // ToDictionary throws if two heads share a key.
        var types = (await context.AccountHeads.AsNoTracking().Include(h => h.Group).Where(h => h.LegacyGroupNo != null).ToListAsync(cancellationToken))
            .ToDictionary(h => LegacyPlanner.HeadKey(h.LegacyGroupNo!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), h.LegacySubNo!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)), h => h.Group.AccountType, StringComparer.Ordinal);
        decimal surplusFile = 0m;
        // Only receipts and payments move the surplus; deposits, withdrawals and transfers are
        // left out.
        foreach (var v in accepted.Where(v => v.Row.Type is "R" or "P"))
        {
            // The first head line decides whether the whole voucher total counts. Example: a 250
            // receipt to an income head and a 100 payment from an expense head give 150.
            var pupil = v.Lines.First(l => l.Kind == PlannedRefKind.Head);
            if (types.TryGetValue(pupil.Key, out var type) && AccountTypes.IsNominal(type))
            {
                surplusFile += v.Row.Type == "R" ? v.Total : -v.Total;
            }
        }
        checks.Add(new ImportCheck("Income minus expense = receipts minus payments on those accounts", surplusFile.ToString("N2"), surplusBooks.ToString("N2"), surplusBooks == surplusFile || others > 0, note));

        // Counts every imported voucher in the year, including vouchers from earlier runs or other
        // legacy files.
        var storedVouchers = await context.Vouchers.AsNoTracking().CountAsync(v => v.Source == VoucherSource.Import, cancellationToken);

        // The note appears whenever the figures differ, even when the check passes because of
        // other vouchers.
        checks.Add(new ImportCheck(
            "Vouchers in the books + rejected = rows in the file",
            $"{book.Rows.Count}",
            $"{storedVouchers + rejected}",
            storedVouchers + rejected == book.Rows.Count || others > 0,
            storedVouchers + rejected != book.Rows.Count ? "more vouchers than this file's rows can mean entries from another legacy file were imported earlier" : null));
        return checks;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Integer: surrounding white space and a leading sign are
    /// allowed, and anything else, empty text included, aborts the import.
    /// </summary>
    internal static int ParseNumber(string text, string what) =>
        int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new LegacyImportException($"The legacy {what} '{text}' is not a number.");

    /// <summary>The default-chart top group code under which the group's own new sub-groups and heads are added.</summary>
    private static string RootCode(AccountType type) => type switch
    {
        AccountType.Asset => "1000",
        AccountType.Liability => "2000",
        AccountType.Capital => "3000",
        AccountType.Income => "4000",
        _ => "5000"
    };

    /// <summary>
    /// Cuts text to at most max characters; shorter text is returned unchanged.
    /// </summary>
    private static string Limit(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>A code no other account has and that fits the 20-character code column; clashes get "-2", "-3" …</summary>
    internal static string UniqueCode(string wanted, HashSet<string> taken)
    {
        // The wanted code is cut to the 20-character code column.
        var code = Limit(wanted, 20);
        var n = 2;
        while (taken.Contains(code))
        {
            // A clash cuts the base to 17 characters before adding the suffix, e.g. a taken
            // "012.03" becomes "012.03-2", then "012.03-3".
            code = Limit(wanted, 17) + "-" + n;
            n++;
        }
        // The chosen code is added to the taken set, so later calls in the same run avoid it as
        // well.
        taken.Add(code);
        return code;
    }
}
