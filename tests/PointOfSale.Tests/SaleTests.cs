/*
 * Tests point-of-sale flows against a seeded Shop database: billing with GST and stock, settling a
 * bill by payment mode, the counter shift from open to accept, sales orders that reserve, pick,
 * invoice or cancel, and returns to and from stock. Each test opens its own shop, saves documents
 * through the numbering helper or workflow calls, and reads stock back through StockLedger.
 */
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace PointOfSale.Tests;

public class SaleTests
{
    [Fact]
    public async Task A_sale_bill_splits_its_gst_settles_its_payment_and_takes_the_goods_off_stock()
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        // Brings in 10 rice and 20 soap, the stock the bill then draws on.
        await shop.InwardAsync(db, Shop.Today, (shop.Rice, 10m), (shop.Soap, 20m));

        // 2 x 400 at 5 % and 3 x 50 at 18 %, rates tax-inclusive, nothing typed as received.
        var bill = await shop.BillAsync(db, Shop.Today, PaymentMode.Cash, 0m, null, (shop.Rice, 2m), (shop.Soap, 3m));

        // Rice: 800 with 5% inside gives 761.90 taxable and 38.10 tax. Soap: 150 with 18% inside
        // gives 127.12 and 22.88. The 60.98 of tax splits 30.49 each way, and the total is 950.
        Assert.Equal((761.90m + 127.12m, 30.49m, 30.49m, 0m, 950m), (bill.SubTotal, bill.CgstAmount, bill.SgstAmount, bill.IgstAmount, bill.TotalAmount));
        // Nothing typed as received on a cash bill is filled in as the full total.
        Assert.Equal(950m, bill.AmountReceived);
        Assert.Equal((8m, 17m), (await shop.OnHandAsync(db, shop.Rice), await shop.OnHandAsync(db, shop.Soap)));
        // Only 8 rice remain after the bill, so asking for 9 is short by one.
        Assert.Equal("RICE5 - Rice 5 kg: 9 wanted, only 8 Pcs available.",
            Assert.Single(await StockLedger.ShortagesAsync(db, shop.Location.Id, new Dictionary<int, decimal> { [shop.Rice.Id] = 9m })));
        // Re-saving the bill gives its own goods back before the check.
        Assert.Empty(await StockLedger.ShortagesAsync(db, shop.Location.Id, new Dictionary<int, decimal> { [shop.Rice.Id] = 10m }, StockMovementKind.Sale, bill.Id));
    }

    [Theory]
    [InlineData(PaymentMode.Credit, null, 500, "A credit bill needs a customer - pick one (or + to add).", 500)]
    [InlineData(PaymentMode.Salary, null, 500, "A bill paid from salary needs the employee who bought - pick one under Staff buyer.", 0)]
    [InlineData(PaymentMode.Credit, 1, 2000, null, 1000)]
    [InlineData(PaymentMode.Card, 1, 2000, null, 1000)]
    public void A_bill_is_settled_by_its_mode(PaymentMode mode, int? customerId, decimal received, string? problem, decimal settled)
    {
        // Each case has a 1000 bill. With a customer, credit and card both settle at the 1000
        // total although 2000 was typed, while a credit bill with no customer keeps its 500.
        var bill = new SaleBill { LocationId = 1, CustomerId = customerId, PaymentMode = mode, AmountReceived = received, StaffEmployeeId = 4 };
        bill.Lines.Add(new SaleBillLine { ProductId = 1, Quantity = 1m, Rate = 1000m });
        PosTotals.Recalculate(bill);
        // The staff buyer is removed only for salary, to trigger its problem. For the other modes,
        // the assert below shows SettlePayment clears it.
        if (mode == PaymentMode.Salary) bill.StaffEmployeeId = null;

        Assert.Equal(problem, PosWorkflow.BillProblems(bill).SingleOrDefault());
        PosWorkflow.SettlePayment(bill);
        Assert.Equal(settled, bill.AmountReceived);
        Assert.Null(bill.StaffEmployeeId);
    }

    [Fact]
    public async Task A_counter_shift_opens_takes_the_counter_cash_is_counted_handed_over_and_accepted()
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        // Single-counter mode lets any user ring bills on the one open shift at the location.
        await PosBooks.SaveSettingsAsync(db, new PosSettings { CounterMode = CounterMode.SingleCounter });
        await shop.InwardAsync(db, Shop.Today, (shop.Rice, 10m));
        var counter = await CounterShifts.CounterOfLocationAsync(db, shop.Location.Id, "admin");
        var shift = new CounterShift { CounterId = counter!.Id, OpeningCash = 500m };
        Assert.Empty(await CounterShifts.OpenProblemsAsync(db, shift, "anita"));
        // Records anita as cashier and the opening time as 09:00.
        CounterShifts.PrepareOpen(shift, "anita", Shop.Today.AddHours(9));
        await db.AddAndNumberAsync(shift, PointOfSaleSerials.CounterShiftKey, PointOfSaleSerials.CounterShiftPrefix);
        // While SH0001 is open, anita can't open another shift.
        Assert.Equal("You already have shift SH0001 open - hand it over first.",
            (await CounterShifts.OpenProblemsAsync(db, new CounterShift { CounterId = counter.Id }, "anita")).First());

        // Any bill rung at the counter's location goes on its one open till.
        var (on, problem) = await CounterShifts.ShiftForAsync(db, "vijay", shop.Location.Id, required: true);
        // Vijay isn't the cashier, yet he is given anita's open shift.
        Assert.Equal((shift.Id, null), (on!.Id, problem));
        var bill = await shop.BillAsync(db, Shop.Today, PaymentMode.Cash, 0m, null, (shop.Rice, 2m));
        bill.CounterShiftId = shift.Id;
        db.Collections.Add(new PosCollection { DocumentDate = Shop.Today, CustomerId = shop.Customer.Id, Amount = 300m, PaymentMode = PaymentMode.Cash, CounterShiftId = shift.Id, SerialNumber = "RC0001" });
        db.SalesReturns.Add(new SalesReturn { DocumentDate = Shop.Today, LocationId = shop.Location.Id, TotalAmount = 100m, RefundMode = PaymentMode.Cash, CounterShiftId = shift.Id, SerialNumber = "SR0001" });
        await db.SaveChangesAsync();

        var totals = await CounterShifts.TotalsAsync(db, shift);
        // 500 opening cash, plus the 800 cash bill, plus the 300 collection, less the 100 cash
        // refund, comes to 1500.
        Assert.Equal(500m + 800m + 300m - 100m, totals.ExpectedCash);
        // Three 500 notes count to 1500, so the difference at close is 0.
        var counts = CounterShifts.ParseCount("500x3");
        Assert.Equal(["Pick whom the cash is handed to: the next cashier or the manager.", "Pick the person who takes the cash."],
            CounterShifts.CloseProblems(shift, "anita", false, counts));
        shift.HandoverRole = HandoverRole.NextCashier;
        shift.HandedTo = "vijay";
        // Choosing a role and a person clears both close problems.
        Assert.Empty(CounterShifts.CloseProblems(shift, "anita", false, counts));
        CounterShifts.Close(shift, totals, counts, Shop.Today.AddHours(17));
        await db.SaveChangesAsync();
        Assert.Equal(("500x3", 0m, ShiftStatus.HandedOver), (shift.CashCount, shift.Difference, shift.Status));

        // Only the named recipient can accept the handover.
        Assert.Equal("SH0001 was handed to vijay - only they can accept it.", Assert.Single(CounterShifts.AcceptProblems(shift, "ravi")));
        Assert.Single(await CounterShifts.WaitingForAsync(db, "vijay"));
        CounterShifts.Accept(shift, "vijay", Shop.Today.AddHours(18));
        // The next shift opens with the 1500 that was handed over and links back to the shift it
        // came from.
        var next = CounterShifts.NextShift(shift, "vijay", Shop.Today.AddHours(18));
        Assert.Equal((ShiftStatus.Accepted, 1500m, shift.Id, "vijay"), (shift.Status, next.OpeningCash, next.ReceivedFromShiftId, next.Cashier));
    }

    [Fact]
    public async Task A_sales_order_reserves_its_stock_is_picked_invoiced_on_its_branch_series_or_cancelled()
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        var branch = await db.AddAndNumberAsync(new PosBranch { Code = "CBE", Name = "Coimbatore" }, PointOfSaleSerials.BranchKey, PointOfSaleSerials.BranchPrefix);
        (await db.StockLocations.SingleAsync()).BranchId = branch.Id;
        await db.SaveChangesAsync();
        await shop.InwardAsync(db, Shop.Today, (shop.Rice, 10m));
        // The two orders together reserve all 10 rice.
        var first = await OrderAsync(db, shop, 8m);
        var second = await OrderAsync(db, shop, 2m);

        // What the orders hold back is not there for anyone else.
        Assert.Equal(10m, (await StockLedger.AtLocationAsync(db, shop.Location.Id))[shop.Rice.Id].Reserved);
        // With everything reserved, even 1 more is unavailable.
        Assert.Equal("RICE5 - Rice 5 kg: 1 wanted, only 0 Pcs available.",
            Assert.Single(await StockLedger.ShortagesAsync(db, shop.Location.Id, new Dictionary<int, decimal> { [shop.Rice.Id] = 1m })));
        // The picking list is created first. Invoicing is refused until the lines are marked
        // picked, and both successful calls return null.
        Assert.Null(await PosWorkflow.CreatePickingListAsync(db, first.Id, Shop.Today));
        Assert.NotNull((await PosWorkflow.InvoiceOrderAsync(db, first.Id, "admin", Shop.Today)).Error);
        Assert.Null(await PosWorkflow.MarkAllPickedAsync(db, first.Id, "packer", Shop.Today));

        var (bill, error) = await PosWorkflow.InvoiceOrderAsync(db, first.Id, "admin", Shop.Today);
        Assert.Null(error);
        // 8 x 400 = 3200 plus 5% GST gives 3360. The order's invoice is a credit bill numbered in
        // the branch series.
        Assert.Equal(("CBE/SB0001", PaymentMode.Credit, 3360m), (bill!.SerialNumber, bill.PaymentMode, bill.TotalAmount));
        // A fresh context reads what was saved rather than the entities tracked by db.
        await using (var fresh = shop.Open())
        {
            var order = await fresh.SalesOrders.SingleAsync(o => o.Id == first.Id);
            Assert.Equal((SalesOrderStatus.Invoiced, bill.Id, "PK0001"), (order.Status, order.SaleBillId, order.PickNumber));
            // 10 - 8 leaves 2 on hand, and the second order still reserves its 2.
            Assert.Equal(new StockFigure(shop.Rice.Id, shop.Location.Id, 2m, 2m), (await StockLedger.AtLocationAsync(fresh, shop.Location.Id))[shop.Rice.Id]);
        }
        Assert.Equal("Only an order that is not yet invoiced can be cancelled.", await PosWorkflow.CancelOrderAsync(db, first.Id));
        // Cancelling the uninvoiced second order releases its reservation, so nothing stays
        // reserved.
        Assert.Null(await PosWorkflow.CancelOrderAsync(db, second.Id));
        Assert.Equal(0m, (await StockLedger.AtLocationAsync(db, shop.Location.Id))[shop.Rice.Id].Reserved);
    }

    /// <summary>
    /// Builds and numbers an order for one rice line at its sale price and 5% GST, with totals
    /// recalculated before saving.
    /// </summary>
    private static async Task<SalesOrder> OrderAsync(PointOfSaleDbContext db, Shop shop, decimal quantity)
    {
        var order = new SalesOrder { DocumentDate = Shop.Today, LocationId = shop.Location.Id, CustomerId = shop.Customer.Id, CustomerPoNo = "PO-7" };
        order.Lines.Add(new SalesOrderLine { ProductId = shop.Rice.Id, Description = shop.Rice.Name, Quantity = quantity, Rate = shop.Rice.SalePrice, GstPercent = 5m });
        PosTotals.Recalculate(order);
        return await db.AddAndNumberAsync(order, PointOfSaleSerials.SalesOrderKey, PointOfSaleSerials.SalesOrderPrefix);
    }

    [Fact]
    public async Task Returns_bring_goods_back_from_a_customer_and_send_them_back_to_the_supplier_within_the_inward()
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        var inward = await shop.InwardAsync(db, Shop.Today, (shop.Rice, 10m));
        // Selling 4 of the 10 brought in leaves 6.
        var bill = await shop.BillAsync(db, Shop.Today, PaymentMode.Cash, 0m, shop.Customer.Id, (shop.Rice, 4m));

        var back = new SalesReturn { DocumentDate = Shop.Today, LocationId = shop.Location.Id, SaleBillId = bill.Id, CustomerId = shop.Customer.Id, RefundMode = PaymentMode.Credit };
        back.Lines.Add(new SalesReturnLine { ProductId = shop.Rice.Id, Quantity = 1m, Rate = 400m, GstPercent = 5m });
        PosTotals.Recalculate(back);
        await db.AddAndNumberAsync(back, PointOfSaleSerials.SalesReturnKey, PointOfSaleSerials.SalesReturnPrefix);
        // Posting the numbered return puts 1 back, so 7 are on hand.
        await StockLedger.PostAsync(db, back);
        Assert.Equal(7m, await shop.OnHandAsync(db, shop.Rice));

        var toSupplier = new SupplierReturn { DocumentDate = Shop.Today, LocationId = shop.Location.Id, SupplierId = shop.Supplier.Id, StockInwardId = inward.Id };
        toSupplier.Lines.Add(new SupplierReturnLine { ProductId = shop.Rice.Id, Quantity = 11m, Rate = 300m });
        // The inward brought in only 10, so 11 can't go back against it.
        Assert.Equal($"RICE5 - Rice 5 kg: 11 returned, but inward {inward.SerialNumber} has only 10 left to return.",
            Assert.Single(await PosWorkflow.SupplierReturnProblemsAsync(db, toSupplier)));
        toSupplier.Lines[0].Quantity = 8m;
        // 8 fits within the inward, but only 7 are in stock.
        Assert.Equal("RICE5 - Rice 5 kg: 8 wanted, only 7 Pcs available.", Assert.Single(await PosWorkflow.SupplierReturnProblemsAsync(db, toSupplier)));
        toSupplier.Lines[0].Quantity = 3m;
        // 3 fits both limits, and posting it leaves 7 - 3 = 4.
        Assert.Empty(await PosWorkflow.SupplierReturnProblemsAsync(db, toSupplier));
        PosTotals.Recalculate(toSupplier);
        await db.AddAndNumberAsync(toSupplier, PointOfSaleSerials.SupplierReturnKey, PointOfSaleSerials.SupplierReturnPrefix);
        await StockLedger.PostAsync(db, toSupplier, shop.Supplier.Name);

        Assert.Equal(4m, await shop.OnHandAsync(db, shop.Rice));
        // Each posted document leaves stock movements under its own number: the inward, the
        // supplier return, the bill and the sales return.
        Assert.Equal([inward.SerialNumber, "RS0001", "SB0001", "SR0001"],
            (await db.StockMovements.Select(m => m.SourceNumber).ToListAsync()).Order());
    }
}
