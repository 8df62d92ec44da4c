/*
 * Reports each student's unpaid fee balance as of a given day. It loads non-cancelled invoices and
 * receipts dated on or before that day, fetches the invoiced students with class and section, then
 * groups invoices by student and ages each group against that student's receipts. Only students
 * with a positive outstanding amount are returned, largest first.
 */
using Best.Receivables;

using Contracting.Data;

using Education.Data;
using Education.Models;

using Microsoft.EntityFrameworkCore;

namespace Best.Receivables;

/// <summary>
/// Receivables and dues for Education: unpaid fee invoices. One aging row per
/// student across all of that student's invoice(s), with the student's receipts
/// against them. Cancelled receipts / invoices are skipped.
/// </summary>
public sealed class EducationReceivables(IDbContextFactory<EducationDbContext> factory) : IReceivableSource
{
    private readonly IDbContextFactory<EducationDbContext> factory = factory;

    public string Module => "Education";

    public async Task<List<ReceivableItem>> OwedAsync(DateTime asOn, CancellationToken cancellationToken = default)
    {
        await using EducationDbContext db = await factory.CreateDbContextAsync(cancellationToken);

        // Exclusive upper bound: an asOn of 15:30 on the 10th gives midnight on the 11th, so
        // anything dated any time on the 10th is included.
        var next = asOn.Date.AddDays(1);
        var invoices = await db.FeeInvoices.AsNoTracking()
            .Where(i => i.Status != InvoiceStatus.Cancelled && i.InvoiceDate < next)
            .Select(i => new { i.Id, i.StudentId, i.InvoiceDate, i.NetAmount })
            .ToListAsync(cancellationToken);
        var receipts = await db.FeeReceipts.AsNoTracking()
            .Where(r => !r.IsCancelled && r.ReceiptDate < next)
            .Select(r => new { r.FeeInvoiceId, r.StudentId, r.ReceiptDate, r.Amount })
            .ToListAsync(cancellationToken);

        // Only students with invoices are looked up, so receipts from a student without invoices
        // never produce a row.
        var ids = invoices.Select(i => i.StudentId).Distinct().ToList();
        var students = await db.Students.AsNoTracking()
            .Include(s => s.Class).Include(s => s.Section)
            .Where(s => ids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        return invoices.GroupBy(i => i.StudentId).Select(group =>
        {
            // Receipts are matched to the group by student, scanning the full receipt list once
            // per student.
            var aging = Aging.Compute(
                group.Select(i => new AgingInvoice(i.Id, i.InvoiceDate, i.NetAmount)),
                receipts.Where(r => r.StudentId == group.Key)
                    .Select(r => new AgingReceipt(r.FeeInvoiceId, r.ReceiptDate, r.Amount)),
                asOn);
            // With no matching student the label falls back to "Student" and class and phone are
            // passed as null.
            students.TryGetValue(group.Key, out var student);
            return ReceivableItem.From(Module,
                student is null ? "Student" : $"{student.SerialNumber} - {student.Name}",
                student?.ClassAndSection, student?.GuardianPhone, aging, "/education/fee-invoices");
        })
        .Where(r => r.Outstanding > 0)
        .OrderByDescending(r => r.Outstanding)
        .ToList();
    }
}
