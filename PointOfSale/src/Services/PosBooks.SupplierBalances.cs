/*
 * Works out what each supplier stands at by loading their stock inwards, payments and returns into
 * memory, either for every supplier or for one. It gathers every supplier id that appears in any
 * of the three sets, then loads only those suppliers. Each set is summed per supplier, in name
 * order. A supplier with no rows at all is left out.
 */
using Contracting.Models;
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>Books of account health: turnover, register totals, customer and supplier balances.</summary>
public static partial class PosBooks
{
    /// <summary>What each supplier stands at: goods taken in, paid and sent back, by supplier name.</summary>
    public static async Task<List<PosPartyBalance>> SupplierBalancesAsync(PointOfSaleDbContext context, int? supplierId = null, CancellationToken cancellationToken = default)
    {
        var inwards = await context.StockInwards.AsNoTracking().Where(i => supplierId == null || i.SupplierId == supplierId).Select(i => new { Id = i.SupplierId, i.TotalAmount }).ToListAsync(cancellationToken);
        var payments = await context.SupplierPayments.AsNoTracking().Where(p => supplierId == null || p.SupplierId == supplierId).Select(p => new { Id = p.SupplierId, p.Amount }).ToListAsync(cancellationToken);
        var returns = await context.SupplierReturns.AsNoTracking().Where(r => supplierId == null || r.SupplierId == supplierId).Select(r => new { Id = r.SupplierId, r.TotalAmount }).ToListAsync(cancellationToken);
        // A supplier with only a payment or only a return still appears, with zero for the sums it
        // has no rows for.
        HashSet<int> ids = inwards.Select(i => i.Id).Concat(payments.Select(p => p.Id)).Concat(returns.Select(r => r.Id)).ToHashSet();
        List<PosSupplier> suppliers = await context.Suppliers.AsNoTracking().Where(s => ids.Contains(s.Id)).ToListAsync(cancellationToken);
        List<PosPartyBalance> balances = suppliers
            .OrderBy(p => p.Name)
            .Select(party =>
            {
                decimal on = inwards.Where(i => i.Id == party.Id).Sum(o => o.TotalAmount);
                decimal paid = payments.Where(p => p.Id == party.Id).Sum(p => p.Amount);
                decimal back = returns.Where(r => r.Id == party.Id).Sum(r => r.TotalAmount);
                // Payments and returns go in as one combined figure: 600 paid plus 150 sent back
                // gives 750 against, say, 1000 taken in.
                return new PosPartyBalance(party.Id, party.Name, party.Phone, on, paid + back);
            })
            .ToList();
        return balances;
    }
}
