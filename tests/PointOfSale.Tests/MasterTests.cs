/*
 * Tests shop master data on a seeded Shop fixture: numbering through AddAndNumberAsync, linking
 * products to a brand and category, scan lookup of products, and branches, stock locations and the
 * counter a location gets. Shop.OpenAsync prepares the seeded shop, and shop.Open gives a context
 * over it. Changes are saved before the service methods read them back.
 */
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace PointOfSale.Tests;

public class MasterTests
{
    [Fact]
    public async Task Products_carry_their_brand_and_category_and_are_found_by_their_code()
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        // The first brand, category and product take number 0001 in their own series, giving
        // BR0001, CT0001 and P0001.
        var brand = await db.AddAndNumberAsync(new Brand { Code = "B01", Name = "Acme" }, PointOfSaleSerials.BrandKey, PointOfSaleSerials.BrandPrefix);
        var category = await db.AddAndNumberAsync(new ProductCategory { Name = "Groceries" }, PointOfSaleSerials.CategoryKey, PointOfSaleSerials.CategoryPrefix);
        var rice = await db.Products.SingleAsync(p => p.Id == shop.Rice.Id);
        rice.BrandIdOrZero = brand.Id;
        rice.CategoryIdOrZero = category.Id;
        (await db.Products.SingleAsync(p => p.Id == shop.Soap.Id)).IsActive = false;
        await db.SaveChangesAsync();

        Assert.Equal(("BR0001", "CT0001", "P0001"), (brand.SerialNumber, category.SerialNumber, shop.Rice.SerialNumber));
        var insight = Assert.Single(await StockInsights.BuildAsync(db, Shop.Today));
        Assert.Equal(("Acme", "Groceries"), (insight.Product.Brand!.Name, insight.Product.Category!.Name));
        var products = await db.Products.ToListAsync();
        // A leading space, a trailing carriage return and lower case still find rice by its code,
        // as a scanner's input might arrive.
        Assert.Equal(shop.Rice.Id, PosScan.Find(products, " rice5\r")!.Id);
        Assert.Null(PosScan.Find(products, "SOAP"));
    }

    [Fact]
    public async Task Branches_number_their_own_bills_and_a_location_gets_its_counter()
    {
        var shop = await Shop.OpenAsync();
        await using var db = shop.Open();
        var branch = await db.AddAndNumberAsync(new PosBranch { Code = "cbe", Name = "Coimbatore", Gstin = "33AABCD1234E1Z5" },
            PointOfSaleSerials.BranchKey, PointOfSaleSerials.BranchPrefix);
        var godown = await db.AddAndNumberAsync(new StockLocation { Code = "CBE", Name = "Coimbatore godown", BranchId = branch.Id },
            PointOfSaleSerials.LocationKey, PointOfSaleSerials.LocationPrefix);
        // A counter coded "CBE" already exists elsewhere and was added without the numbering
        // helper. The new counter therefore gets code "CBE2" and the first serial CN0001.
        db.Counters.Add(new PosCounter { Code = "CBE", Name = "Old till", LocationId = shop.Location.Id, SerialNumber = "CN0099" });
        await db.SaveChangesAsync();

        var counter = await CounterShifts.CounterOfLocationAsync(db, godown.Id, "admin");
        Assert.Equal(("CBE2", "CN0001"), (counter!.Code, counter.SerialNumber));
        // A second call returns the same tracked counter rather than creating another.
        Assert.Same(counter, await CounterShifts.CounterOfLocationAsync(db, godown.Id, "admin"));

        // The branch's own registration, state "33", takes the place of the shop-wide "29" one. A
        // buyer registered in "29" is therefore inter-state.
        var home = PosBranches.HomeOf(godown, [branch], new GstHome("29AABCD1234E1Z5", "29"));
        Assert.Equal("33", home.StateCode);
        Assert.True(PosBranches.IsInterState(home, "29AAACR5055K1Z1", false));
        // Bills at this location use the branch's own number series, key "SaleBill:CBE" with
        // prefix "CBE/SB".
        Assert.Equal(("SaleBill:CBE", "CBE/SB"), PosBranches.Series(PosBranches.BranchOf(godown, [branch]), nameof(SaleBill), "SB"));
    }
}
