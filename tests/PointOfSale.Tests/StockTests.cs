/*
 * Posts inward, transfer, adjustment and sale documents through the Shop helper and checks the
 * results. It checks the quantities on hand at each location, the rows written to the stock
 * movement ledger, and what StockInsights reports. The first test follows 20 bags of rice through
 * a transfer to a second location and a damage write-off. It then checks the batch expiry,
 * re-order and clearance figures that follow. The theory sells soap at different rates and checks
 * the movement class and suggested clearance for each case.
 */
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace PointOfSale.Tests;

public class StockTests
{
    [Fact]
    public async Task Inward_transfer_and_adjustment_move_the_ledger_the_stock_status_and_the_insights()
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        // The yard is a second location, marked as a common yard, that receives the transfer.
        var yard = await db.AddAndNumberAsync(new StockLocation { Code = "YARD", Name = "Back yard", IsCommonYard = true },
            PointOfSaleSerials.LocationKey, PointOfSaleSerials.LocationPrefix);
        // Rice is loaded into this context because shop.Rice is detached. Its re-order level, pack
        // size and perishable flag must be saved before the insights are built.
        var rice = await db.Products.SingleAsync(p => p.Id == shop.Rice.Id);
        (rice.ReorderLevel, rice.PackSize, rice.IsPerishable) = (10m, 6m, true);
        await db.SaveChangesAsync();
        var inward = await shop.InwardAsync(db, Shop.Today.AddDays(-40), (shop.Rice, 20m));
        // The batch number and expiry are set on the inward line after it has been posted, then
        // saved.
        inward.Lines[0].BatchNo = "B7";
        inward.Lines[0].ExpiryDate = Shop.Today.AddDays(10);
        await db.SaveChangesAsync();

        var transfer = new StockTransfer { DocumentDate = Shop.Today.AddDays(-5), LocationId = shop.Location.Id, ToLocationId = yard.Id };
        transfer.Lines.Add(new StockTransferLine { ProductId = shop.Rice.Id, Quantity = 8m, Rate = 300m });
        // The transfer gets its tax before it is saved and posted. The two false flags and the
        // product list are passed through to ApplyTransferTax.
        PosBranches.ApplyTransferTax(transfer, false, false, [rice]);
        await db.AddAndNumberAsync(transfer, PointOfSaleSerials.StockTransferKey, PointOfSaleSerials.StockTransferPrefix);
        // Both location names are passed to PostAsync, and they appear in the party text of the
        // transfer-out and transfer-in rows.
        await StockLedger.PostAsync(db, transfer, shop.Location.Name, yard.Name);
        var damage = new StockAdjustment { DocumentDate = Shop.Today.AddDays(-1), LocationId = yard.Id, Reason = AdjustmentReason.Damage };
        damage.Lines.Add(new StockAdjustmentLine { ProductId = shop.Rice.Id, Quantity = -2m, Rate = 300m });
        // With signed: true, the negative quantity that removes damaged stock is accepted as a
        // line.
        Assert.Empty(PosWorkflow.LineProblems(damage, signed: true));
        PosTotals.Recalculate(damage);
        await db.AddAndNumberAsync(damage, PointOfSaleSerials.StockAdjustmentKey, PointOfSaleSerials.StockAdjustmentPrefix);
        await StockLedger.PostAsync(db, damage);

        // Main shop holds 20 in minus 8 transferred out, which is 12. The yard holds 8 in minus 2
        // damaged, which is 6.
        Assert.Equal((12m, 6m), (await shop.OnHandAsync(db, shop.Rice), await shop.OnHandAsync(db, shop.Rice, yard.Id)));
        var ledger = await db.StockMovements.OrderBy(m => m.Date).ThenBy(m => m.Id).ToListAsync();
        // The transfer writes two rows of opposite sign. The adjustment row's party is its reason.
        Assert.Equal([(StockMovementKind.Inward, 20m, "Grain Traders"), (StockMovementKind.TransferOut, -8m, "To Back yard"),
            (StockMovementKind.TransferIn, 8m, "From Main shop"), (StockMovementKind.Adjustment, -2m, "Damage")],
            ledger.Select(m => (m.Kind, m.Quantity, m.Party)));
        // Every row carries the 300 rate from its line as its unit value.
        Assert.All(ledger, m => Assert.Equal(300m, m.UnitValue));

