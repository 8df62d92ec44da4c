/*
 * Exercises PosBooks, PosSnapshot and PosTotals against a Shop fixture's database, checking
 * customer and supplier balances, bill balances, statements, collection and bill-change
 * validation, staff sales, the dashboard cards and the journal entries each document posts. Most
 * tests start from TradedAsync, which records a stock inward, a credit bill, a cash bill and a
 * credit return. Their expected figures follow from those documents: billed 800 + 400, received
 * 200 + 400 at the counter, and 100 returned.
 */
using Best.Core.Entry;
using Best.Dashboard;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace PointOfSale.Tests;

public class MoneyTests
{
    /// <summary>
    /// Asserts the collection passes validation before it is saved, so each test that uses this
    /// helper also proves the collection was acceptable; the saved collection is numbered from the
    /// collection serial, which gives RC0001 in the statement test.
    /// </summary>
    private static async Task<PosCollection> CollectAsync(PointOfSaleDbContext db, PosCollection collection)
    {
        Assert.Empty(await PosBooks.CollectionProblemsAsync(db, collection));
        return await db.AddAndNumberAsync(collection, PointOfSaleSerials.CollectionKey, PointOfSaleSerials.CollectionPrefix);
    }

    /// <summary>A credit bill of 800 (200 paid at the counter), a cash bill, a return kept as credit, and goods in from the supplier.</summary>
    private static async Task<(Shop Shop, SaleBill Credit)> TradedAsync()
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        // Stock arrives ten days back, before the bills five and four days back that sell from it.
        await shop.InwardAsync(db, Shop.Today.AddDays(-10), (shop.Rice, 10m));
        // The credit bill records 200 received at the counter, which leaves 600 owing on it in the
        // later tests.
        var credit = await shop.BillAsync(db, Shop.Today.AddDays(-5), PaymentMode.Credit, 200m, shop.Customer.Id, (shop.Rice, 2m));
        await shop.BillAsync(db, Shop.Today.AddDays(-4), PaymentMode.Cash, 0m, shop.Customer.Id, (shop.Rice, 1m));
        // The return points at the credit bill and refunds on credit, so it lowers what the
        // customer owes instead of paying cash out.
        var back = new SalesReturn { DocumentDate = Shop.Today.AddDays(-3), LocationId = shop.Location.Id, CustomerId = shop.Customer.Id, SaleBillId = credit.Id, RefundMode = PaymentMode.Credit, SerialNumber = "SR0001" };
        back.Lines.Add(new SalesReturnLine { ProductId = shop.Rice.Id, Quantity = 1m, Rate = 100m });
        // Totals are worked out from the line before saving, since the return is built by hand
        // rather than through a shop helper.
        PosTotals.Recalculate(back);
        db.SalesReturns.Add(back);
        await db.SaveChangesAsync();
        return (shop, credit);
    }

    [Fact]
    public async Task Customers_and_suppliers_stand_at_what_they_were_billed_less_what_settled_it()
    {
        var (shop, _) = await TradedAsync();
        await using var db = shop.Open();

        // Billed 800 + 400; settled 200 + 400 at the counter and 100 returned on credit.
        Assert.Equal(new PosPartyBalance(shop.Customer.Id, "Ravi Stores", "98765 43210", 1200m, 700m), Assert.Single(await PosBooks.CustomerBalancesAsync(db)));
        // A supplier filter with an id that matches no supplier returns an empty list, not a zero
        // row.
        Assert.Equal(3150m, Assert.Single(await PosBooks.SupplierBalancesAsync(db, shop.Supplier.Id)).Outstanding);
        Assert.Empty(await PosBooks.SupplierBalancesAsync(db, shop.Supplier.Id + 1));
    }

    [Fact]
    public async Task What_payroll_took_from_salary_on_a_bill_settles_it_in_the_balance_and_the_statement()
    {
        var (shop, credit) = await TradedAsync();
        await using var db = shop.Open();
        (await db.SaleBills.SingleAsync(b => b.Id == credit.Id)).RecoveredFromSalary = 300m;
        await db.SaveChangesAsync();

        // Billed 1200; settled 600 at the counter, 100 returned and 300 from salary.
        Assert.Equal(200m, Assert.Single(await PosBooks.CustomerBalancesAsync(db)).Outstanding);
        // 800 billed − 200 at the counter − 300 from salary = 300; the bill balance does not take
        // off the 100 return, which the next test also shows with 600 before any collection.
        Assert.Equal(300m, Assert.Single(await PosBooks.BillBalancesAsync(db, shop.Customer.Id, onlyOwing: true)).Balance);
        var statement = await PosBooks.StatementAsync(db, PosPartyKind.Customer, shop.Customer.Id, Shop.Today.AddDays(-30), Shop.Today);
        // Index 2 is the third statement line, the salary recovery on the credit bill.
        Assert.Equal((200m, "Recovered from salary"), (statement!.Closing, statement.Lines[2].What));
    }

    [Fact]
    public async Task A_collection_settles_a_credit_bill_and_a_payment_settles_the_supplier()
    {
        var (shop, credit) = await TradedAsync();
        await using var db = shop.Open();
        var owing = Assert.Single(await PosBooks.BillBalancesAsync(db, shop.Customer.Id, onlyOwing: true));
        Assert.Equal((credit.Id, 800m, 200m, 600m), (owing.BillId, owing.Total, owing.Received, owing.Balance));

        var collection = await CollectAsync(db, new PosCollection { DocumentDate = Shop.Today, CustomerId = shop.Customer.Id, SaleBillId = credit.Id, Amount = 250m, PaymentMode = PaymentMode.Upi });
        // 600 − 250 collected = 350 still owing on the bill.
        Assert.Equal(350m, Assert.Single(await PosBooks.BillBalancesAsync(db, shop.Customer.Id, true)).Balance);
        Assert.Equal(250m, PosBooks.CollectedOn(credit, await PosBooks.CollectedByBillAsync(db)));
        // Customer outstanding falls from 500 to 250.
        Assert.Equal(250m, Assert.Single(await PosBooks.CustomerBalancesAsync(db, shop.Customer.Id)).Outstanding);
        // Editing the collection sees the bill as it stood before it.
        collection.Amount = 600m;
        // 600 would be refused for a new collection after the 250, but an edited collection is
        // checked against the bill before its own 250, which leaves 600, so no problem is raised.
        Assert.Empty(await PosBooks.CollectionProblemsAsync(db, collection));
        // Cutting the bill to 400 with 200 received would leave 200 owing, below the 250 already
        // collected, so the change is refused.
        Assert.Equal(["Collection RC0001 already paid 250.00 on this bill - the bill cannot be left owing less than that. Correct the collection first."],
            await PosBooks.BillChangeProblemsAsync(db, new SaleBill { Id = credit.Id, CustomerId = shop.Customer.Id, TotalAmount = 400m, AmountReceived = 200m }));

        db.SupplierPayments.Add(new PosSupplierPayment { DocumentDate = Shop.Today, SupplierId = shop.Supplier.Id, Amount = 3000m, SerialNumber = "SP0001" });
        await db.SaveChangesAsync();
        // The supplier row shows 3150 billed and 3000 paid.
        Assert.Equal(new PosPartyBalance(shop.Supplier.Id, "Grain Traders", "0431-2345678", 3150m, 3000m), Assert.Single(await PosBooks.SupplierBalancesAsync(db)));
    }

    [Fact]
    public async Task A_collection_is_refused_when_it_is_not_money_received_for_one_of_the_customers_open_bills()
    {
        var (shop, credit) = await TradedAsync();
        await using var db = shop.Open();
        var other = await db.AddAndNumberAsync(new PosCustomer { Name = "Walk-in" }, PointOfSaleSerials.CustomerKey, PointOfSaleSerials.CustomerPrefix);
        PosCollection For(int customer, int? bill, decimal amount, PaymentMode mode = PaymentMode.Cash) =>
            new() { DocumentDate = Shop.Today, CustomerId = customer, SaleBillId = bill, Amount = amount, PaymentMode = mode };

        // 601 is one more than the 600 still owing on the bill.
        Assert.Equal($"Bill {credit.SerialNumber} has only 600.00 left to pay - the amount cannot be more than that.", Assert.Single(await PosBooks.CollectionProblemsAsync(db, For(shop.Customer.Id, credit.Id, 601m))));
        Assert.StartsWith($"Bill {credit.SerialNumber} is not this customer's bill", Assert.Single(await PosBooks.CollectionProblemsAsync(db, For(other.Id, credit.Id, 10m))));
        Assert.StartsWith("That bill does not exist any more", Assert.Single(await PosBooks.CollectionProblemsAsync(db, For(shop.Customer.Id, 999, 10m))));
        // A collection with no bill must name a real way the money came in; Credit is not one.
        Assert.StartsWith("Pick how the money was received", Assert.Single(await PosBooks.CollectionProblemsAsync(db, For(shop.Customer.Id, null, 10m, PaymentMode.Credit))));
        // A cash collection with no bill is not capped at the customer's balance, so 5000 passes.
        Assert.Empty(await PosBooks.CollectionProblemsAsync(db, For(shop.Customer.Id, null, 5000m)));
    }

    [Fact]
    public async Task A_statement_opens_with_the_balance_before_the_period_and_runs_it_line_by_line()
    {
        var (shop, credit) = await TradedAsync();
        await using var db = shop.Open();
        await CollectAsync(db, new PosCollection { DocumentDate = Shop.Today, CustomerId = shop.Customer.Id, SaleBillId = credit.Id, Amount = 250m, PaymentMode = PaymentMode.Cash });

        var statement = await PosBooks.StatementAsync(db, PosPartyKind.Customer, shop.Customer.Id, Shop.Today.AddDays(-4), Shop.Today);
        // The opening balance is what stood before the period: the credit bill's 800 less its 200
        // at the counter.
        Assert.Equal(600m, statement!.Opening);
        // The cash bill shows as a debit and a matching credit, 1000 then 600; the return brings
        // it to 500 and the collection to 250.
        Assert.Equal([("SB0002", 400m, 0m, 1000m), ("SB0002", 0m, 400m, 600m), ("SR0001", 0m, 100m, 500m), ("RC0001", 0m, 250m, 250m)],
            statement.Lines.Select(l => (l.Number, l.Debit, l.Credit, l.Balance)));
        // 600 opening + 400 debit − 750 credit = 250, which equals the customer's outstanding
        // balance.
        Assert.Equal((Assert.Single(await PosBooks.CustomerBalancesAsync(db)).Outstanding, 1000m - 750m), (statement.Closing, statement.Opening + statement.TotalDebit - statement.TotalCredit));

        var supplier = await PosBooks.StatementAsync(db, PosPartyKind.Supplier, shop.Supplier.Id, Shop.Today.AddDays(-30), Shop.Today);
        // A supplier's statement closes negative: 3150 owed to the supplier shows as −3150.
        Assert.Equal(-3150m, supplier!.Closing);
        // An unknown supplier gives no statement at all rather than an empty one.
        Assert.Null(await PosBooks.StatementAsync(db, PosPartyKind.Supplier, 999, Shop.Today, Shop.Today));
    }

    [Fact]
    public async Task Sales_by_staff_nets_the_returns_of_their_bills_and_earns_the_incentive_on_it()
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        await shop.InwardAsync(db, Shop.Today.AddDays(-10), (shop.Soap, 100m));
        async Task<SaleBill> Sold(int? employee, string name, decimal quantity, int daysAgo = 1)
        {
            var bill = await shop.BillAsync(db, Shop.Today.AddDays(-daysAgo), PaymentMode.Cash, 0m, null, (shop.Soap, quantity));
            (bill.SalesPersonEmployeeId, bill.SalesPerson) = (employee, name);
            await db.SaveChangesAsync();
            return bill;
        }
        var ravi = await Sold(7, "Ravi", 20m);
        await Sold(7, "ravi k", 10m);
        // The padded name with no employee id comes back trimmed as "Guest" in its own row.
        await Sold(null, " Guest ", 2m);
        // Forty days back falls outside the thirty-day range, so this 50 is left out of Ravi's
        // figures.
        await Sold(7, "Ravi", 50m, daysAgo: 40);
        db.SalesReturns.Add(new SalesReturn { DocumentDate = Shop.Today, LocationId = shop.Location.Id, SaleBillId = ravi.Id, SubTotal = 200m, TotalAmount = 236m, SerialNumber = "SR0001" });
        await db.SaveChangesAsync();

        var sales = await PosBooks.SalesByStaffAsync(db, Shop.Today.AddDays(-30), Shop.Today, 2m);
        // Sales are counted before GST: soap at 50 with 18 % in it.
        static decimal Taxable(decimal quantity) => Math.Round(quantity * 50m * 100m / 118m, 2);
        var ravisSales = Taxable(20m) + Taxable(10m);
        // Both bills for employee 7 are grouped under the name "Ravi" although the second is spelt
        // "ravi k"; the return's pre-GST 200, not its 236, is netted.
        Assert.Equal([new StaffSales(7, "Ravi", 2, ravisSales, 200m, 2m), new StaffSales(null, "Guest", 1, Taxable(2m), 0m, 2m)], sales);
        // (1271.19 − 200) × 2 % = 21.4238, rounded to 21.42.
        Assert.Equal(Math.Round((ravisSales - 200m) * 0.02m, 2), sales[0].Incentive);
        // When returns exceed sales, the incentive stays at 0 rather than going negative.
        Assert.Equal(0m, new StaffSales(1, "Ravi", 1, 100m, 150m, 2m).Incentive);
    }

    [Fact]
    public async Task The_dashboard_shows_the_days_sales_what_is_owed_and_what_to_reorder()
    {
        var (shop, _) = await TradedAsync();
        await using var db = shop.Open();
        var rice = await db.Products.SingleAsync(p => p.Id == shop.Rice.Id);
        rice.ReorderLevel = 10m;
        await db.SaveChangesAsync();
        await shop.BillAsync(db, Shop.Today, PaymentMode.Upi, 0m, null, (shop.Rice, 1m));

        // The snapshot is taken at 15:00 on the shop's current day, so the UPI bill made above
        // counts as today's sale.
        var snapshot = await PosSnapshot.BuildAsync(db, Shop.Today.AddHours(15));
        Assert.Equal([("Sales today", "₹ 400", "1 bill(s)"), ("Sales this month", "₹ 1,600", "last month ₹ 0"), ("Owed by customers", "₹ 500", "1 customer(s)"),
            ("Owed to suppliers", "₹ 3,150", "1 supplier(s)"), ("Stock at cost", "₹ 1,800", "1 product(s) in stock")],
            snapshot.Cards.Select(c => (c.Label, c.Value, c.Sub)));
        // Card 2, money owed by customers, carries the warning tone.
        Assert.Equal(SnapshotTone.Warn, snapshot.Cards[2].Tone);
        Assert.Contains(snapshot.ComingUp, n => n.Text == "1 product(s) to re-order - about ₹ 4,200 at cost.");
    }

    [Fact]
    public async Task Every_document_posts_a_balanced_journal_and_its_money_on_top()
    {
        var (shop, credit) = await TradedAsync();
        await using var db = shop.Open();
        await CollectAsync(db, new PosCollection { DocumentDate = Shop.Today, CustomerId = shop.Customer.Id, SaleBillId = credit.Id, Amount = 250m, PaymentMode = PaymentMode.Cash });
        var settings = await PosBooks.SettingsAsync(db);

        var entries = await PosBooks.AllEntriesAsync(db, settings);
        // A credit bill raises the debt alone; a cash bill is settled on top of it.
        Assert.Equal(["inward", "bill", "bill", "bill-receipt", "return", "collection"], entries.Select(e => e.Kind));
        // Only entries without a cash or bank mode are checked for balance, since those that have
        // one carry their money as an amount on top.
        Assert.All(entries.Where(e => e.CashBankMode is null), e => Assert.Equal(e.Lines.Sum(l => l.Debit), e.Lines.Sum(l => l.Credit)));
        var sale = entries[1];
        // 800 / 1.05 = 761.90 taxable, and the 38.10 tax splits into 19.05 under each of the two
        // tax heads.
        Assert.Equal([("1404", 800m, 0m), ("4401", 0m, 761.90m), ("2401", 0m, 19.05m), ("2402", 0m, 19.05m)], sale.Lines.Select(l => (l.HeadCode, l.Debit, l.Credit)));
        Assert.Equal((PaymentMode.Cash, true, 400m), (entries[3].CashBankMode, entries[3].IsReceipt, entries[3].Amount));
        // Asking for the credit bill's entries alone gives the same fingerprints, in the same
        // order, as its entries in the full list.
        Assert.Equal(entries.Where(e => e.SourceId == credit.Id && e.Kind.StartsWith("bill")).Select(e => e.Fingerprint),
            (await PosBooks.EntriesAsync(db, "bill", credit.Id, settings)).Select(e => e.Fingerprint));
        Assert.Equal(["Stock inward", "Sale bill", "Sale bill", "Money received on a bill", "Sales return", "Collection"], entries.Select(e => PosBooks.KindLabel(e.Kind)));
    }
}
