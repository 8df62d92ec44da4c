/*
 * Builds a small shop on a new point-of-sale database and posts documents to it the way the
 * screens do, for the stock tests to use. OpenAsync creates the database, saves and numbers one
 * location, two products, a customer and a supplier, and returns them in a Shop. InwardAsync and
 * BillAsync each follow the same steps in order: build the lines, recalculate totals, save and
 * number the document, then post it to the stock ledger. OnHandAsync reads the ledger back for one
 * product at one location.
 */
using Best.Core.Entry;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace PointOfSale.Tests;

/// <summary>A shop on a fresh database: one location, two products, a customer and a supplier.</summary>
public sealed class Shop
{
    /// <summary>
    /// A fixed day for the tests to count back from. Rack days, days left and movement classes then
    /// come out the same on every run.
    /// </summary>
    public static readonly DateTime Today = new(2026, 11, 20);

    public required PosDatabase Database { get; init; }
    public required StockLocation Location { get; init; }
    public required Product Rice { get; init; }
    public required Product Soap { get; init; }
    public required PosCustomer Customer { get; init; }
    public required PosSupplier Supplier { get; init; }

    /// <summary>
    /// Each entity is saved through AddAndNumberAsync with its own series key and prefix. The
    /// context is disposed when this returns, so the entities handed back are detached; tests use
    /// their Ids, or load them again to change them.
    /// </summary>
    public static async Task<Shop> OpenAsync(string? schema = null)
    {
        var database = await PosDatabase.CreateAsync(schema);
        await using var db = database.Open();
        var location = await db.AddAndNumberAsync(new StockLocation { Code = "MAIN", Name = "Main shop", IsDefault = true },
            PointOfSaleSerials.LocationKey, PointOfSaleSerials.LocationPrefix);
        var rice = await db.AddAndNumberAsync(new Product { Code = "RICE5", Name = "Rice 5 kg", GstPercent = 5m, CostPrice = 300m, SalePrice = 400m },
            PointOfSaleSerials.ProductKey, PointOfSaleSerials.ProductPrefix);
        var soap = await db.AddAndNumberAsync(new Product { Code = "SOAP", Name = "Soap", GstPercent = 18m, CostPrice = 20m, SalePrice = 50m },
            PointOfSaleSerials.ProductKey, PointOfSaleSerials.ProductPrefix);
        var customer = await db.AddAndNumberAsync(new PosCustomer { Name = "Ravi Stores", Phone = "98765 43210" },
            PointOfSaleSerials.CustomerKey, PointOfSaleSerials.CustomerPrefix);
        var supplier = await db.AddAndNumberAsync(new PosSupplier { Name = "Grain Traders", Phone = "0431-2345678" },
            PointOfSaleSerials.SupplierKey, PointOfSaleSerials.SupplierPrefix);
        return new Shop { Database = database, Location = location, Rice = rice, Soap = soap, Customer = customer, Supplier = supplier };
    }

    /// <summary>
    /// Each call opens a new context, which the caller must dispose.
    /// </summary>
    public PointOfSaleDbContext Open() => Database.Open();

    /// <summary>Goods in from the supplier, posted to stock as the inward screen does.</summary>
    public async Task<StockInward> InwardAsync(PointOfSaleDbContext db, DateTime date, params (Product Product, decimal Quantity)[] lines)
    {
        var inward = new StockInward { DocumentDate = date, LocationId = Location.Id, SupplierId = Supplier.Id, SupplierBillNo = "GT/1" };
        // Lines are priced at the product's cost price. For rice that is 300, which becomes the
        // unit value on its ledger rows.
        inward.Lines.AddRange(lines.Select(l => new StockInwardLine { ProductId = l.Product.Id, Quantity = l.Quantity, Rate = l.Product.CostPrice, GstPercent = l.Product.GstPercent }));
        PosTotals.Recalculate(inward);
        await db.AddAndNumberAsync(inward, PointOfSaleSerials.StockInwardKey, PointOfSaleSerials.StockInwardPrefix);
        // The supplier's name is passed as the party and shows on the inward ledger row.
        await StockLedger.PostAsync(db, inward, Supplier.Name);
        return inward;
    }

    /// <summary>A bill as the bill screen saves it: totals, payment settled, problems checked, stock posted.</summary>
    public async Task<SaleBill> BillAsync(PointOfSaleDbContext db, DateTime date, PaymentMode mode, decimal received,
        int? customerId, params (Product Product, decimal Quantity)[] lines)
    {
        var bill = new SaleBill { DocumentDate = date, LocationId = Location.Id, CustomerId = customerId, PaymentMode = mode, AmountReceived = received, TaxInclusive = true };
        // Lines are priced at the sale price with the product's GST. TaxInclusive is set, so the
        // rate is read as already including tax.
        bill.Lines.AddRange(lines.Select(l => new SaleBillLine { ProductId = l.Product.Id, Description = l.Product.Name, Quantity = l.Quantity, Rate = l.Product.SalePrice, GstPercent = l.Product.GstPercent }));
        PosTotals.Recalculate(bill);
        PosWorkflow.SettlePayment(bill);
        // The problem and shortage checks run before the bill is saved, while its Id is still
        // unset. The shortage check must come before posting, because posting takes the stock out.
        Assert.Empty(PosWorkflow.BillProblems(bill));
        Assert.Empty(await StockLedger.ShortagesAsync(db, bill.LocationId, StockLedger.Wanted(bill.Lines), StockMovementKind.Sale, bill.Id));
        await db.AddAndNumberAsync(bill, PointOfSaleSerials.SaleBillKey, PointOfSaleSerials.SaleBillPrefix);
        await StockLedger.PostAsync(db, bill);
        return bill;
    }

    /// <summary>
    /// A product with no ledger rows at the location is missing from the map and counts as 0.
    /// </summary>
    public async Task<decimal> OnHandAsync(PointOfSaleDbContext db, Product product, int? locationId = null) =>
        (await StockLedger.AtLocationAsync(db, locationId ?? Location.Id)).GetValueOrDefault(product.Id)?.OnHand ?? 0m;
}