        // Re-posting a document rewrites its rows: a line edited away leaves nothing behind.
        damage.Lines.Clear();
        await StockLedger.PostAsync(db, damage);
        Assert.Equal(8m, await shop.OnHandAsync(db, shop.Rice, yard.Id));

        var all = (await StockInsights.BuildAsync(db, Shop.Today)).Single(i => i.Product.Id == shop.Rice.Id);
        var atYard = (await StockInsights.BuildAsync(db, Shop.Today, yard.Id)).Single(i => i.Product.Id == shop.Rice.Id);
        // Across all locations, 12 plus 8 gives 20, which is not under the re-order level of 10.
        // Rack days count from the inward 40 days back.
        Assert.Equal((20m, 40, false), (all.OnHand, all.RackDays, all.Reorder));
        // 8 left at the yard is under the re-order level of 10: top up to 20, in packs of 6.
        Assert.Equal((8m, MovementClass.Slow, 5, true, 12m), (atYard.OnHand, atYard.Movement, atYard.RackDays, atYard.Reorder, atYard.SuggestedOrder));
        var batch = Assert.Single(await StockInsights.ExpiringAsync(db, Shop.Today, 30, shop.Location.Id));
        // The batch at main shop has 10 days left. Its remaining 12 at the 300 rate gives 3600.
        Assert.Equal(("B7", 10, 12m, 3600m), (batch.BatchNo, batch.DaysLeft, batch.Remaining, batch.Value));
        // A clearance of 150 percent is stored as 100.
        await StockInsights.SetClearanceAsync(db, shop.Rice.Id, 150m, "admin");
        Assert.Equal(100m, (await db.Products.AsNoTracking().SingleAsync(p => p.Id == shop.Rice.Id)).ClearanceDiscountPercent);
    }

    /// <summary>
    /// Each case gives the bill count, the extra days the soap sat before its inward, and how many
    /// days before Today the sales end. It also gives the clearance and movement class expected.
    /// Six recent sales make it Fast and one sale makes it Normal. Unsold stock 75 or 205 days old
    /// is NonMoving, with 10 and 30 percent offered. Unsold stock 25 days old is Slow.
    /// </summary>
    [Theory]
    [InlineData(6, 0, 3, 0, MovementClass.Fast)]
    [InlineData(1, 0, 3, 0, MovementClass.Normal)]
    [InlineData(0, 70, 0, 10, MovementClass.NonMoving)]
    [InlineData(0, 200, 0, 30, MovementClass.NonMoving)]
    [InlineData(0, 20, 0, 0, MovementClass.Slow)]
    public async Task A_product_is_classed_by_how_it_sells_and_old_stock_is_offered_for_clearance(int bills, int daysOnRack, int rest, decimal clearance, MovementClass movement)
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        // The inward is dated daysOnRack plus 5 days back. The bills then go one a day, starting
        // rest days before Today and counting back.
        await shop.InwardAsync(db, Shop.Today.AddDays(-daysOnRack - 5), (shop.Soap, 10m));
        for (var i = 0; i < bills; i++) await shop.BillAsync(db, Shop.Today.AddDays(-rest - i), PaymentMode.Cash, 0m, null, (shop.Soap, 1m));

        var soap = (await StockInsights.BuildAsync(db, Shop.Today)).Single(i => i.Product.Id == shop.Soap.Id);
        Assert.Equal((movement, clearance), (soap.Movement, soap.SuggestedClearance));
    }
}
