using Education.Data;
using Education.Models;

using Microsoft.EntityFrameworkCore;

using Best.Core.Entry;

namespace Education.Services;

/// <summary>
/// Fee invoices, receipts and dues - the money the office collects.
///
/// Three things an operator gets wrong if they're left to tick boxes, and that this approximates
/// instead: an invoice total must EQUAL its lines (a mismatch is money lost in the gap); a second
/// receipt against the same invoice has to bring the whole thing to "paid", not creep over it;
/// and library fines must be settled before a student is handed a No Due Certificate.
/// </summary>
public static class FeeRules
{
  /// <summary>An instalment is invoiced a fortnight before it falls due - time to be collected from.</summary>
  public const int InstalmentLeadDays = 15;

  public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

  /// <summary>Where a receipt came from, for the certificate - "From caution deposit" is one of the answers.</summary>
  public static string Label(PayMode mode) => mode switch
  {
    PayMode.Upi => "UPI",
    PayMode.DemandDraft => "Demand draft",
    PayMode.BankTransfer => "Bank transfer (RTGS / NEFT)",
    PayMode.Deposit => "From caution deposit",
    _ => mode.ToString()
  };

  // -- the invoice -------------------------------------------------------------------------

  /// <summary>
  /// Recomputes the totals and the status from the lines and what has been paid - always from those,
  /// never from a field someone last typed. Saving the lines after this means an invoice can never
  /// claim a total the lines do not add up to.
  /// </summary>
  public static void Recalculate(FeeInvoice invoice)
  {
    var order = 0;
    foreach (var line in invoice.Lines)
    {
      line.Amount = Round(line.Amount);
      // A concession is held to its own line's amount, so no line can go below zero, whatever was
      // typed.
      line.Concession = Math.Min(Round(line.Concession), line.Amount);
      // SortOrder is renumbered from 1 in the list's current order on every save, so removed lines
      // leave no gaps.
      line.SortOrder = ++order;
    }

    invoice.TotalAmount = invoice.Lines.Sum(l => l.Amount);
    invoice.ConcessionAmount = invoice.Lines.Sum(l => l.Concession);
    // The waiver is clamped to 0..FineAmount; the check in InvoiceProblems is what tells the
    // operator about it.
    invoice.FineWaived = Math.Min(Math.Max(0, invoice.FineWaived), invoice.FineAmount);
    // Worked example: lines 1,000.00 less 100.00 concession, plus a 50.00 fine less 20.00 waived,
    // gives a net of 930.00.
    invoice.NetAmount = invoice.TotalAmount - invoice.ConcessionAmount + invoice.FineAmount - invoice.FineWaived;

    // A cancelled invoice keeps its status; every other status is derived afresh, so paying in
    // full on a due of 930.00 gives Paid, and anything above zero but under it gives
    // PartlyPaid.
    if (invoice.Status != InvoiceStatus.Cancelled)
      invoice.Status = invoice.PaidAmount <= 0 ? InvoiceStatus.Pending
        : invoice.PaidAmount >= invoice.NetAmount ? InvoiceStatus.Paid
        : InvoiceStatus.PartlyPaid;
  }

  /// <summary>What is wrong with an invoice, if anything - checked before it is saved.</summary>
  public static List<string> InvoiceProblems(FeeInvoice invoice)
  {
    var problems = new List<string>();
    if (invoice.Lines.Count == 0) problems.Add("Add at least one fee line.");
    if (invoice.Lines.Any(l => l.FeeCategoryId <= 0)) problems.Add("Pick the fee category on every line (or remove the empty line).");
    if (invoice.Lines.Any(l => l.Amount <= 0)) problems.Add("Give every line an amount above zero.");
    if (invoice.Lines.Any(l => l.Concession < 0 || l.Concession > l.Amount))
      problems.Add("A concession cannot be more than the fee it is given on.");
    if (invoice.DueDate.Date < invoice.InvoiceDate.Date) problems.Add("The due date cannot be before the invoice date.");

    // The invoice must still cover what has been paid on it - cutting the lines under a paid
    // receipt would leave money collected against nothing.
    var net = invoice.Lines.Sum(l => l.Amount - l.Concession) + invoice.FineAmount - invoice.FineWaived;
    if (invoice.PaidAmount > 0 && net < invoice.PaidAmount)
      problems.Add($"{invoice.PaidAmount:N2} has already been received on this invoice - it cannot be cut below that.");

    if (invoice.FineWaived > invoice.FineAmount) problems.Add("No more of the late fee can be waived than was charged.");
    if (invoice.FineWaived > 0 && string.IsNullOrWhiteSpace(invoice.FineWaiverReason))
      problems.Add("Say why the late fee is waived.");

    return problems;
  }

