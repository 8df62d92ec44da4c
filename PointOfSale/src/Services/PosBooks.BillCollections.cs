using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
///     Collections against bills.
/// </summary>
public static partial class PosBooks
{
    /// <summary>
    ///     The bills, with the amount already paid against each - only those still owing money when
    ///     <paramref name="onlyOwing" /> is set. The payments of <paramref name="exceptCollectionId" /> are left out.
    /// </summary>
    public static async Task<List<BillBalance>> BillBalancesAsync(PointOfSaleDbContext context, int? customerId = null,
        bool onlyOwing = false, int? exceptCollectionId = null, CancellationToken cancellationToken = default)
    {
        // With onlyOwing, this SQL filter ignores collections. It only narrows the rows, and the
        // final Where on Balance drops bills that collections have settled.
        var bills = await context.SaleBills.AsNoTracking()
            .Where(b => (customerId == null || b.CustomerId == customerId) &&
                        (!onlyOwing || b.TotalAmount - b.AmountReceived - b.RecoveredFromSalary > 0))
            .OrderBy(b => b.DocumentDate).ThenBy(b => b.Id)
            .Select(b => new
            {
                b.Id, b.SerialNumber, b.DocumentDate, b.CustomerId,
                Customer = b.Customer != null ? b.Customer.Name : null,
                b.CustomerName, b.PaymentMode, b.TotalAmount, b.AmountReceived, b.RecoveredFromSalary
            })
            .ToListAsync(cancellationToken);

        // This uses the same customer filter as the bill query. Bills without collections get 0
        // from GetValueOrDefault.
        var collected = await CollectedByBillAsync(context, customerId, exceptCollectionId, cancellationToken);

        // Balance is TotalAmount less what was received, recovered from salary and collected. For
        // example, a 500.00 bill with 100.00 received, 50.00 from salary and 200.00 collected
        // leaves 150.00.
        return bills
            .Select(b => new BillBalance(b.Id, b.SerialNumber, b.DocumentDate, b.CustomerId,
                b.Customer ?? b.CustomerName, b.PaymentMode, b.TotalAmount,
                b.AmountReceived, b.RecoveredFromSalary, collected.GetValueOrDefault(b.Id)))
            .Where(b => !onlyOwing || b.Balance > 0)
            .ToList();
    }

    /// <summary>
    ///     Checks an amendment to one bill doesn't strand the bills its collections are pointed at - the customer'd
    ///     have nothing left to pay against, or the bill have to drop below what's already been paid on it. Returns
    ///     the messages to show, so the caller can stop before writing; empty means it's safe to save.
    /// </summary>
    public static async Task<List<string>> BillChangeProblemsAsync(PointOfSaleDbContext context, SaleBill bill,
        CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        var collections = await context.Collections.AsNoTracking()
            .Where(c => c.SaleBillId == bill.Id)
            .Select(c => new { c.SerialNumber, c.CustomerId, c.Amount })
            .ToListAsync(cancellationToken);
        // A bill with no collections can always be saved.
        if (collections.Count == 0) return errors;

        // Only the first three collection numbers go into the message.
        var collectionNumbers = string.Join(", ", collections.Select(c => c.SerialNumber).Take(3));

        // Once a bill has collections, moving it to another customer or to salary payment is
        // refused outright. The amount check only runs when neither applies.
        if (collections.Any(c => c.CustomerId != bill.CustomerId) || bill.PaymentMode == PaymentMode.Salary)
        {
            errors.Add($"Collection {collectionNumbers} was received for this bill - the customer cannot be " +
                       "changed. Take the bill off the collection first.");
        }
        else if (bill.TotalAmount - bill.AmountReceived - bill.RecoveredFromSalary < collections.Sum(c => c.Amount))
        {
            errors.Add($"Collection {collectionNumbers} already paid {collections.Sum(c => c.Amount):N2} on this " +
                       "bill - the bill cannot be left owing less than that. Correct the collection first.");
        }

        return errors;
    }

    /// <summary>
    ///     How much is already paid against each bill. Only counts collections pointed at a bill.
    /// </summary>
    public static async Task<Dictionary<int, decimal>> CollectedByBillAsync(PointOfSaleDbContext context,
        int? customerId = null, int? exceptCollectionId = null, CancellationToken cancellationToken = default)
    {
        // Collections without a bill are skipped here, so they never count against any bill.
        var payments = await context.Collections.AsNoTracking()
            .Where(c => c.SaleBillId != null && (customerId == null || c.CustomerId == customerId) &&
                        (exceptCollectionId == null || c.Id != exceptCollectionId))
            .Select(c => new { BillId = c.SaleBillId!.Value, c.Amount })
            .ToListAsync(cancellationToken);

        // Several collections on one bill are summed into a single entry.
        return payments.GroupBy(c => c.BillId).ToDictionary(g => g.Key, g => g.Sum(c => c.Amount));
    }
}
