using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

/// <summary>
/// Invoice ordering fix: every invoice carries a sequential number, but the number ORDER
/// may disagree with the invoice DATE order, so a later invoice can "precede" an earlier one.
///
/// A malformed series is therefore repaired across a PERIOD: the invoice numbers are
/// RE-ASSIGNED in date order, keeping exactly the set of numbers already issued, so
/// the number order and the date order agree again and no number is lost or invented.
/// Nothing changes but the number: the lines, the computations and the dates stay
/// exactly as issued.
/// </summary>
public static class InvoiceRenumbering
{
    /// <summary>
    /// Account impact: invoices of the period with the SerialNumber they would get under
    /// the date-ordering rule. The preview and the apply both use this set, so they agree exactly.
    ///
    /// Ordering by date then number (numeric, ties by ordinal string compare): a well-formed
    /// series keeps its numbers (already date-ordered); a back-dated invoice is inserted at its
    /// date and the ones at/after shift up by one. No number is created or lost.
    ///
    /// Discovery: metadata-only query (no detail lines), so it stays quick.
    /// </summary>
    public static async Task<List<InvoiceRenumberRow>> PreviewAsync(
        ContractingDbContext context,
        DateTime from,
        DateTime to)
    {
        var start = from.Date;
        // The end is exclusive at midnight after the last day, so invoices timed during the last
        // day are still included.
        var end = to.Date.AddDays(1);

        var rows = await context.Invoices.AsNoTracking()
            .Where(i => i.InvoiceDate >= start && i.InvoiceDate < end)
            .Select(i => new
            {
                i.Id,
                i.InvoiceDate,
                i.SerialNumber,
                i.TotalAmount,
                Customer = i.Customer != null ? i.Customer.Name : "",
            })
            .ToListAsync();

        // This ordering ranks padded and unpadded serials by their numeric value; the ordinal
        // tie-break keeps the result the same for every run, which the preview match relies on.
        var numbers = rows
            .Select(i => i.SerialNumber)
            .OrderBy(NumberOf)
            .ThenBy(s => s, StringComparer.Ordinal)
            .ToList();

        // Position i in date order takes the i-th smallest existing number, so the set of numbers
        // is kept. Example: serials 1, 2, 3 dated Mar 3, Mar 1, Mar 2 become 3, 1, 2.
        return rows
            .OrderBy(i => i.InvoiceDate.Date)
            .ThenBy(i => NumberOf(i.SerialNumber))
            .ThenBy(i => i.Id)
            .Select((i, index) => new InvoiceRenumberRow(i.Id, i.InvoiceDate, i.Customer, i.TotalAmount, i.SerialNumber, numbers[index]))
            .ToList();
    }

    /// <summary>
    /// Apply, in ONE transaction: re-assign the SerialNumber of every changed invoice in
    /// the period to the renumbering (rewritten in place). Refuses - without writing
    /// anything - when the invoices no longer match the preview (someone issued or edited
    /// meanwhile): the user is asked to preview again, so nothing is ever renumbered blindly.
    /// </summary>
    public static async Task<InvoiceRenumberResult> ApplyAsync(
        IDbContextFactory<ContractingDbContext> factory,
        DateTime from,
        DateTime to,
        IReadOnlyList<InvoiceRenumberRow> seen,
        DateTime nowUtc)
    {
        await using var context = await factory.CreateDbContextAsync();

        var current = await PreviewAsync(context, from, to);
        // The comparison is by value over every field, so a changed date, total, customer, serial
        // or an added or removed invoice all count as a change; an empty period against an empty
        // preview matches.
        if (!current.SequenceEqual(seen))
        {
            return new InvoiceRenumberResult(false,
                "The invoices of this period changed since the preview - preview again, then apply.", 0);
        }

        var changes = current.Where(r => r.Changes).ToList();
        if (changes.Count == 0)
        {
            return new InvoiceRenumberResult(true, null, 0);
        }

        // The whole two-phase write is inside the execution strategy so a retried attempt replays
        // both phases and its own transaction together.
        var strategy = context.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            // Swapping the numbers of two invoices directly could make them share a number
            // mid-transaction. Phase 1 moves the changed rows to collision-free placeholders;
            // phase 2 assigns the final numbers.
            await using var transaction = await context.Database.BeginTransactionAsync();

            var ids = changes.Select(c => c.InvoiceId).ToList();
            var rows = await context.Invoices.Where(i => ids.Contains(i.Id)).ToListAsync();

            foreach (var row in rows)
            {
                // The placeholder contains the Id, so no two placeholders are equal; it has no
                // trailing digits that could be mistaken for a real number.
                row.SerialNumber = $"~{row.Id}";
            }

            await context.SaveChangesAsync();

            foreach (var row in rows)
            {
                row.SerialNumber = changes.Single(c => c.InvoiceId == row.Id).NewNumber;
                row.UpdatedUtc = nowUtc;
            }

            await context.SaveChangesAsync();
            await transaction.CommitAsync();

            return new InvoiceRenumberResult(true, null, changes.Count);
        });
    }

    /// <summary>
    /// Creation/serial ordering key. Numeric, NOT the raw string: padded ("0001") and
    /// unpadded ("001") numbers are the same number, and every series must rank the same
    /// way. Serials without trailing digits sort last.
    /// </summary>
    private static long NumberOf(string serial)
    {
        var match = System.Text.RegularExpressions.Regex.Match(serial ?? string.Empty, @"\d+$");
        // A serial with no trailing digits, or with digits too long for a long, ranks last.
        return match.Success && long.TryParse(match.Value, out var value) ? value : long.MaxValue;
    }
}
