/*
 * Immutable per-project receivables row: invoiced, received, outstanding and credit totals, five
 * aging buckets, and the oldest invoice date with its age in days.
 */
using System;

#nullable enable

namespace Contracting.Data
{
    /// <summary>
    /// Positional record, so all properties are init-only and two rows are equal only when every
    /// field matches.
    /// </summary>
    public sealed record ReceivableRow(
        int ProjectId,
        string ProjectNo,
        string Project,
        int CustomerId,
        string Customer,
        string Status,
        Decimal Invoiced,
        Decimal Received,
        Decimal Outstanding,
        Decimal Credit,
        Decimal Days0To30,
        Decimal Days31To60,
        Decimal Days61To90,
        Decimal Days91To180,
        Decimal Days180Plus,
        DateTime? OldestInvoice,
        int OldestAgeDays
    );
}
