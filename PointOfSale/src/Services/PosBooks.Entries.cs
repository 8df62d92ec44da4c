/*
 * Turns the shop's stored documents into double-entry journal entries and returns them as one
 * dated list. AllEntriesAsync loads seven document sets without change tracking, with the customer
 * or supplier where one applies, and maps each through an EntriesOf overload. The private helpers
 * add tax and round-off lines and wrap the lines into a PosEntry. StaffKey builds a comparison key
 * for a staff member from an id or a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// Talk to a customer or a supplier about the money between you: the share of
/// a bill, the rupees in their account, what they owe, and the day laid side by
/// side.
/// </summary>
public static partial class PosBooks
{
    public static async Task<List<PosEntry>> AllEntriesAsync(PointOfSaleDbContext context, PosSettings s, CancellationToken cancellationToken = default)
    {
        var entries = new List<PosEntry>();

        // Read without change tracking because the rows are only read, and the customer is loaded
        // with each bill.
        var bills = await context.SaleBills.AsNoTracking().Include(b => b.Customer).ToListAsync(cancellationToken);
        entries.AddRange(bills.SelectMany(b => EntriesOf(b, s)));

        var salesReturns = await context.SalesReturns.AsNoTracking().Include(r => r.Customer).ToListAsync(cancellationToken);
        entries.AddRange(salesReturns.SelectMany(r => EntriesOf(r, s)));

        var inwards = await context.StockInwards.AsNoTracking().Include(i => i.Supplier).ToListAsync(cancellationToken);
        entries.AddRange(inwards.SelectMany(i => EntriesOf(i, s, null)));

        var adjustments = await context.StockAdjustments.AsNoTracking().ToListAsync(cancellationToken);
        entries.AddRange(adjustments.SelectMany(a => EntriesOf(a, s)));

        var collections = await context.Collections.AsNoTracking().Include(c => c.Customer).ToListAsync(cancellationToken);
        entries.AddRange(collections.SelectMany(c => EntriesOf(c, s, null)));

        var payments = await context.SupplierPayments.AsNoTracking().Include(p => p.Supplier).ToListAsync(cancellationToken);
        entries.AddRange(payments.SelectMany(p => EntriesOf(p, s, null)));

        var supplierReturns = await context.SupplierReturns.AsNoTracking().Include(r => r.Supplier).ToListAsync(cancellationToken);
        entries.AddRange(supplierReturns.SelectMany(r => EntriesOf(r, s, null)));

        // Kind breaks the tie between entries sharing a date and serial, so "bill" sorts before
        // "bill-receipt" for the same document.
        return entries
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Serial)
            .ThenBy(e => e.Kind)
            .ToList();
    }

    /// <summary>
    /// Any kind not listed, including an unknown one, is labelled as a supplier payment.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "bill" => "Sale bill",
        "bill-receipt" => "Money received on a bill",
        "return" => "Sales return",
        "return-refund" => "Refund of a return",
        "inward" => "Stock inward",
        "adjustment" => "Stock adjustment",
        "collection" => "Collection",
        "supplier-return" => "Supplier return",
        _ => "Supplier payment",
    };

    private static PosEntry Journal(string kind, PosDocument document, string narration, List<PosEntryLine> lines)
    {
        // Lines with neither debit nor credit are removed before the total is taken; the total is
        // the sum of debits, so debit lines of 100 and 18 give 118.
        lines.RemoveAll(l => l.Debit == 0m && l.Credit == 0m);
        return new PosEntry(
            kind,
            document.Id,
            document.SerialNumber,
            document.DocumentDate.Date,
            Trim(narration),
            null,
            false,
            lines,
            lines.Sum(l => l.Debit));
    }

    /// <summary>
    /// The credit flag puts every tax line on the same side, and a tax amount of zero or less adds
    /// no line.
    /// </summary>
    private static void AddTax(List<PosEntryLine> lines, PosDocument d, string cgst, string sgst, string igst, bool credit)
    {
        Add(cgst, d.CgstAmount, "CGST");
        Add(sgst, d.SgstAmount, "SGST");
        Add(igst, d.IgstAmount, "IGST");

        void Add(string code, decimal amount, string name)
        {
            if (amount > 0m)
            {
                lines.Add(credit
                    ? new PosEntryLine(code, 0m, amount, name + " " + d.SerialNumber)
                    : new PosEntryLine(code, amount, 0m, name + " " + d.SerialNumber));
            }
        }
    }

    private static void AddRoundOff(List<PosEntryLine> lines, PosSettings s, decimal roundOff, bool roundOffIsIncome)
    {
        if (roundOff == 0m)
        {
            return;
        }

        // With roundOffIsIncome true, 0.40 becomes a credit of 0.40 and -0.40 a debit of 0.40;
        // with it false, the sides swap.
        bool isCredit = roundOffIsIncome ? roundOff > 0m : roundOff < 0m;
        decimal amount = Math.Abs(roundOff);
        lines.Add(isCredit
            ? new PosEntryLine(s.RoundOffHeadCode, 0m, amount, "Round off")
            : new PosEntryLine(s.RoundOffHeadCode, amount, 0m, "Round off"));
    }

    /// <summary>
    /// Narrations are cut to their first 500 characters.
    /// </summary>
    private static string Trim(string text) => text.Length > 500 ? text.Substring(0, 500) : text;

    /// <summary>
    /// An id, when present, wins over the name and gives keys such as "#7"; otherwise the name is
    /// trimmed and upper-cased so " counter " and "COUNTER" match, and a null name gives an empty
    /// key.
    /// </summary>
    internal static string StaffKey(int? id, string name)
    {
        if (id.HasValue)
        {
            return $"#{id.Value}";
        }

        return (name ?? string.Empty).Trim().ToUpperInvariant();
    }
}
