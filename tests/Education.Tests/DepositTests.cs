/*
 * Tests the money and paperwork around a student who leaves. LeaverAsync sets up 5000 held on
 * caution deposit against a 1200 tuition invoice, and each test opens its own context on that
 * school. The No Due Certificate is issued early in every test because later steps read what it
 * leaves: a receipt paid from the deposit, the invoice marked Paid, and a certificate that the
 * refund links to. Assertions compare whole tuples, so one line checks several fields of the same
 * record.
 */
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Education.Tests;

/// <summary>Caution deposits, No Due Certificates, refunds, certificates and the entries they make for the books.</summary>
public class DepositTests
{
    /// <summary>
    /// The deposit of 5000 is larger than the 1200 owed, so the dues can be set off from it in full
    /// with money left to refund.
    /// </summary>
    private static async Task<(School School, Student Student, FeeInvoice Invoice)> LeaverAsync()
    {
        var school = await School.OpenAsync();
        var student = await school.StudentAsync("Anu");
        // Every record saved through AddAsync in these tests is given its own serial key and
        // prefix, and the serials asserted later, such as ND0001 and FI0001, follow from them.
        await school.AddAsync(new CautionDeposit { StudentId = student.Id, DepositDate = school.Year.StartDate, Amount = 5000, PaymentMode = PayMode.Upi },
            EducationSerials.DepositKey, EducationSerials.DepositPrefix);
        var invoice = await school.InvoiceAsync(student, 1200, School.Today, (await school.CategoryAsync(FeeKind.Tuition, "TUI")).Id);
        return (school, student, invoice);
    }

    [Fact]
    public async Task A_No_Due_Certificate_sets_the_dues_off_against_the_deposit_and_the_rest_is_refunded()
    {
        var (school, student, invoice) = await LeaverAsync();
        await using var db = school.Open();

        // With the adjust flag false, the certificate is refused while fees are owed, and the
        // message gives the amount owed and what it is made of.
        Assert.StartsWith("Anu still owes 1,200.00 (Fees 1,200.00). Collect it, or tick Adjust", (await FeeRules.IssueNoDueAsync(db, student.Id, false, null, "office", School.Today)).Problem);
        // With adjust set, the dues are taken from the deposit. The remarks are passed with spaces
        // around them and come back trimmed, as the next assertion shows.
        var (certificate, problem) = await FeeRules.IssueNoDueAsync(db, student.Id, true, " leaving ", "office", School.Today);

        Assert.Null(problem);
        Assert.Equal(("ND0001", 1200m, "Fees 1,200.00", "leaving"), (certificate!.SerialNumber, certificate.DuesAdjusted, certificate.DuesNote, certificate.Remarks));
        // The set-off is stored as an ordinary fee receipt with payment mode Deposit against the
        // invoice, and that receipt is what turns the invoice Paid.
        var setOff = await db.FeeReceipts.SingleAsync();
        Assert.Equal((invoice.Id, 1200m, PayMode.Deposit), (setOff.FeeInvoiceId, setOff.Amount, setOff.PaymentMode));
        Assert.Equal(InvoiceStatus.Paid, (await db.FeeInvoices.SingleAsync()).Status);
        // The amount held falls to 5000 - 1200 = 3800 once the set-off receipt exists, and nothing
        // remains owing.
        Assert.Equal(3800m, await FeeRules.DepositHeldAsync(db, student.Id));
        Assert.True((await FeeRules.DuesAsync(db, student.Id)).Clear);

        var refund = new DepositRefund { StudentId = student.Id, RefundDate = School.Today, OtherDeduction = 300 };
        // PrepareRefundAsync returns a message instead of throwing when a deduction has no reason.
        Assert.Equal("Say what the other deduction is for.", await FeeRules.PrepareRefundAsync(db, refund));
        refund.DeductionReason = "Broken chair";
        Assert.Null(await FeeRules.PrepareRefundAsync(db, refund));
        // PrepareRefundAsync fills the refund from the certificate. It refunds 5000 held less 1200
        // already set off less the 300 deduction, which is 3500.
        Assert.Equal((certificate.Id, 5000m, 1200m, 3500m), (refund.NoDueCertificateId, refund.DepositAmount, refund.DuesAdjusted, refund.RefundAmount));
        await school.AddAsync(refund, EducationSerials.RefundKey, EducationSerials.RefundPrefix);

        // Once the refund is saved, nothing is held, and a second refund is refused with the
        // number of the certificate the first one used.
        Assert.Equal(0m, await FeeRules.DepositHeldAsync(db, student.Id));
        Assert.Equal("The deposit was already refunded on No Due Certificate ND0001.",
            await FeeRules.PrepareRefundAsync(db, new DepositRefund { StudentId = student.Id, RefundDate = School.Today }));
    }

