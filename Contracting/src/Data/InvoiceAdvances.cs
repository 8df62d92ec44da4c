using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

/// <summary>
/// The receipts that may be ticked against an invoice as advances paid: the
/// customer's own unallocated ones, plus any already tied to the invoice being
/// edited, so those stay visible even when they are unticked.
/// </summary>
public static class InvoiceAdvances
{
    /// <summary>
    /// The &amp;&amp; terms bind before ||, so a receipt qualifies when it is unallocated and
    /// belongs to the customer, or when it is already tied to this invoice. An invoice Id of 0 is
    /// one not yet saved, which can have nothing tied to it.
    /// </summary>
    public static IQueryable<Receipt> Candidates(
        ContractingDbContext context, int customerId, int invoiceId) =>
        context.Receipts
            .Where(r =>
                r.InvoiceId == null &&
                (r.CustomerId == customerId ||
                 (r.CustomerId == null && r.Project.CustomerId == customerId)) ||
                (invoiceId != 0 && r.InvoiceId == invoiceId))
            .OrderBy(r => r.ReceiptDate)
            .ThenBy(r => r.Id);

    /// <summary>Ties the ticked receipts to the invoice and unties those
    /// unticked, in the invoice being saved.</summary>
    public static async Task ApplyAsync(
        ContractingDbContext context, Invoice invoice,
        IReadOnlyCollection<int> tickedIds, CancellationToken cancellationToken = default) =>
        Link(await Affected(context, invoice, tickedIds)
            .ToListAsync(cancellationToken), invoice, tickedIds);

    /// <summary>
    /// Ties the ticked receipts to the invoice and unties those unticked.
    /// </summary>
    public static void Apply(
        ContractingDbContext context, Invoice invoice,
        IReadOnlyCollection<int> tickedIds) =>
        Link(Affected(context, invoice, tickedIds).ToList(), invoice, tickedIds);

    /// <summary>
    /// The sum of the amounts of the ticked receipts among these candidates.
    /// </summary>
    public static decimal AdjustedTotal(
        IEnumerable<Receipt> candidates, IReadOnlyCollection<int> tickedIds) =>
        candidates.Where(r => tickedIds.Contains(r.Id)).Sum(r => r.Amount);

    // The receipts that are ticked, plus those already tied to this invoice,
    // with their projects loaded.
    private static IQueryable<Receipt> Affected(
        ContractingDbContext context, Invoice invoice,
        IReadOnlyCollection<int> tickedIds)
    {
        // The ticked ids are copied to a list so the Contains test can go into the database query.
        var ids = tickedIds.ToList();
        var invoiceId = invoice.Id;

        return context.Receipts
            .Include(r => r.Project)
            .Where(r => ids.Contains(r.Id) || (invoiceId != 0 && r.InvoiceId == invoiceId));
    }

    private static void Link(
        List<Receipt> receipts, Invoice invoice, IReadOnlyCollection<int> tickedIds)
    {
        foreach (var receipt in receipts)
        {
            // True for a receipt already tied to this invoice. Ticked, it is left as is; unticked,
            // it is untied.
            var moved = invoice.Id != 0 && receipt.InvoiceId == invoice.Id;
            if (tickedIds.Contains(receipt.Id))
            {
                // Only tied to the customer the invoice is drawn for — whether
                // that was chosen on the receipt itself or reached through its
                // project — and never one already tied to an invoice.
                if (!moved &&
                    receipt.InvoiceId is null &&
                    (receipt.CustomerId ?? receipt.Project?.CustomerId) == invoice.CustomerId)
                {
                    // An unsaved invoice has no Id yet, so the receipt is tied through the
                    // navigation and Entity Framework fills in the key on save.
                    if (invoice.Id == 0)
                    {
                        receipt.Invoice = invoice;
                    }
                    else
                    {
                        receipt.InvoiceId = invoice.Id;
                    }

                    // Only receipts whose tie actually changes get a new timestamp.
                    receipt.UpdatedUtc = DateTime.UtcNow;
                }
            }
            else if (moved)
            {
                // Both the navigation and the key are cleared, so neither one can restore the old
                // tie.
                receipt.Invoice = null;
                receipt.InvoiceId = null;
                receipt.UpdatedUtc = DateTime.UtcNow;
            }
        }
    }
}
