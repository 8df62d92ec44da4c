/*
 * Replaces the Point Of Sale context factory: every CreateDbContext call throws
 * InvalidOperationException, so any code asking for that context fails immediately.
 */
using Microsoft.EntityFrameworkCore;

namespace Best.Modules;

public static partial class PointOfSaleServices
{
    private sealed class DisabledPointOfSaleDbContextFactory : IDbContextFactory<PointOfSale.Data.PointOfSaleDbContext>
   {
        public PointOfSale.Data.PointOfSaleDbContext CreateDbContext()
            => throw new
                InvalidOperationException("The Point Of Sale module is switched off (Features:PointOfSale).");
    }
}
