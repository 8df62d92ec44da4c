namespace Contracting.Data;

/// <summary>
/// An invoice entry as far as receivables aging is concerned — the id (so
/// receipts allocated to it can be matched), the date it ages from, and its
/// total. Kept free of the generated entity classes so Aging.Compute can be unit
/// tested without a database context.
/// </summary>
public sealed record AgingInvoice(int InvoiceId, DateTime Date, decimal Total);

/// <summary>
/// A receipt for aging purposes. InvoiceId names the invoice its amount is
/// allocated against; null for an unallocated receipt.
/// </summary>
public sealed record AgingReceipt(int? InvoiceId, DateTime Date, decimal Amount);

/// <summary>
/// Client receivables aging as on a reporting date: what the client had been
/// invoiced, what it has paid, the credit its payments left on account, and
/// the outstanding balance split by how old the invoice it belongs to is.
/// </summary>
public sealed record AgingResult(
    decimal Invoiced,
    decimal Received,
    decimal Credit,
    decimal Bucket0To30,
    decimal Bucket31To60,
    decimal Bucket61To90,
    decimal Bucket91To180,
    decimal Bucket180Plus,
    DateTime? OldestUnpaidInvoice)
{
    /// <summary>
    /// The client's total outstanding as on the reporting date — the sum of the
    /// aging buckets.
    /// </summary>
    public decimal Outstanding =>
        Bucket0To30 + Bucket31To60 + Bucket61To90 + Bucket91To180 + Bucket180Plus;
}

/// <summary>
/// Computes client receivables aging from a client's invoice and receipt
/// ledgers. Kept free of EF and of the generated entities, so the derivation
/// rules can be unit tested directly.
/// </summary>
public static class Aging
{
    // Upper bounds of the age bands; an invoice exactly 60 days old lands in
    // the 31-60 bucket.
    private const int Bucket31To60MaxDays = 60;
    private const int Bucket61To90MaxDays = 90;
    private const int Bucket91To180MaxDays = 180;

    /// <summary>
    /// Computes the aging as on <paramref name="asOn"/> from the client's own
    /// invoices and receipts.
    /// </summary>
    public static AgingResult Compute(
        IEnumerable<AgingInvoice> invoices, IEnumerable<AgingReceipt> receipts, DateTime asOn)
    {
        // Time of day is dropped so an invoice or receipt dated anywhere on the reporting day is
        // included.
        var day = asOn.Date;

        // The invoices raised against the client up to the reporting date,
        // oldest first — exactly the invoices a receipt can be allocated to.
        var invoicedList = invoices.Where(i => i.Date.Date <= day).OrderBy(i => i.Date.Date).ThenBy(i => i.InvoiceId).ToList();
        // Throws on a repeated InvoiceId among invoices up to the reporting date. Totals here are
        // reduced in place by the two allocation passes below.
        var remaining = invoicedList.ToDictionary(i => i.InvoiceId, i => i.Total);

        // All receipts up to the reporting date. Each is applied against the
        // invoice it is tagged with first; whatever that invoice cannot absorb,
        // or a receipt with no matching invoice, becomes credit.
        var allocatable = receipts.Where(r => r.Date.Date <= day && r.Amount > 0).ToList();

        decimal credit = 0m;
        foreach (var r in allocatable)
        {
            // A duplicate InvoiceId would already have thrown in ToDictionary; a tag naming an
            // invoice dated after the reporting date, or another client's, finds no entry and
            // falls to credit.
            if (r.InvoiceId is int id && remaining.TryGetValue(id, out var left))
            {
                var apply = Math.Min(left, r.Amount);
                remaining[id] = left - apply;
                // Overpayment of the tagged invoice spills into credit. Example: 100 left, receipt
                // 130 leaves 0 and adds 30 to credit.
                credit += r.Amount - apply;
            }
            else
            {
                credit += r.Amount;
            }
        }

        // Credit no tagged invoice absorbed settles the oldest invoices still
        // unsettled; whatever is left after that stays as credit.
        foreach (var invoice in invoicedList)
        {
            // Credit only shrinks here, so once it reaches zero no later invoice can be lifted.
            // Example: credit 150 against oldest remaining 100 then 80 leaves 0 and 30, credit 0.
            if (credit <= 0m) break;
            var lift = Math.Min(remaining[invoice.InvoiceId], credit);
            remaining[invoice.InvoiceId] -= lift;
            credit -= lift;
        }

        decimal b0to30 = 0m, b31to60 = 0m, b61to90 = 0m, b91to180 = 0m, b180plus = 0m;
        DateTime? oldest = null;

        foreach (var invoice in invoicedList)
        {
            var outstanding = remaining[invoice.InvoiceId];
            // Zero or negative balances, including negative totals, are neither bucketed nor
            // counted as the oldest unpaid.
            if (outstanding <= 0m) continue;

            // The list is ordered oldest first, so the first invoice with a balance fixes the
            // oldest date.
            oldest ??= invoice.Date.Date;
            // Age is measured from the invoice date, not from any due date. Example: invoiced on
            // the 1st, reported on the 31st gives 30 days, bucket 0-30.
            var age = AgeDays(invoice.Date, day);
            if (age <= 30) b0to30 += outstanding;
            else if (age <= Bucket31To60MaxDays) b31to60 += outstanding;
            else if (age <= Bucket61To90MaxDays) b61to90 += outstanding;
            else if (age <= Bucket91To180MaxDays) b91to180 += outstanding;
            else b180plus += outstanding;
        }

        // Received counts only positive receipts up to the reporting date, the same set that was
        // allocated.
        return new AgingResult(
            Invoiced: invoicedList.Sum(i => i.Total),
            Received: allocatable.Sum(r => r.Amount),
            Credit: credit,
            Bucket0To30: b0to30,
            Bucket31To60: b31to60,
            Bucket61To90: b61to90,
            Bucket91To180: b91to180,
            Bucket180Plus: b180plus,
            OldestUnpaidInvoice: oldest);
    }

    /// <summary>Whole days from an invoice's date to the reporting date, floored at 0.</summary>
    public static int AgeDays(DateTime invoiceDate, DateTime asOn)
        => Math.Max(0, (asOn.Date - invoiceDate.Date).Days);

    /// <summary>
    /// The aging bucket a given age in days falls into — the same band Compute
    /// assigns outstanding to, exposed for a caller that only has an age to hand.
    /// </summary>
    public static string BucketOf(int ageDays)
    {
        // These limits must match the ones Compute uses, or a caller's label would differ from
        // where the amount was counted.
        if (ageDays <= 30) return "0-30";
        if (ageDays <= Bucket31To60MaxDays) return "31-60";
        if (ageDays <= Bucket61To90MaxDays) return "61-90";
        if (ageDays <= Bucket91To180MaxDays) return "91-180";
        return "180+";
    }
}
