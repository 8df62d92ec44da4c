using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services {

  /// <summary>
  /// Builds a party statement - the supplier or the customer ledger - and counts disputes.
  /// The statement is reconstructed from the documents rather than stored, so it always agrees
  /// with the stock and the books; the running balance is derived in the same way the totals are
  /// (see pos-calculation-rules.md).
  /// </summary>
  public static partial class PosBooks {

    /// <summary> The statement of a party over a period - the documents that moved the balance, with a running balance. </summary>
    public static async Task<PosStatement?> StatementAsync(PointOfSaleDbContext context, PosPartyKind kind, int partyId,
      DateTime from, DateTime to, CancellationToken cancellationToken = default) {

      DateTime start = from.Date;
      // A "to" earlier than "from" is pulled up to "from", so the window is never empty or
      // reversed; at least one whole day is always covered.
      DateTime end = to.Date < start ? start : to.Date;
      // Exclusive upper bound. Comparing with "< next" takes in every document on the last day
      // whatever its time of day, e.g. to = 31st 18:00 gives next = 1st 00:00.
      DateTime next = end.AddDays(1);

      string name;
      string phone;

      if (kind == PosPartyKind.Customer) {
        PosCustomer? customer = await context.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == partyId, cancellationToken);

        // An unknown party gives null rather than an empty statement, so callers can tell "no such
        // party" from "no activity".
        if (customer == null)
          return null;

        name = customer.Name;
        phone = customer.Phone;
      } else {
        PosSupplier? supplier = await context.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == partyId, cancellationToken);

        if (supplier == null)
          return null;

        name = supplier.Name;
        phone = supplier.Phone;
      }

      // "order" ranks the document type within a day (0 bill/inward, 1 return, 2
      // collection/payment). "lane" keeps the amount received on a bill, then what was recovered
      // from salary, directly after that bill's own line, since all share date, order and serial.
      var raw = new List<(DateTime date, int order, string serial, int lane, string narration, decimal debit, decimal credit)>();

      if (kind == PosPartyKind.Customer) {
        // What the customer was charged ...

        var bills = await context.SaleBills
          .AsNoTracking().Where(b => b.CustomerId == partyId && b.PaymentMode != PaymentMode.Salary && b.DocumentDate < next)
          .Select(b => new { b.SerialNumber, b.DocumentDate, b.TotalAmount, b.AmountReceived, b.RecoveredFromSalary, b.PaymentMode })
          .ToListAsync(cancellationToken);

        foreach (var b in bills) {
          // The full bill total is charged even when part or all was paid at the till. The payment
          // is credited as a separate line, so cash bills net to zero.
          raw.Add((b.DocumentDate.Date, 0, b.SerialNumber, 0, b.PaymentMode == PaymentMode.Credit ? "Sale bill on credit" : "Sale bill", b.TotalAmount, 0m));

          // A receipt line is added only for a positive amount, so credit bills with nothing
          // received add no empty line.
          if (b.AmountReceived > 0m)
            raw.Add((b.DocumentDate.Date, 0, b.SerialNumber, 1, "Received on the bill (" + PosTotals.Label(b.PaymentMode) + ")", 0m, b.AmountReceived));

          // What payroll took from salary for the bill settles it the same way.
          if (b.RecoveredFromSalary > 0m)
            raw.Add((b.DocumentDate.Date, 0, b.SerialNumber, 2, "Recovered from salary", 0m, b.RecoveredFromSalary));
        }

        // ... what was taken back ... (a return for money moves nothing - it is the same as any other collection)

        var returns = await context.SalesReturns
          .AsNoTracking().Where(r => r.CustomerId == partyId && r.RefundMode == PaymentMode.Credit && r.DocumentDate < next)
          .Select(r => new { r.SerialNumber, r.DocumentDate, r.TotalAmount, Bill = r.SaleBill != null ? r.SaleBill.SerialNumber : null })
          .ToListAsync(cancellationToken);

        raw.AddRange(returns.Select(r => (r.DocumentDate.Date, 1, r.SerialNumber, 0, "Goods returned - kept as credit" + (r.Bill == null ? string.Empty : " (bill " + r.Bill + ")"), 0m, r.TotalAmount)));

        // ... and what came in against that account. Every collection moves the account, whether or not it is for a bill.

        var collections = await context.Collections
          .AsNoTracking().Where(c => c.CustomerId == partyId && c.DocumentDate < next)
          .Select(c => new { c.SerialNumber, c.DocumentDate, c.Amount, c.PaymentMode, Bill = c.SaleBill != null ? c.SaleBill.SerialNumber : null })
          .ToListAsync(cancellationToken);

        raw.AddRange(collections.Select(c => (c.DocumentDate.Date, 2, c.SerialNumber, 0, "Collection (" + PosTotals.Label(c.PaymentMode) + ")" + (c.Bill == null ? string.Empty : " for bill " + c.Bill), 0m, c.Amount)));
      } else {
        // What was bought ...

        var inwards = await context.StockInwards
          .AsNoTracking().Where(i => i.SupplierId == partyId && i.DocumentDate < next)
          .Select(i => new { i.SerialNumber, i.DocumentDate, i.TotalAmount, i.SupplierBillNo })
          .ToListAsync(cancellationToken);

        // For a supplier the signs flip. Purchases are credits and returns and payments are
        // debits, so a negative balance means money is owed to the supplier.
        raw.AddRange(inwards.Select(i => (i.DocumentDate.Date, 0, i.SerialNumber, 0, "Stock inward" + (string.IsNullOrWhiteSpace(i.SupplierBillNo) ? string.Empty : " (bill " + i.SupplierBillNo + ")"), 0m, i.TotalAmount)));

        // ... what was sent back ...

        var returns = await context.SupplierReturns
          .AsNoTracking().Where(r => r.SupplierId == partyId && r.DocumentDate < next)
          .Select(r => new { r.SerialNumber, r.DocumentDate, r.TotalAmount, Inward = r.StockInward != null ? r.StockInward.SerialNumber : null })
          .ToListAsync(cancellationToken);

        raw.AddRange(returns.Select(r => (r.DocumentDate.Date, 1, r.SerialNumber, 0, "Goods returned to the supplier" + (r.Inward == null ? string.Empty : " (inward " + r.Inward + ")"), r.TotalAmount, 0m)));

        // ... and what was paid (every payment moves the account, whether or not it is against a bill)

        var payments = await context.SupplierPayments
          .AsNoTracking().Where(p => p.SupplierId == partyId && p.DocumentDate < next)
          .Select(p => new { p.SerialNumber, p.DocumentDate, p.Amount, p.PaymentMode })
          .ToListAsync(cancellationToken);

        raw.AddRange(payments.Select(p => (p.DocumentDate.Date, 2, p.SerialNumber, 0, "Payment (" + PosTotals.Label(p.PaymentMode) + ")", p.Amount, 0m)));
      }

      // The balance before the window, then the window itself, running on from there

      decimal balance = raw.Where(e => e.date < start).Sum(e => e.debit - e.credit);

      // The opening balance above sums everything before the window. Only entries from start
      // onward become lines, each carrying the balance after it. Ordinal serial comparison keeps
      // the order the same under any culture.
      decimal running = balance;
      List<PosStatementLine> lines = raw
        .Where(e => e.date >= start)
        .OrderBy(e => e.date).ThenBy(e => e.order).ThenBy(e => e.serial, StringComparer.Ordinal).ThenBy(e => e.lane)
        .Select(e => new PosStatementLine(e.date, e.serial, e.narration, e.debit, e.credit, running += e.debit - e.credit))
        .ToList();

      // The normalized start and end are returned, not the raw arguments, so the header matches
      // the lines actually selected.
      return new PosStatement(kind, partyId, name, phone, start, end, balance, lines);
    }
  }
}
