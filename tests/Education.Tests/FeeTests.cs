/*
 * Tests fees from structure to receipt: expanding the fee structure into instalments, the fee run
 * that invoices what is due, exam fee invoices, invoice totals with concessions and late fines,
 * and receipts that set the paid amount and status. Each async test builds a fresh school and
 * context. The late-fee theory works only on an invoice held in memory.
 */
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Education.Tests;

/// <summary>Fees: the structure and the fee run, invoices with concessions and late fees, receipts.</summary>
public class FeeTests
{
    [Fact]
    public async Task The_fee_run_invoices_the_instalments_due_once_for_every_student_with_the_concession()
    {
        var school = await School.OpenAsync();
        var tuition = await school.CategoryAsync(FeeKind.Tuition, "TUI");
        var exam = await school.CategoryAsync(FeeKind.Examination, "EXM");
        // There are two structures for the same tuition category: 1000 monthly, due on the 10th
        // from April, and 5000 once a year, due on 15 April.
        foreach (var (amount, frequency, first) in new[] { (1000m, FeeFrequency.Monthly, new DateTime(2026, 4, 10)), (5000m, FeeFrequency.Annual, new DateTime(2026, 4, 15)) })
            await school.AddAsync(new FeeStructure { AcademicYearId = school.Year.Id, ClassId = school.Class.Id, FeeCategoryId = tuition.Id,
                Amount = amount, Frequency = frequency, DueDate = first }, EducationSerials.FeeStructureKey, EducationSerials.FeeStructurePrefix);
        // Anu's concession of 10 shows below as 10% off each of her invoices.
        await school.StudentAsync("Anu", concession: 10);
        await school.StudentAsync("Arun");
        await using var db = school.Open();

        var instalments = FeeRules.Instalments(await db.FeeStructures.ToListAsync(), school.Year);
        // Twelve monthly instalments, April 2026 to March 2027, plus the annual one make 13.
        Assert.Equal(13, instalments.Count);
        Assert.Equal(("March 2027", new DateTime(2027, 3, 10)), (instalments[^1].Period, instalments[^1].DueDate));
        // Invoiced a fortnight ahead: on 1 April the April month and the annual fee are due.
        var due = await FeeRules.DueNowAsync(db, new DateTime(2026, 4, 1));
        // Each instalment due reports 2 students still to invoice.
        Assert.Equal([("April 2026", 2), ("2026-27", 2)], due.Select(d => (d.Instalment.Period, d.ToInvoice)));

        // 2 instalments × 2 students make 4 invoices. Running again on the same day makes none, so
        // no instalment is invoiced twice for a student.
        Assert.Equal((4, (string?)null), await FeeRules.GenerateDueAsync(db, new DateTime(2026, 4, 1), "office"));
        Assert.Equal(0, (await FeeRules.GenerateDueAsync(db, new DateTime(2026, 4, 1), "office")).Made);

        var invoices = await db.FeeInvoices.Include(i => i.Lines).Include(i => i.Student).OrderBy(i => i.Id).ToListAsync();
        // Anu's 10% concession brings 1000 down to 900 and 5000 down to 4500; Arun pays in full.
        Assert.Equal([("Anu", "April 2026", 900m), ("Arun", "April 2026", 1000m), ("Anu", "2026-27", 4500m), ("Arun", "2026-27", 5000m)],
            invoices.Select(i => (i.Student!.Name, i.Period!, i.NetAmount)));
        Assert.Equal(["FI0001", "FI0002", "FI0003", "FI0004"], invoices.Select(i => i.SerialNumber));
        Assert.All(invoices, i => Assert.Equal(InvoiceStatus.Pending, i.Status));

        var quarterly = await school.AddAsync(new Exam { Name = "Quarterly", AcademicYearId = school.Year.Id, StartDate = new(2026, 9, 14), ExamFee = 250,
            Papers = [new ExamPaper { ClassId = school.Class.Id, SubjectId = school.Maths.Id, ExamDate = new(2026, 9, 14) }] },
            EducationSerials.ExamKey, EducationSerials.ExamPrefix);
        // Both students in the class get the exam fee. A second run makes nothing and explains why
        // in Skipped.
        Assert.Equal(2, (await FeeRules.GenerateExamFeesAsync(db, quarterly.Id, School.Today, School.Today.AddDays(10), "office")).Made);
        Assert.Equal("Every candidate already has the examination fee invoice.",
            (await FeeRules.GenerateExamFeesAsync(db, quarterly.Id, School.Today, School.Today.AddDays(10), "office")).Skipped);
        // Each exam invoice has a single line in the Examination category for the 250 fee.
        Assert.All(await db.FeeInvoices.Where(i => i.ExamId == quarterly.Id).Include(i => i.Lines).ToListAsync(),
            i => Assert.Equal((exam.Id, 250m), (i.Lines.Single().FeeCategoryId, i.NetAmount)));
    }

    /// <summary>
    /// The invoice nets 1200 - 200 = 1000. The fine is 5 a day from the day after the due date,
    /// capped at 50, and nothing is charged once 1000 is paid.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0)]        // not overdue yet
    [InlineData(3, 0, 15)]       // 3 days at 5.00
    [InlineData(12, 0, 50)]      // 60.00 capped at 50.00
    [InlineData(12, 1000, 0)]    // settled: no fine
    public void The_late_fee_runs_a_day_past_the_due_date_up_to_the_cap(int daysLate, decimal paid, decimal fine)
    {
        var invoice = new FeeInvoice { DueDate = School.Today, PaidAmount = paid,
            Lines = [new FeeInvoiceLine { Amount = 1200, Concession = 200 }] };
        // Recalculate sets the net amount from the lines, which LateFine compares with the paid
        // amount.
        FeeRules.Recalculate(invoice);

        Assert.Equal(fine, FeeRules.LateFine(invoice, School.Today.AddDays(daysLate), new EduSettings { LateFinePerDay = 5, LateFineMax = 50 }));
    }