  /// <summary>
  /// The late fine an invoice has earned by a date: days past due x the per-day rate, capped.
  /// Zero while it is not overdue, while the rate is unset, and once it is settled or cancelled.
  /// </summary>
  public static decimal LateFine(FeeInvoice invoice, DateTime asOf, EduSettings settings)
  {
    // Outstanding leaves the fine out, so a student who has paid every fee line but not the fine
    // stops earning more fine - the fine never fines itself.
    var outstanding = invoice.TotalAmount - invoice.ConcessionAmount - invoice.PaidAmount;
    var days = (asOf.Date - invoice.DueDate.Date).Days;
    if (settings.LateFinePerDay <= 0 || days <= 0 || outstanding <= 0 || invoice.Status == InvoiceStatus.Cancelled)
      return 0;

    // Worked example: 12 days late at 5.00 a day is 60.00; with LateFineMax at 50.00 the invoice
    // carries 50.00. A LateFineMax of zero or less means no cap.
    var fine = Round(days * settings.LateFinePerDay);
    return settings.LateFineMax > 0 ? Math.Min(fine, settings.LateFineMax) : fine;
  }

  /// <summary>The part of the late fine earned by the date that the invoice does not carry yet.</summary>
  public static decimal LateFineToAdd(FeeInvoice invoice, DateTime asOf, EduSettings settings)
    => Math.Max(0, LateFine(invoice, asOf, settings) - invoice.FineAmount);

  /// <summary>
  /// Adds to an invoice the late fine that has fallen due since it was last looked at. The fine is
  /// recomputed from the rate, the due date and today rather than accumulated day by day, so looking
  /// at an invoice twice on the same day adds it once.
  ///
  /// Only ever a charge (FineAmount), never a waiver. Returns the fine the invoice now carries.
  /// </summary>
  public static async Task<decimal> ApplyLateFineAsync(EducationDbContext context, int invoiceId, DateTime today,
    CancellationToken cancellationToken = default)
  {
    var invoice = await context.FeeInvoices.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == invoiceId, cancellationToken);
    if (invoice is null) return 0;

