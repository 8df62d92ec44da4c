/*
 * Builds the Education module's dashboard snapshot for a reference date from one database context:
 * six fixed cards followed by a variable list of notes. Every query written here is no-tracking.
 * Most figures are counted in the database, while receipts, open invoices, deposits and attendance
 * statuses are loaded as narrow projections and then split or summed in memory. The fees pace note
 * reuses the month projection and last month's total computed for the cards. The remaining notes
 * are added in a fixed order, each only when its count is non-zero or an upcoming examination
 * exists.
 */
using Best.Dashboard;
using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Services;

/// <summary>
/// The Education module's picture of the week: who is enrolled, what is billed and outstanding, how attendance
/// is tracking, any examination in hand, the library's overdues, and the admission pipeline.
/// </summary>
public static class EduSnapshot
{
    public static async Task<ModuleSnapshot> BuildAsync(
        EducationDbContext context, DateTime today, CancellationToken cancellationToken = default)
    {
        // Dropping the time of day makes comparisons such as DueDate < today treat the whole
        // reference day alike.
        today = today.Date;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // lastStart is day 1 of the previous month, so one receipt query covers both months; in
        // January AddMonths(-1) steps back into December of the prior year.
        var lastStart = monthStart.AddMonths(-1);

        var studying = await context.Students.AsNoTracking()
            .CountAsync(s => s.Status == StudentStatus.Studying, cancellationToken);
        var classes = await context.Classes.AsNoTracking().CountAsync(c => c.IsActive, cancellationToken);

        // Money in this month and last (the receipt's date, not when it was keyed, for a backdated entry).
        var receipts = await context.FeeReceipts.AsNoTracking()
            .Where(r => !r.IsCancelled && r.PaymentMode != PayMode.Deposit
                        && r.ReceiptDate >= lastStart && r.ReceiptDate <= today)
            .Select(r => new { r.ReceiptDate, r.Amount }).ToListAsync(cancellationToken);
        // Receipts from monthStart onward count to this month and the earlier ones (back to
        // lastStart) to last month. Cancelled and deposit-mode receipts were already left out by
        // the query.
        var collectedThisMonth = receipts.Where(r => r.ReceiptDate >= monthStart).Sum(r => r.Amount);
        var collectedLastMonth = receipts.Where(r => r.ReceiptDate < monthStart).Sum(r => r.Amount);
        var monthProjection = ModuleSnapshot.MonthProjection(collectedThisMonth, today);

        // Outstanding: invoice balances not yet settled.
        var invoices = await context.FeeInvoices.AsNoTracking()
            .Where(i => i.Status != InvoiceStatus.Cancelled && i.NetAmount > i.PaidAmount)
            .Select(i => new { i.StudentId, i.DueDate, Balance = i.NetAmount - i.PaidAmount })
            .ToListAsync(cancellationToken);
        // Open invoices are split by due date: before today is overdue, and today through 30 days
        // ahead is due soon. Invoices due later than that count only toward the outstanding card.
        var overdue = invoices.Where(i => i.DueDate < today).ToList();
        var dueSoon = invoices.Where(i => i.DueDate >= today && i.DueDate <= today.AddDays(30)).ToList();

        // Caution deposits held, students having left included until refunded.
        var madeDeposits = await context.CautionDeposits.AsNoTracking().Select(d => d.Amount).ToListAsync(cancellationToken);
        var refunded = await context.DepositRefunds.AsNoTracking().Select(r => r.DepositAmount).ToListAsync(cancellationToken);
        // Both lists are totalled over every row with no date or student filter, so the result is
        // all deposits ever taken less all refunds ever paid.
        var depositsHeld = madeDeposits.Sum() - refunded.Sum();

        // Attendance over the last seven days.
        var weekAgo = today.AddDays(-7);
        var records = await context.Attendances.AsNoTracking()
            .Where(a => a.Date >= weekAgo && a.Date <= today)
            .Select(a => a.Status)
            .ToListAsync(cancellationToken);
        // Each status is scored by AcademicRules.DayValue, and the mean is shown as a percentage
        // to one decimal. For example, 8 records scoring 7 in total give 7 × 100 / 8 = 87.5. With
        // no records the value stays null, so the card shows "-" and "not marked".
        decimal? attendance = records.Count == 0 ? null
            : Math.Round(records.Sum(AcademicRules.DayValue) * 100m / records.Count, 1);

        // Outstanding is Warn when any open invoice exists and Overdue is Bad when any is past
        // due. Attendance turns Warn only when a value exists and is below 75.
        var cards = new List<SnapshotCard>
        {
            new("Students on the rolls", studying.ToString("N0"), $"{classes} class(es)",
                SnapshotTone.Plain, "/education/students", "employee"),
            new("Fees collected this month", ModuleSnapshot.Money(collectedThisMonth),
                $"last month {ModuleSnapshot.Money(collectedLastMonth)}", SnapshotTone.Good, "/education/fee-receipts", "sale"),
            new("Fees outstanding", ModuleSnapshot.Money(invoices.Sum(i => i.Balance)),
                $"{invoices.Select(i => i.StudentId).Distinct().Count()} student(s)",
                invoices.Count > 0 ? SnapshotTone.Warn : SnapshotTone.Good, "/education/fee-invoices", "invoice"),
            new("Overdue", ModuleSnapshot.Money(overdue.Sum(i => i.Balance)), $"{overdue.Count} invoice(s) past the due date",
                overdue.Count > 0 ? SnapshotTone.Bad : SnapshotTone.Good, "/education/fee-invoices", "money_in"),
            new("Attendance, last 7 days", attendance is null ? "-" : $"{attendance:0.#}%",
                records.Count == 0 ? "not marked" : $"{records.Count(a => a == AttendanceStatus.Absent)} absence(s)",
                attendance is { } v && v < 75 ? SnapshotTone.Warn : SnapshotTone.Plain, "/education/attendance", "attendance"),
            new("Caution deposits held", ModuleSnapshot.Money(depositsHeld),
                "to refund when students leave", SnapshotTone.Plain, "/education/caution-deposits", "money_out"),
        };

        var notes = new List<SnapshotNote>();
        var against = ModuleSnapshot.Against(monthProjection, collectedLastMonth, "last month");
        // The note is Good when the projected month total is at least last month's collections,
        // otherwise Warn.
        notes.Add(new($"At this pace about {ModuleSnapshot.Money(monthProjection)} of fees will be collected this month" +
                      (against != null ? $" - {against}." : "."),
            monthProjection >= collectedLastMonth ? SnapshotTone.Good : SnapshotTone.Warn, "/education/fee-receipts"));

        if (dueSoon.Count > 0)
        {
            notes.Add(new($"{ModuleSnapshot.Money(dueSoon.Sum(i => i.Balance))} of fees fall due in the next 30 days " +
                          $"({dueSoon.Count} invoice(s)).", SnapshotTone.Plain, "/education/fee-invoices"));
        }

        // Only the count of the returned items is used, to prompt a fee run.
        var duesNow = await FeeRules.DueNowAsync(context, today, cancellationToken);
        if (duesNow.Count > 0)
        {
            notes.Add(new($"{duesNow.Count} fee instalment(s) are due to be invoiced.",
                SnapshotTone.Warn, "/education/fee-run"));
        }

        // Picks the nearest active examination starting today or later; ties on StartDate have no
        // further ordering.
        var exam = await context.Exams.AsNoTracking()
            .Where(e => e.IsActive && e.StartDate >= today)
            .OrderBy(e => e.StartDate).FirstOrDefaultAsync(cancellationToken);
        if (exam != null)
        {
            var daysAway = (exam.StartDate.Date - today).Days;
            // Unpaid candidates are counted only for an examination with a fee, as invoices linked
            // to it that are neither cancelled nor paid.
            var notPaid = exam.ExamFee > 0
                ? await context.FeeInvoices.AsNoTracking()
                    .CountAsync(i => i.ExamId == exam.Id && i.Status != InvoiceStatus.Cancelled
                                     && i.Status != InvoiceStatus.Paid, cancellationToken)
                : 0;
            // A session is a distinct (date, session) pair, de-duplicated in memory after loading.
            // Seat rows are reduced the same way, so halled counts sessions with at least one
            // seat. For example, papers on two dates, each with morning and afternoon sittings,
            // give 4 sessions; seats in 3 of them read "3 of 4".
            var totalSessions = (await context.ExamPapers.AsNoTracking()
                .Where(p => p.ExamId == exam.Id).Select(p => new { p.ExamDate, p.Session }).ToListAsync(cancellationToken))
                .Distinct().Count();
            var halled = (await context.HallSeats.AsNoTracking()
                .Where(h => h.ExamId == exam.Id).Select(h => new { h.ExamDate, h.Session }).ToListAsync(cancellationToken))
                .Distinct().Count();

            // The note warns only within 7 days of the start, and only if some session lacks halls
            // or some fee is unpaid.
            notes.Add(new($"{exam.Name} begins {(daysAway == 0 ? "today" : $"in {daysAway} day(s)")}: " +
                          $"halls allocated for {halled} of {totalSessions} session(s)" +
                          (notPaid > 0 ? $", examination fee not paid by {notPaid} candidate(s)." : "."),
                daysAway <= 7 && (halled < totalSessions || notPaid > 0) ? SnapshotTone.Warn : SnapshotTone.Plain,
                "/education/hall-allocation"));
        }

        // Counts active examinations that ended before today and are not marked published. Those
        // without an EndDate are never counted.
        var unpublished = await context.Exams.AsNoTracking()
            .CountAsync(e => e.IsActive && e.IsPublished == false && e.EndDate != null && e.EndDate < today, cancellationToken);
        if (unpublished > 0)
        {
            notes.Add(new($"{unpublished} finished examination(s) have results not yet published.",
                SnapshotTone.Warn, "/education/results"));
        }

        // Both applied and approved applications count as the pipeline still awaiting action.
        var pipeline = await context.Applications.AsNoTracking()
            .CountAsync(a => a.Status == ApplicationStatus.Applied || a.Status == ApplicationStatus.Approved, cancellationToken);
        if (pipeline > 0)
        {
            notes.Add(new($"{pipeline} admission application(s) waiting for a decision or to be admitted.",
                SnapshotTone.Plain, "/education/admissions"));
        }

        // A book counts as overdue while still issued with a due date before today.
        var booksDue = await context.BookIssues.AsNoTracking()
            .CountAsync(b => b.Status == BookIssueStatus.Issued && b.DueDate < today, cancellationToken);
        if (booksDue > 0)
        {
            notes.Add(new($"{booksDue} library book(s) are overdue.", SnapshotTone.Warn, "/education/book-issues"));
        }

        // The date passed on is the reference date with its time removed.
        return new ModuleSnapshot("Education", today, cards, notes);
    }
}