    [Fact]
    public async Task An_invoice_totals_its_lines_and_concessions_and_carries_the_late_fee_once()
    {
        var school = await School.OpenAsync();
        var tuition = await school.CategoryAsync(FeeKind.Tuition, "TUI");
        var student = await school.StudentAsync("Anu");
        await using var db = school.Open();
        await FeeRules.SaveSettingsAsync(db, new EduSettings { LateFinePerDay = 5, LateFineMax = 50, BankHeadCode = "  " });
        // Three rules are broken here: a 1500 concession on a 1000.004 line, 80 waived of a 50
        // fine, and no waiver reason.
        var invoice = new FeeInvoice { StudentId = student.Id, InvoiceDate = School.Today, DueDate = School.Today, FineAmount = 50, FineWaived = 80,
            Lines = [new FeeInvoiceLine { FeeCategoryId = tuition.Id, Amount = 1000.004m, Concession = 1500 }, new FeeInvoiceLine { FeeCategoryId = tuition.Id, Amount = 500, Concession = 100 }] };

        // InvoiceProblems returns every problem at once, in this order.
        Assert.Equal(["A concession cannot be more than the fee it is given on.", "No more of the late fee can be waived than was charged.",
            "Say why the late fee is waived."], FeeRules.InvoiceProblems(invoice));
        // Recalculate holds values to their limits instead of rejecting them. Total 1000 + 500 =
        // 1500, concessions 1000 + 100 = 1100, waiver cut to 50, so net 1500 - 1100 + 50 - 50 =
        // 400.
        FeeRules.Recalculate(invoice);

        // A concession is held to its line, a waiver to the fine.
        Assert.Equal((1500m, 1100m, 50m, 400m, InvoiceStatus.Pending), (invoice.TotalAmount, invoice.ConcessionAmount, invoice.FineWaived, invoice.NetAmount, invoice.Status));
        // Lines are numbered from 1 in list order.
        Assert.Equal([1, 2], invoice.Lines.Select(l => l.SortOrder));
        // A bank head code of only spaces is saved as null.
        Assert.Null((await FeeRules.SettingsAsync(db)).BankHeadCode);

        var saved = await school.InvoiceAsync(student, 1000, School.Today.AddDays(-4), tuition.Id);
        // Four days late at 5 a day is 20, under the cap. Applying it again on the same day still
        // gives 20, and the net is 1020 rather than 1040, so the fine is carried only once.
        Assert.Equal(20m, await FeeRules.ApplyLateFineAsync(db, saved.Id, School.Today));
        Assert.Equal(20m, await FeeRules.ApplyLateFineAsync(db, saved.Id, School.Today));
        Assert.Equal(1020m, (await db.FeeInvoices.AsNoTracking().SingleAsync(i => i.Id == saved.Id)).NetAmount);
    }

    [Fact]
    public async Task Receipts_bring_an_invoice_to_paid_never_over_it_and_a_cancelled_one_counts_for_nothing()
    {
        var school = await School.OpenAsync();
        var student = await school.StudentAsync("Anu");
        var invoice = await school.InvoiceAsync(student, 1000, School.Today, (await school.CategoryAsync(FeeKind.Tuition, "TUI")).Id);
        await using var db = school.Open();
        FeeReceipt Receipt(decimal amount) => new() { FeeInvoiceId = invoice.Id, StudentId = student.Id, ReceiptDate = School.Today, Amount = amount };

        // Each receipt is checked for problems, saved, and the invoice's paid amount refreshed,
        // and then the status is read back without tracking.
        async Task<InvoiceStatus> ReceiveAsync(FeeReceipt receipt)
        {
            Assert.Empty(await FeeRules.ReceiptProblemsAsync(db, receipt));
            await school.AddAsync(receipt, EducationSerials.FeeReceiptKey, EducationSerials.FeeReceiptPrefix);
            await FeeRules.RefreshPaidAsync(db, invoice.Id);
            return (await db.FeeInvoices.AsNoTracking().SingleAsync(i => i.Id == invoice.Id)).Status;
        }

        // 600 of 1000 leaves the invoice PartlyPaid.
        Assert.Equal(InvoiceStatus.PartlyPaid, await ReceiveAsync(Receipt(600)));
        // 500 is refused because only 1000 - 600 = 400 is owed.
        Assert.Equal(["Only 400.00 is owed on invoice FI0001."], await FeeRules.ReceiptProblemsAsync(db, Receipt(500)));
        Assert.Equal(["The receipt cannot be dated before its invoice."],
            await FeeRules.ReceiptProblemsAsync(db, new FeeReceipt { FeeInvoiceId = invoice.Id, ReceiptDate = School.Today.AddDays(-30), Amount = 1 }));
        Assert.Equal(InvoiceStatus.Paid, await ReceiveAsync(Receipt(400)));

        // Cancelling the first 600 receipt and refreshing leaves only the 400 receipt counted, so
        // the invoice drops back to PartlyPaid.
        var first = await db.FeeReceipts.OrderBy(r => r.Id).FirstAsync();
        first.IsCancelled = true;
        await db.SaveChangesAsync();
        await FeeRules.RefreshPaidAsync(db, invoice.Id);
        Assert.Equal((400m, InvoiceStatus.PartlyPaid), await db.FeeInvoices.AsNoTracking().Select(i => ValueTuple.Create(i.PaidAmount, i.Status)).SingleAsync());
    }
}