    [Fact]
    public async Task A_book_still_out_or_dues_above_the_deposit_refuse_the_certificate()
    {
        var (school, student, invoice) = await LeaverAsync();
        var book = await school.AddAsync(new Book { Title = "Wings of Fire", TotalCopies = 1, Price = 300 }, EducationSerials.BookKey, EducationSerials.BookPrefix);
        // The single copy was issued 20 days ago and fell due 6 days ago, and it has not been
        // returned.
        var issue = await school.AddAsync(new BookIssue { BookId = book.Id, StudentId = student.Id, IssueDate = School.Today.AddDays(-20), DueDate = School.Today.AddDays(-6) },
            EducationSerials.BookIssueKey, EducationSerials.BookIssuePrefix);
        await using var db = school.Open();

        // A book still out blocks the certificate even when adjusting dues against the deposit is
        // allowed.
        Assert.Equal("Anu still has 1 library book(s) - they must be returned (or marked lost) first.",
            (await FeeRules.IssueNoDueAsync(db, student.Id, true, null, "office", School.Today)).Problem);
        var row = await db.BookIssues.SingleAsync();
        row.ReturnDate = School.Today;
        // The book is returned today, 6 days after its due date, at 10 a day, which gives the 60
        // fine counted below.
        LibraryRules.Apply(row, book.Price, new EduSettings { LibraryFinePerDay = 10 }, School.Today);
        await db.SaveChangesAsync();

        var dues = await FeeRules.DuesAsync(db, student.Id);
        Assert.Equal((1200m, 60m, 0, 5000m), (dues.FeeBalance, dues.LibraryFines, dues.BooksOut, dues.DepositHeld));
        // NoDueProblem works on a dues value directly, so a copy with only 100 held shows the
        // refusal when the deposit cannot cover 1200 + 60.
        Assert.StartsWith("The caution deposit held (100.00) does not cover", FeeRules.NoDueProblem(dues with { DepositHeld = 100 }, true, "Anu"));
        Assert.NotNull((await FeeRules.IssueNoDueAsync(db, student.Id, true, null, "office", School.Today)).Certificate);
        // Issuing the certificate also settles the library fine from the deposit. The issue row
        // ends up marked paid, with mode Deposit.
        Assert.Equal((true, PayMode.Deposit), await db.BookIssues.Select(b => ValueTuple.Create(b.FinePaid, b.FinePayMode!.Value)).SingleAsync());
    }

    [Fact]
    public async Task A_transfer_certificate_needs_a_standing_No_Due_and_a_hall_ticket_the_paid_exam_fee()
    {
        var (school, student, invoice) = await LeaverAsync();
        // The exam carries a 250 fee and has one paper for the student's class, but no fee invoice
        // has been made for it yet.
        var exam = await school.AddAsync(new Exam { Name = "Annual", AcademicYearId = school.Year.Id, StartDate = new(2027, 3, 1), ExamFee = 250,
            Papers = [new ExamPaper { ClassId = school.Class.Id, SubjectId = school.Maths.Id, ExamDate = new(2027, 3, 1) }] }, EducationSerials.ExamKey, EducationSerials.ExamPrefix);
        await using var db = school.Open();

        // Each kind of certificate has its own precondition in ProblemAsync. A transfer
        // certificate needs a No Due, a hall ticket needs the exam fee paid, and a mark sheet
        // needs published results.
        Assert.StartsWith("A transfer certificate needs a No Due Certificate", await CertificateRules.ProblemAsync(db, CertificateKind.TransferCertificate, student.Id, null));
        Assert.StartsWith("The examination fee of Annual is not paid", await CertificateRules.ProblemAsync(db, CertificateKind.HallTicket, student.Id, exam.Id));
        Assert.Equal("The results of Annual are not published yet.", await CertificateRules.ProblemAsync(db, CertificateKind.MarkSheet, student.Id, exam.Id));
        // When no Examination category exists, exam fee generation reports the reason in Skipped
        // rather than failing.
        Assert.Equal("Add a fee category of kind Examination first (Fee Categories).", (await FeeRules.GenerateExamFeesAsync(db, exam.Id, School.Today, School.Today, "office")).Skipped);
        await school.CategoryAsync(FeeKind.Examination, "EXM");
        Assert.Equal(1, (await FeeRules.GenerateExamFeesAsync(db, exam.Id, School.Today, School.Today, "office")).Made);
        // The No Due here is issued after the exam fee invoice exists. The hall ticket check below
        // passing shows that this fee was settled as well.
        await FeeRules.IssueNoDueAsync(db, student.Id, true, null, "office", School.Today);

        Assert.Null(await CertificateRules.ProblemAsync(db, CertificateKind.HallTicket, student.Id, exam.Id));
        Assert.Null(await CertificateRules.ProblemAsync(db, CertificateKind.TransferCertificate, student.Id, null));
        var tc = await school.AddAsync(new Certificate { Kind = CertificateKind.TransferCertificate, StudentId = student.Id, IssueDate = School.Today },
            EducationSerials.TransferCertificateKey, EducationSerials.TransferCertificatePrefix);
        // ApplyTransferAsync records the leaving on the student row, as the untracked read below
        // shows: status Transferred, inactive, and a left date of today.
        await CertificateRules.ApplyTransferAsync(db, tc);

        // AsNoTracking reads the row from the database rather than from any copy the context
        // already tracks.
        var left = await db.Students.AsNoTracking().SingleAsync();
        Assert.Equal((StudentStatus.Transferred, false, School.Today), (left.Status, left.IsActive, left.LeftDate!.Value));
        Assert.StartsWith("A transfer certificate was already issued to Anu", await CertificateRules.ProblemAsync(db, CertificateKind.TransferCertificate, student.Id, null));
    }

