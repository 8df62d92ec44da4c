using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PointOfSale.Services
{
    /// <summary>
    /// Classifies every product by how it actually moves across the counter, and works
    /// out the top-up quantity — so the figure a buyer places a PO for is a decision a
    /// business could defend, not a guess.
    ///
    /// Everything is computed on demand from the stock figures and movements.
    /// </summary>
    public static class StockInsights
    {
        /// <summary>A product sold on at least this many distinct bills within 30 days is fast moving.</summary>
        public const int FastBills = 6;

        /// <summary>
        /// A fast mover with less than this many days of cover is <b>about to be short</b> —
        /// the moment a top-up is actually needed, not when stock has already run out.
        /// </summary>
        public const int CoverDays = 7;

        /// <summary>
        /// Stock on the shelf that has not sold for this many days is non-moving, and from
        /// this age a clearance discount is recommended.
        /// </summary>
        public const int NonMovingDays = 60;

        /// <summary>Products with batches expiring inside this window get a warning.</summary>
        public const int ExpiryWarningDays = 15;

        /// <summary>
        /// The clearance bands in one place, so the report, the screen and the margin
        /// arithmetic cannot drift apart.
        ///
        /// <list type="bullet">
        /// <item>Under <see cref="NonMovingDays"/>: no discount <i>recommended</i> — there is no signal yet.</item>
        /// <item>From <see cref="NonMovingDays"/>: 10 %.</item>
        /// <item>From three months: 20 %.</item>
        /// <item>From six months: 30 % — recover cost rather than tie the money up further.</item>
        /// </list>
        /// </summary>
        public static decimal ClearanceFor(int rackDays)
            => rackDays >= 180 ? 30m
             : rackDays >= 90 ? 20m
             : rackDays >= NonMovingDays ? 10m
             : 0m;

        /// <summary>
        /// One figure per active product.
        /// </summary>
        public static async Task<List<ProductInsight>> BuildAsync(
            PointOfSaleDbContext context, DateTime today, int? locationId = null)
        {
            // Times are dropped so day counts and the 30-day window work in whole calendar days.
            today = today.Date;
            var from30 = today.AddDays(-30);

            var products = await context.Products
                .AsNoTracking()
                .Include(p => p.Brand)
                .Include(p => p.Category)
                .Where(p => p.IsActive)
                .OrderBy(p => p.Code)
                .ToListAsync();

            var balances = (await StockLedger.FiguresAsync(context, locationId))
                .GroupBy(f => f.ProductId)
                .ToDictionary(g => g.Key,
                              g => (OnHand: g.Sum(f => f.OnHand), Reserved: g.Sum(f => f.Reserved)));

            var sales = context.StockMovements.AsNoTracking()
                .Where(m => locationId == null || m.LocationId == locationId);

            // Sale quantities are stored as negatives, so they are negated to give units sold.
            // Bills are counted by distinct source, so several lines on one bill count once.
            var soldSince = await sales
                .Where(m => m.Kind == StockMovementKind.Sale)
                .GroupBy(m => m.ProductId)
                .Select(g => new
                {
                    ProductId = g.Key,
                    LastSold = g.Max(m => m.Date),
                    Sold30 = g.Where(m => m.Date > from30).Sum(m => -m.Quantity),
                    Bills30 = g.Where(m => m.Date > from30).Select(m => m.SourceId).Distinct().Count()
                })
                .ToDictionaryAsync(x => x.ProductId);

            // Returns within the month are taken off the month's sale.
            var returns30 = await sales
                .Where(m => m.Kind == StockMovementKind.SalesReturn && m.Date > from30)
                .GroupBy(m => m.ProductId)
                .Select(g => new { g.Key, Quantity = g.Sum(m => m.Quantity) })
                .ToDictionaryAsync(x => x.Key, x => x.Quantity);

            // Positive movements other than returns stand for stock coming in; their first date is
            // used for the rack age of a product that never sold.
            var adjustmentWindow = await sales
                .Where(m => m.Quantity > 0 && m.Kind != StockMovementKind.SalesReturn)
                .GroupBy(m => m.ProductId)
                .Select(g => new
                {
                    g.Key,
                    First = g.Min(m => m.Date),
                    Last = g.Max(m => m.Date)
                })
                .ToDictionaryAsync(x => x.Key);

            var rows = new List<ProductInsight>(products.Count);
            foreach (var product in products)
            {
                // A product absent from the ledger figures gets zero on hand and zero reserved.
                var (onHand, reserved) = balances.GetValueOrDefault(product.Id);
                var sales30 = soldSince.GetValueOrDefault(product.Id);
                var window = adjustmentWindow.GetValueOrDefault(product.Id);

                // A return within the month is subtracted from the month's sale and the result
                // floored at zero, so a month with more returns than sales counts as no sale
                // rather than a negative rate.
                var sold30 = Math.Max(0m, (sales30?.Sold30 ?? 0m) - returns30.GetValueOrDefault(product.Id));
                var bills30 = sales30?.Bills30 ?? 0;
                var lastSold = sales30?.LastSold;

                // How long the stock has been sitting: since the last sale, or since it
                // first came in if it never sold.
                var since = lastSold ?? window?.First;
                // Rack days count only while stock is on hand; a product with nothing on hand, or
                // with no sale and no inward movement at all, stays at zero and never reaches the
                // clearance bands. A last sale dated after today is floored to zero.
                var rackDays = onHand > 0 && since.HasValue
                    ? Math.Max(0, (today - since.Value.Date).Days)
                    : 0;

                // The order of the tests is the priority: six or more bills in 30 days is fast
                // even if returns cancel the quantity; any net sale is normal; unsold stock on the
                // rack 60 days or more is non-moving; anything else held or ever sold is slow.
                var movement = bills30 >= FastBills ? MovementClass.Fast
                    : sold30 > 0 ? MovementClass.Normal
                    : onHand > 0 && rackDays >= NonMovingDays ? MovementClass.NonMoving
                    : onHand > 0 || lastSold.HasValue ? MovementClass.Slow
                    : MovementClass.None;

                var daily = sold30 / 30m;
                // Cover is taken on free stock (on hand less reserved) over the average daily
                // sale. With 12 free and 45 sold in 30 days, daily is 1.5 and cover is 8.0 days.
                // With no sale, cover is -1, which keeps it out of the under-seven-days test
                // below.
                var cover = daily > 0 ? Math.Round((onHand - reserved) / daily, 1) : -1m;

                // The shelf is about to go short: under seven days of cover on a fast mover.
                var low = product.ReorderLevel > 0 && (onHand - reserved) <= product.ReorderLevel
                    || movement == MovementClass.Fast && cover >= 0 && cover < CoverDays;

                // Top up to twice the reorder level, or a month of sale if that is more.
                var target = Math.Max(product.ReorderLevel * 2, sold30);
                // The shortfall is measured against free stock and rounded up to whole packs. With
                // a reorder level of 10, 15 sold, 4 free and packs of 6, the target is 20, the gap
                // 16, and the order 18.
                var toOrder = low
                    ? Packs(Math.Max(0, target - (onHand - reserved)), product.PackSize)
                    : 0m;

                rows.Add(new ProductInsight(
                    product,
                    onHand,
                    reserved,
                    sold30,
                    bills30,
                    lastSold,
                    window?.Last,
                    rackDays,
                    movement,
                    low,
                    toOrder,
                    cover,
                    movement == MovementClass.NonMoving ? ClearanceFor(rackDays) : 0m));
            }
            return rows;
        }

        /// <summary>
        /// Perishable batches that are near expiry or already expired, with what is actually
        /// left of each. Expired stock first, then by how soon it goes.
        /// </summary>
        public static async Task<List<ExpiringBatch>> ExpiringAsync(
            PointOfSaleDbContext context, DateTime today, int withinDays = ExpiryWarningDays, int? locationId = null)
        {
            today = today.Date;

            var received = await context.StockInwardLines.AsNoTracking()
                .Where(l => l.Product.IsPerishable && l.Product.IsActive && l.ExpiryDate != null
                         && (locationId == null || l.StockInward.LocationId == locationId))
                .Select(l => new
                {
                    l.ProductId, l.Product, l.BatchNo,
                    Expiry = l.ExpiryDate!.Value,
                    l.Quantity,
                    l.StockInward.LocationId,
                    Location = l.StockInward.Location.Name,
                    l.StockInward.DocumentDate,
                    Inward = l.StockInward.SerialNumber,
                    InwardId = l.StockInwardId,
                    l.StockInward.SupplierId,
                    Supplier = l.StockInward.Supplier.Name,
                    l.Rate
                })
                .ToListAsync();

            var available = (await StockLedger.FiguresAsync(context, locationId))
                .ToDictionary(f => (f.ProductId, f.LocationId), f => f.OnHand);

            var near = new List<ExpiringBatch>();
            foreach (var group in received.GroupBy(l => (l.ProductId, l.LocationId)))
            {
                // What is on hand is taken to come from the latest receipts first.
                var left = available.GetValueOrDefault(group.Key);
                // On-hand stock is allocated to batches newest receipt first, so older batches
                // only count as held once newer ones are used up. With 30 on hand and receipts of
                // 20 (newest) then 25, the batches hold 20 and 10.
                foreach (var batch in group.OrderByDescending(l => l.DocumentDate).ThenByDescending(l => l.Expiry))
                {
                    // Batches older than the stock still on hand are taken as sold and are not
                    // listed.
                    if (left <= 0) break;
                    var take = Math.Min(left, batch.Quantity);
                    left -= take;
                    // A negative count means the batch has already expired.
                    var days = (batch.Expiry.Date - today).Days;
                    // The quantity is still deducted before this test, so a batch outside the
                    // warning window still uses up its share of the stock.
                    if (days > withinDays) continue;

                    near.Add(new ExpiringBatch(
                        batch.Product, batch.BatchNo, batch.Expiry.Date, days, take,
                        batch.Location, batch.LocationId, batch.Inward, batch.DocumentDate,
                        batch.SupplierId, batch.Supplier, Math.Round(take * batch.Rate, 2),
                        batch.InwardId));
                }
            }

            // The earliest expiry comes first, which puts expired batches ahead of those still due
            // to expire.
            return near.OrderBy(b => b.ExpiryDate).ThenBy(b => b.Product.Code).ToList();
        }

        /// <summary>
        /// A product sold by the pack is bought by the pack. Round a unit count up to a
        /// whole number of packs, so the buyer's figure lands exactly on what the supplier
        /// can ship, never short of it and never left to be fixed at entry time.
        /// </summary>
        public static decimal Packs(decimal quantity, decimal packSize)
            => packSize > 1 && quantity > 0
                ? Math.Ceiling(quantity / packSize) * packSize
                : Math.Ceiling(quantity);

        public static string Label(MovementClass movement) => movement switch
        {
            MovementClass.Fast => "Fast moving",
            MovementClass.Normal => "Moving",
            MovementClass.Slow => "Slow",
            MovementClass.NonMoving => "Non-moving",
            _ => string.Empty
        };

        public static async Task SetClearanceAsync(PointOfSaleDbContext context, int productId, decimal percent, string user)
        {
            var product = await context.Products.FirstOrDefaultAsync(p => p.Id == productId);
            // An unknown product id leaves everything unchanged and saves nothing.
            if (product is null) return;

            // The percentage is held to the 0–100 range whatever the caller passes.
            product.ClearanceDiscountPercent = Math.Clamp(percent, 0m, 100m);
            product.UpdatedUtc = DateTime.UtcNow;
            product.UpdatedBy = user;
            await context.SaveChangesAsync();
        }
    }
}
