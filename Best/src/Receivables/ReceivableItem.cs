/*
 * A record holding one module's receivable for a party: billed and received totals plus four aging
 * buckets, with Outstanding computed from those buckets.
 */
using Contracting.Data;

namespace Best.Receivables;

/// <summary>One module's view of one receivable.
/// <see cref="OpenUrl"/> is the link that opens the source record.</summary>
public sealed record ReceivableItem(
    string Module,
    string Party,
    string Reference,
    string Phone,
    decimal Billed,
    decimal Received,
    decimal Days0To30,
    decimal Days31To60,
    decimal Days61To90,
    decimal Over90,
    DateTime? OldestUnpaid,
    string OpenUrl)
{
    public decimal Outstanding => Days0To30 + Days31To60 + Days61To90 + Over90;

    /// <summary>
    /// Counts whole days from the oldest unpaid date to today, ignoring time of day. A missing or
    /// future date gives 0; for example, 1 Mar to 31 Mar gives 30.
    /// </summary>
    public int OldestAgeDays(DateTime today) =>
        OldestUnpaid is { } when ? Math.Max(0, (today.Date - when.Date).Days) : 0;

    internal static ReceivableItem From(string module, string party, string reference, string phone,
        AgingResult aged, string openUrl) => new(module, party, reference, phone,
        aged.Invoiced, aged.Received,
        aged.Bucket0To30, aged.Bucket31To60, aged.Bucket61To90, aged.Bucket91To180 + aged.Bucket180Plus,
        aged.OldestUnpaidInvoice, openUrl);
}