    [Fact]
    public async Task Every_money_document_makes_balanced_entries_for_the_books()
    {
        var (school, student, invoice) = await LeaverAsync();
        await using var db = school.Open();
        await FeeRules.IssueNoDueAsync(db, student.Id, true, null, "office", School.Today);
        var refund = new DepositRefund { StudentId = student.Id, RefundDate = School.Today, OtherDeduction = 300, DeductionReason = "Chair", PaymentMode = PayMode.Cash };
        await FeeRules.PrepareRefundAsync(db, refund);
        await school.AddAsync(refund, EducationSerials.RefundKey, EducationSerials.RefundPrefix);
        var settings = await FeeRules.SettingsAsync(db);

        var entries = await EduBooks.AllEntriesAsync(db, settings);

        Assert.Equal(["deposit", "fee-invoice", "fee-receipt", "deposit-dues", "deposit-refund"], entries.Select(e => e.Kind));
        // A journal balances by itself; a receipt or payment against the cash or bank head it names.
        Assert.All(entries.Where(e => e.CashBankMode is null), e => Assert.Equal(e.Lines.Sum(l => l.Debit), e.Lines.Sum(l => l.Credit)));
        // An entry's Amount is the larger of its debit and credit totals, so a cash or bank entry
        // whose other side is the named head still reports its full value.
        Assert.All(entries, e => Assert.Equal(e.Amount, Math.Max(e.Lines.Sum(l => l.Debit), e.Lines.Sum(l => l.Credit))));
        var setOff = entries.Single(e => e.Kind == "fee-receipt");
        // The 1200 set-off moves between heads 2501 and 1501 with no cash or bank side.
        Assert.Equal([("2501", 1200m, 0m), ("1501", 0m, 1200m)], setOff.Lines.Select(l => (l.HeadCode, l.Debit, l.Credit)));
        // The refund is a cash payment, not a receipt, of 5000 - 1200 - 300 = 3500.
        Assert.Equal((PayMode.Cash, false, 3500m), entries.Single(e => e.Kind == "deposit-refund") is var r ? (r.CashBankMode!.Value, r.IsReceipt, r.Amount) : default);
        // Asking for one document's entries gives exactly the kinds KindsOf lists for it; both
        // lists are sorted before comparing.
        Assert.Equal(EduBooks.KindsOf("deposit-refund").Order(), (await EduBooks.EntriesAsync(db, "deposit-refund", refund.Id, settings)).Select(e => e.Kind).Order());
        // Building the entries again from a freshly loaded invoice gives the same Fingerprint as
        // the full run did.
        Assert.Equal(entries[1].Fingerprint, EduBooks.EntriesOf(await db.FeeInvoices.Include(i => i.Student).SingleAsync(), settings).Single().Fingerprint);
        invoice.Status = InvoiceStatus.Cancelled;
        // A cancelled invoice makes no entries.
        Assert.Empty(EduBooks.EntriesOf(invoice, settings));
    }
}