    var due = LateFine(invoice, today, await SettingsAsync(context, cancellationToken));
    // Only raises the fine, never lowers it, so a later rate cut or an earlier date leaves an
    // already charged fine in place; a call that changes nothing saves nothing.
    if (due > invoice.FineAmount)
    {
      invoice.FineAmount = due;
      Recalculate(invoice);
      await context.SaveChangesAsync(cancellationToken);
    }
    return invoice.FineAmount;
  }

  /// <summary>
  /// Recomputes what an invoice has been paid, and whether it is paid - always from the receipts,
  /// never from a field someone last typed (the same rule Recalculate applies to the lines).
  /// </summary>
  public static async Task RefreshPaidAsync(EducationDbContext context, int invoiceId,
    CancellationToken cancellationToken = default)
  {
    var invoice = await context.FeeInvoices.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == invoiceId, cancellationToken);
    if (invoice is null) return;

    // Cancelled receipts are left out, so cancelling a receipt and refreshing brings the invoice
    // back to PartlyPaid or Pending.
    var amounts = await context.FeeReceipts.Where(r => r.FeeInvoiceId == invoiceId && !r.IsCancelled)
      .Select(r => r.Amount).ToListAsync(cancellationToken);
    invoice.PaidAmount = amounts.Sum();
    Recalculate(invoice);
    await context.SaveChangesAsync(cancellationToken);
  }

  /// <summary>The same arithmetic as the form, but worth calling again at save time - a second
  /// receipt against the same invoice, typed before the first was saved, must not be counted twice.</summary>
  public static async Task<List<string>> ReceiptProblemsAsync(EducationDbContext context, FeeReceipt receipt,
    CancellationToken cancellationToken = default)
  {
    var problems = new List<string>();

    var invoice = await context.FeeInvoices.AsNoTracking().FirstOrDefaultAsync(i => i.Id == receipt.FeeInvoiceId, cancellationToken);
    if (invoice is null) { problems.Add("Pick the fee invoice."); return problems; }
    if (invoice.Status == InvoiceStatus.Cancelled) problems.Add($"Invoice {invoice.SerialNumber} is cancelled - nothing can be received on it.");
    if (receipt.ReceiptDate.Date < invoice.InvoiceDate.Date) problems.Add("The receipt cannot be dated before its invoice.");

    // The receipt's own row is left out, so re-saving an edited receipt is not checked against
    // itself. The nullable cast makes an empty set sum to null and so to 0, not fail.
    var alreadyReceived = await context.FeeReceipts
      .Where(r => r.FeeInvoiceId == invoice.Id && !r.IsCancelled && r.Id != receipt.Id)
      .Select(r => (decimal?)r.Amount).SumAsync(cancellationToken) ?? 0m;
    var stillOwed = invoice.NetAmount - alreadyReceived;
    // A cancelled receipt is not held to the amount still owed, so cancelling one is never blocked
    // by this check.
    if (!receipt.IsCancelled && receipt.Amount > stillOwed)
      problems.Add($"Only {stillOwed:N2} is owed on invoice {invoice.SerialNumber}.");

    return problems;
  }

  // -- generating a class's invoices --------------------------------------------------------

  /// <summary>A date in a month that has that many days.</summary>
  private static DateTime DayInMonth(int year, int month, int day) => new(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));

  /// <summary>
  /// The instalments a year's fee structure bills: every month from the fee's due month for a
  /// monthly fee, every three months for a quarterly one, once for an annual or one-time fee.
  /// The fees of a class that fall in the same billing are added together into one instalment.
  /// </summary>
  public static List<FeeInstalment> Instalments(IEnumerable<FeeStructure> structures, AcademicYear year)
  {
    var parts = new List<(FeeStructure Fee, int Index, string Period, DateTime Date)>();
    foreach (var fee in structures.Where(f => f.IsActive && f.AcademicYearId == year.Id))
    {
      var due = fee.DueDate.Date;
      switch (fee.Frequency)
      {
        case FeeFrequency.Monthly:
          var index = 0;
          // Walks every month of the year from the first of its start month, but bills only from
          // the fee's due month on; the index counts from the year start, so the same calendar
          // month gets the same index for every fee of the class.
          for (var month = new DateTime(year.StartDate.Year, year.StartDate.Month, 1);
               month <= year.EndDate.Date;
               month = month.AddMonths(1), index++)
            if (month >= new DateTime(due.Year, due.Month, 1))
              parts.Add((fee, index, month.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                DayInMonth(month.Year, month.Month, due.Day)));
          break;

        case FeeFrequency.Quarterly:
          // Three months from the first whole month of the year - four a year for an April start.
          var months = (year.EndDate.Year - year.StartDate.Year) * 12 + year.EndDate.Month - year.StartDate.Month + 1;
          for (var quarter = 0; quarter < Math.Max(1, (months + 2) / 3); quarter++)
          {
            var quarterDue = due.AddMonths(quarter * 3);
            // The first quarter is billed even if its due date falls after the year end; later
            // quarters only while they fall inside the year.
            if (quarter == 0 || quarterDue <= year.EndDate.Date)
              parts.Add((fee, quarter, $"Quarter {quarter + 1}", quarterDue));
          }
          break;

        // An annual fee bills ONE invoice in the year, at its own due date.
        case FeeFrequency.Annual:
          parts.Add((fee, 0, year.Name, due));
          break;

        default:
          parts.Add((fee, 0, "One time", due));
          break;
      }
    }

    // Fees that share class, index, frequency and period become one instalment: it is due on the
    // latest date among them and is billed at their summed amount.
    return parts.GroupBy(i => (i.Fee.ClassId, i.Index, i.Fee.Frequency, i.Period))
      .Select(g => new FeeInstalment(year.Id, g.Key.ClassId, g.Key.Frequency, g.Key.Period, g.Max(i => i.Date), g.Sum(i => i.Fee.Amount),
        g.Select(i => i.Fee.Id).ToList()))
      .OrderBy(i => i.DueDate).ThenBy(i => i.ClassId).ThenBy(i => i.Frequency).ToList();
  }

  /// <summary>
  /// The instalments that fall due by the date given plus the lead time - including ones overdue
  /// from earlier months that were never generated.
  /// </summary>
  public static List<FeeInstalment> DueInstalments(IEnumerable<FeeStructure> structures, AcademicYear year, DateTime asOn) =>
    Instalments(structures, year).Where(i => i.DueDate <= asOn.Date.AddDays(InstalmentLeadDays)).ToList();

  /// <summary>
  /// DueInstalments, read from the database - the current year, its fee structure, the students
  /// of each class and what has already been invoiced - keeping only the instalments some student
  /// has still to be invoiced for.
  /// </summary>
  public static async Task<List<FeeDue>> DueNowAsync(EducationDbContext context, DateTime asOn, CancellationToken cancellationToken = default)
  {
    var year = await context.AcademicYears.AsNoTracking()
      .Where(y => y.IsCurrent && y.IsActive)
      .OrderByDescending(y => y.StartDate).FirstOrDefaultAsync(cancellationToken);
    if (year is null) return new();

    var structures = await context.FeeStructures.AsNoTracking()
      .Where(f => f.AcademicYearId == year.Id && f.IsActive)
      .ToListAsync(cancellationToken);
    var due = DueInstalments(structures, year, asOn);
    if (due.Count == 0) return new();

    var classIds = due.Select(i => i.ClassId).Distinct().ToList();
    var classNames = await context.Classes.AsNoTracking()
      .Where(c => classIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);
    var students = await context.Students.AsNoTracking()
      .Where(s => classIds.Contains(s.ClassId) && s.AcademicYearId == year.Id && s.Status == StudentStatus.Studying)
      .Select(s => new { s.Id, s.ClassId }).ToListAsync(cancellationToken);
    var periods = due.Select(i => i.Period).Distinct().ToList();
    // Exam-fee invoices (ExamId set) are left out here, so an exam whose name matches a period
    // does not count as that instalment.
    var invoiced = (await context.FeeInvoices.AsNoTracking()
      .Where(i => i.AcademicYearId == year.Id && i.ExamId == null && i.Status != InvoiceStatus.Cancelled && i.Period != null
        && periods.Contains(i.Period))
      .Select(i => new { i.StudentId, i.Period }).ToListAsync(cancellationToken))
      .Select(i => (i.StudentId, i.Period!)).ToHashSet();

    return due.Select(i =>
    {
      var classStudents = students.Where(s => s.ClassId == i.ClassId).ToList();
      return new FeeDue(i, classNames.GetValueOrDefault(i.ClassId) ?? "-", classStudents.Count,
        classStudents.Count(s => !invoiced.Contains((s.Id, i.Period))));
    }).Where(d => d.ToInvoice > 0).ToList();
  }

  /// <summary>
  /// Invoices every student of a class for one instalment, each with that instalment's lines.
  /// A student who already holds an invoice for the period is not charged a second one.
  /// Each invoice takes the next running number and is saved on its own.
  /// </summary>
  public static async Task<(int Made, string? Skipped)> GenerateAsync(EducationDbContext context,
    int yearId, int classId, string? period, DateTime invoiceDate, DateTime? dueDate, string user,
    CancellationToken cancellationToken = default, FeeFrequency? frequency = default)
  {
    var structures = await context.FeeStructures.AsNoTracking().Include(f => f.FeeCategory)
      .Where(f => f.AcademicYearId == yearId && f.ClassId == classId && f.IsActive && (frequency == null || f.Frequency == frequency))
      .OrderBy(f => f.FeeCategory.Code).ToListAsync(cancellationToken);
    if (structures.Count == 0)
      return (0, frequency is null ? "This class has no fee structure for the year - add it under Fee Structure first."
        : "This class has no fee charged that often in the year.");

    // A blank period is stored as null, so the duplicate check below matches invoices made without
    // a period.
    period = string.IsNullOrWhiteSpace(period) ? null : period.Trim();
    // Without a due date given, the last one the year's structure covers - never before the invoice date.
    var due = (dueDate ?? structures.Max(f => f.DueDate)).Date;
    // Worked example: structures due on 10 April, invoiced on 20 April, give a due date of 20
    // April.
    if (due < invoiceDate.Date) due = invoiceDate.Date;

    var students = await context.Students.AsNoTracking()
      .Where(s => s.ClassId == classId && s.AcademicYearId == yearId && s.Status == StudentStatus.Studying)
      .OrderBy(s => s.SerialNumber).ToListAsync(cancellationToken);

    var done = await context.FeeInvoices.AsNoTracking()
      .Where(i => i.AcademicYearId == yearId && i.ExamId == null && i.Status != InvoiceStatus.Cancelled && i.Period == period)
      .Select(i => i.StudentId).ToListAsync(cancellationToken);

    var made = 0;
    foreach (var student in students.Where(s => !done.Contains(s.Id)))
    {
      var invoice = new FeeInvoice
      {
        StudentId = student.Id,
        AcademicYearId = yearId,
        InvoiceDate = invoiceDate.Date,
        DueDate = due,
        Period = period,
        CreatedUtc = DateTime.UtcNow,
        CreatedBy = user,
        Lines = structures.Select(f => new FeeInvoiceLine
        {
          FeeCategoryId = f.FeeCategoryId,
          Description = f.FeeCategory.Name,
          Amount = f.Amount,
          // The student's concession is a percentage of each fee.
          Concession = Round(f.Amount * student.ConcessionPercent / 100),
        }).ToList(),
      };
      // Each invoice is saved as soon as it is made, so should one fail partway, the invoices
      // already saved stay, and a rerun skips those students.
      invoice.SerialNumber = await SerialNumbers.NextAsync(context, "EduFeeInvoice", "FI");
      Recalculate(invoice);
      context.FeeInvoices.Add(invoice);
      await context.SaveChangesAsync(cancellationToken);
      made++;
    }

    return (made, made == 0 ? "Every student of the class already has this invoice." : null);
  }

  /// <summary>Invoices every instalment that is due now, for every class it falls on.</summary>
  public static async Task<(int Made, string? Skipped)> GenerateDueAsync(EducationDbContext context, DateTime asOn, string user,
    CancellationToken cancellationToken = default)
  {
    var made = 0;
    foreach (var due in await DueNowAsync(context, asOn, cancellationToken))
    {
      // The instalment's frequency is passed on, so only the fees of that billing are put on the
      // invoice, not every fee of the class.
      var result = await GenerateAsync(context, due.Instalment.YearId, due.Instalment.ClassId, due.Instalment.Period, asOn.Date,
        due.Instalment.DueDate, user, cancellationToken, due.Instalment.Frequency);
      made += result.Made;
    }
    return (made, made == 0 ? "No fee instalment is due to be invoiced." : null);
  }

  /// <summary>
  /// One Examination Fee invoice per candidate of the exam - a marksheet is not issued until the
  /// Examination Fee is paid. A candidate is any studying student of a class with a paper in the
  /// plan; one who already holds an Examination Fee invoice for the exam is not billed twice.
  /// </summary>
  public static async Task<(int Made, string? Skipped)> GenerateExamFeesAsync(EducationDbContext context,
    int examId, DateTime invoiceDate, DateTime dueDate, string user, CancellationToken cancellationToken = default)
  {
    var exam = await context.Exams.AsNoTracking().Include(e => e.Papers)
      .FirstOrDefaultAsync(e => e.Id == examId, cancellationToken);
    if (exam is null) return (0, "Pick the examination.");
    if (exam.ExamFee <= 0) return (0, $"{exam.Name} has no examination fee - type it on the examination first.");

    var category = await context.FeeCategories.AsNoTracking()
      .Where(c => c.Kind == FeeKind.Examination && c.IsActive).OrderBy(c => c.Id).FirstOrDefaultAsync(cancellationToken);
    if (category is null) return (0, "Add a fee category of kind Examination first (Fee Categories).");

    var classIds = exam.Papers.Select(p => p.ClassId).Distinct().ToList();
    if (classIds.Count == 0) return (0, $"{exam.Name} has no papers yet - make its schedule first.");

    var students = await context.Students.AsNoTracking()
      .Where(s => classIds.Contains(s.ClassId) && s.Status == StudentStatus.Studying)
      .OrderBy(s => s.SerialNumber).ToListAsync(cancellationToken);
    var done = await context.FeeInvoices.AsNoTracking()
      .Where(i => i.ExamId == examId && i.Status != InvoiceStatus.Cancelled)
      .Select(i => i.StudentId).ToListAsync(cancellationToken);

    var made = 0;
    foreach (var student in students.Where(s => !done.Contains(s.Id)))
    {
      var invoice = new FeeInvoice
      {
        StudentId = student.Id,
        AcademicYearId = exam.AcademicYearId,
        InvoiceDate = invoiceDate.Date,
        DueDate = dueDate.Date < invoiceDate.Date ? invoiceDate.Date : dueDate.Date,
        ExamId = exam.Id,
        Period = exam.Name.Length > 60 ? exam.Name[..60] : exam.Name,
        CreatedUtc = DateTime.UtcNow,
        CreatedBy = user,
        Lines = new List<FeeInvoiceLine>
        {
          new() { FeeCategoryId = category.Id, Description = "Examination fee - " + exam.Name, Amount = exam.ExamFee },
        },
      };
      invoice.SerialNumber = await SerialNumbers.NextAsync(context, "EduFeeInvoice", "FI");
      Recalculate(invoice);
      context.FeeInvoices.Add(invoice);
      await context.SaveChangesAsync(cancellationToken);
      made++;
    }
    return (made, made == 0 ? "Every candidate already has the examination fee invoice." : null);
  }

  /// <summary>Gate: a marksheet is held until its Examination Fee is paid. True when the exam has no fee,
  /// or a PAID examination-fee invoice for this exam and student exists.</summary>
  public static async Task<bool> ExamFeePaidAsync(EducationDbContext context, int examId, int studentId,
    CancellationToken cancellationToken = default)
  {
    var fee = await context.Exams.AsNoTracking().Where(e => e.Id == examId).Select(e => e.ExamFee).FirstOrDefaultAsync(cancellationToken);
    // An exam that is not found reads as a fee of 0 and so lets the marksheet through.
    if (fee <= 0) return true;
    return await context.FeeInvoices.AsNoTracking().AnyAsync(i => i.ExamId == examId && i.StudentId == studentId
      && i.Status == InvoiceStatus.Paid, cancellationToken);
  }

  // -- the caution deposit and the No Due Certificate --------------------------------------

  /// <summary>
  /// What a student's caution deposit still covers: everything taken in, less what has already been
  /// handed back and what No Due Certificates not yet refunded have set against it - so a second
  /// certificate cannot be issued against the same money.
  /// </summary>
  public static async Task<decimal> DepositHeldAsync(EducationDbContext context, int studentId, CancellationToken cancellationToken = default)
  {
    var deposits = await context.CautionDeposits.Where(d => d.StudentId == studentId)
      .Select(d => d.Amount).ToListAsync(cancellationToken);

    var refunded = await context.DepositRefunds.Where(r => r.StudentId == studentId)
      .Select(r => new { r.DepositAmount, r.NoDueCertificateId }).ToListAsync(cancellationToken);
    // A certificate whose deposit has already been refunded is counted through its refund, not a
    // second time through its DuesAdjusted.
    var refundedIds = refunded.Select(r => r.NoDueCertificateId).ToList();

    var adjusted = await context.NoDueCertificates
      .Where(n => n.StudentId == studentId && n.DuesAdjusted > 0 && !refundedIds.Contains(n.Id))
      .Select(n => n.DuesAdjusted).ToListAsync(cancellationToken);

    // Worked example: a 5,000.00 deposit, with a certificate that set off 1,200.00 and has no
    // refund yet, leaves 3,800.00 held.
    return deposits.Sum() - refunded.Sum(r => r.DepositAmount) - adjusted.Sum();
  }

  /// <summary>
  /// What stands between a student and a No Due Certificate - uncollected fees, library fines and
  /// books still out - together with the caution deposit held.
  /// </summary>
  public static async Task<StudentDues> DuesAsync(EducationDbContext context, int studentId, CancellationToken cancellationToken = default)
  {
    var invoices = await context.FeeInvoices.AsNoTracking()
      .Where(i => i.StudentId == studentId && i.Status != InvoiceStatus.Cancelled)
      .Select(i => new { i.NetAmount, i.PaidAmount }).ToListAsync(cancellationToken);

    var books = await context.BookIssues.AsNoTracking().Where(b => b.StudentId == studentId).ToListAsync(cancellationToken);

    var deposit = await DepositHeldAsync(context, studentId, cancellationToken);

    return new StudentDues(
      invoices.Sum(i => Math.Max(0, i.NetAmount - i.PaidAmount)),
      books.Sum(b => b.FineDue),
      books.Count(b => b.Status == BookIssueStatus.Issued),
      deposit);
  }

  /// <summary>null = there is nothing to stop the certificate; otherwise the reason, worded for the counter.</summary>
  public static string? NoDueProblem(StudentDues dues, bool adjustFromDeposit, string studentName)
  {
    if (dues.BooksOut > 0)
      return $"{studentName} still has {dues.BooksOut} library book(s) - they must be returned (or marked lost) first.";

    if (dues.Money > 0 && !adjustFromDeposit)
      return $"{studentName} still owes {dues.Money:N2} ({dues.Note}). Collect it, or tick Adjust from the caution deposit ({dues.DepositHeld:N2} held).";

    // The check runs against the deposit held, so money an earlier unrefunded certificate set off
    // is no longer there to cover new dues.
    if (dues.Money > 0 && dues.DepositHeld < dues.Money)
      return $"The caution deposit held ({dues.DepositHeld:N2}) does not cover what is owed ({dues.Money:N2}: {dues.Note}). Collect the difference first.";

    return null;
  }

  /// <summary>
  /// Issues a student's No Due Certificate. When money is owed, the student's outstanding invoices
  /// are settled against the caution deposit - a receipt each, with PayMode.Deposit, so the fee
  /// reports stay true - and unpaid library fines are marked paid from it. A book still out refuses
  /// the certificate outright.
  /// </summary>
  public static async Task<(NoDueCertificate? Certificate, string? Problem)> IssueNoDueAsync(EducationDbContext context,
    int studentId, bool adjustFromDeposit, string? remarks, string user, DateTime today,
    CancellationToken cancellationToken = default)
  {
    var student = await context.Students.AsNoTracking().FirstOrDefaultAsync(s => s.Id == studentId, cancellationToken);
    if (student is null) return (null, "Pick the student.");

    var dues = await DuesAsync(context, studentId, cancellationToken);
    // Books still out stop the certificate before any transaction is begun, whether or not a
    // deposit set-off was asked for.
    if (dues.BooksOut > 0)
      return (null, NoDueProblem(dues, adjustFromDeposit, student.Name)!);

    // The certificate and the receipts it settles are committed together or not at all.
    await using var tx = await context.Database.BeginTransactionAsync(cancellationToken);

    var settled = 0m;
    if (dues.Money > 0)
    {
      var problem = NoDueProblem(dues, adjustFromDeposit, student.Name);
      // Returning here disposes of the transaction without a commit, so nothing is written.
      if (problem is not null) return (null, problem);

      var invoices = await context.FeeInvoices.Include(i => i.Lines)
        .Where(i => i.StudentId == studentId && i.Status != InvoiceStatus.Cancelled && i.NetAmount > i.PaidAmount)
        .ToListAsync(cancellationToken);

      foreach (var invoice in invoices)
      {
        var owed = invoice.NetAmount - invoice.PaidAmount;
        var receipt = new FeeReceipt
        {
          FeeInvoiceId = invoice.Id,
          StudentId = studentId,
          ReceiptDate = today.Date,
          Amount = owed,
          PaymentMode = PayMode.Deposit,
          Notes = "Set off against the caution deposit.",
          CreatedUtc = DateTime.UtcNow,
          CreatedBy = user,
        };
        receipt.SerialNumber = await SerialNumbers.NextAsync(context, "EduFeeReceipt", "FR");
        context.FeeReceipts.Add(receipt);

        // Each invoice is paid off in full by its own receipt and saved inside the transaction;
        // nothing of it is kept unless the commit below runs.
        invoice.PaidAmount += owed;
        Recalculate(invoice);
        await context.SaveChangesAsync(cancellationToken);
      }

      // Library fines still unpaid are settled from the deposit as well.
      foreach (var book in await context.BookIssues.Where(b => b.StudentId == studentId
        && b.FineAmount > 0 && !b.FinePaid && !b.FineWaived).ToListAsync(cancellationToken))
      {
        book.FinePaid = true;
        book.FinePaidOn = today.Date;
        book.FinePayMode = PayMode.Deposit;
      }

      // DuesAdjusted records the whole amount owed, fees and library fines together, and
      // DepositHeldAsync subtracts it until a refund names this certificate.
      settled = dues.Money;
    }

    var certificate = new NoDueCertificate
    {
      StudentId = studentId,
      IssueDate = today.Date,
      DuesNote = dues.Money > 0 ? dues.Note : null,
      DuesAdjusted = settled,
      Remarks = string.IsNullOrWhiteSpace(remarks) ? null : remarks.Trim(),
      IssuedBy = user,
      CreatedUtc = DateTime.UtcNow,
      CreatedBy = user,
    };
    certificate.SerialNumber = await SerialNumbers.NextAsync(context, "EduNoDue", "ND");
    context.NoDueCertificates.Add(certificate);

    await context.SaveChangesAsync(cancellationToken);
    await tx.CommitAsync(cancellationToken);
    return (certificate, null);
  }

  /// <summary>
  /// The student's latest No Due Certificate - handed back only while the student owes nothing;
  /// once a fee or a book goes amiss it no longer stands.
  /// </summary>
  public static async Task<NoDueCertificate?> StandingNoDueAsync(EducationDbContext context, int studentId,
    CancellationToken cancellationToken = default)
  {
    var latest = await context.NoDueCertificates.AsNoTracking()
      .Where(n => n.StudentId == studentId)
      .OrderByDescending(n => n.Id).FirstOrDefaultAsync(cancellationToken);
    // A certificate counts only while the student's dues are clear at this moment, not only at the
    // time it was issued.
    return latest is not null && (await DuesAsync(context, studentId, cancellationToken)).Clear ? latest : null;
  }

  /// <summary>
  /// Settles the figures of a caution deposit refund: the deposit held (with what this refund or
  /// its certificate already took from it added back), what the No Due set against it, the other
  /// deduction and what is left to hand back. Returns why the refund cannot be made, or null.
  /// </summary>
  public static async Task<string?> PrepareRefundAsync(EducationDbContext context, DepositRefund refund,
    CancellationToken cancellationToken = default)
  {
    var certificate = await StandingNoDueAsync(context, refund.StudentId, cancellationToken);
    if (certificate is null)
      return "A caution deposit is refunded on a No Due Certificate - issue one for this student first.";

    if (await context.DepositRefunds.AnyAsync(r => r.NoDueCertificateId == certificate.Id && r.Id != refund.Id, cancellationToken))
      return $"The deposit was already refunded on No Due Certificate {certificate.SerialNumber}.";

    var held = await DepositHeldAsync(context, refund.StudentId, cancellationToken)
      + (refund.Id == 0 ? certificate.DuesAdjusted : refund.DepositAmount);
    if (held <= 0) return "No caution deposit is held for this student.";

    refund.NoDueCertificateId = certificate.Id;
    refund.DepositAmount = held;
    // Worked example: held 5,000.00, dues set off 1,200.00, other deduction 300.00, so 3,500.00 is
    // handed back.
    refund.DuesAdjusted = Math.Min(certificate.DuesAdjusted, held);
    refund.OtherDeduction = Round(Math.Max(0, refund.OtherDeduction));
    if (refund.OtherDeduction > held - refund.DuesAdjusted)
      return $"The other deduction cannot be more than what is left of the deposit ({held - refund.DuesAdjusted:N2}).";
    if (refund.OtherDeduction > 0 && string.IsNullOrWhiteSpace(refund.DeductionReason))
      return "Say what the other deduction is for.";

    refund.RefundAmount = held - refund.DuesAdjusted - refund.OtherDeduction;
    return null;
  }

  // -- the in-house fee settings ------------------------------------------------------------

  /// <summary>The one settings row - an older database, or a fresh one, can have none.</summary>
  public static async Task<EduSettings> SettingsAsync(EducationDbContext context, CancellationToken cancellationToken = default) =>
    await context.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1, cancellationToken)
    ?? new EduSettings();

  /// <summary>Saves the one settings row, creating it on first use.</summary>
  public static async Task SaveSettingsAsync(EducationDbContext context, EduSettings settings, CancellationToken cancellationToken = default)
  {
    settings.Id = 1;
    settings.BankHeadCode = string.IsNullOrWhiteSpace(settings.BankHeadCode) ? null : settings.BankHeadCode.Trim();

    // Update attaches the object handed in as is, so every field of the row is written from it.
    if (await context.Settings.AnyAsync(s => s.Id == 1, cancellationToken)) context.Settings.Update(settings);
    else context.Settings.Add(settings);

    await context.SaveChangesAsync(cancellationToken);
  }
}
