/*
 * Builds a demo point-of-sale data set and adds to it later. SeedIfEmptyAsync creates places,
 * codes, the goods in the static Items catalogue and parties, then runs about ten weeks of
 * purchases, transfers and counter bills day by day. While it does, it keeps its own stock figures
 * per product and place, so that no document gives out more than is held. After that come returns,
 * orders at different workflow stages, payments worked out from the books, and a closed counter
 * shift. Every record passes through a local RegisterAsync, which numbers, stamps and saves it at
 * once so that its Id can be used by later documents. SeedCanteenIfMissingAsync adds a canteen
 * location and its goods, and LinkStaffAsync assigns sales people and books two staff purchases;
 * each method uses its own context and returns early when its guard finds existing data.
 */
using Best.Core.Entry;

using Microsoft.EntityFrameworkCore;

using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;
namespace Best.Demo;

/// <summary>Seeds a complete point-of-sale site on a freshly created database.</summary>
/// <remarks>
/// A sales counter with nothing in it is hard to evaluate: every screen would start with
/// an empty list.  This loads a full but credible ten weeks - a shop and its godown, the
/// goods they sell, suppliers who deliver, customers, bills, returns, orders, a page of
/// each of the books and a closed counter shift - so the application can be walked through
/// the way a shop would use it.  It adds nothing once there are products or locations.
/// </remarks>
public static class PointOfSaleDemoSeeder
{
    /// <summary>Loads the site when the point-of-sale database holds no goods and no locations yet.</summary>
    /// <param name="factory">Source of contexts over the point-of-sale database.</param>
    /// <param name="today">
    /// The current day.  Documents run up to it; the counter shift that is closed and
    /// accepted is the one of the day before.
    /// </param>
    /// <param name="user">Person recorded as making the entries.</param>
    /// <returns><c>true</c> when something was loaded.</returns>
    public static async Task<bool> SeedIfEmptyAsync(
        IDbContextFactory<PointOfSaleDbContext> factory, DateTime today, string user)
    {
        // The context belongs to this call only and is disposed in the finally block, whichever
        // way the method leaves.
        var context = await factory.CreateDbContextAsync();

        try
        {
            // Either kind of row is enough to skip seeding, so a database holding only locations,
            // or only products, is left untouched and false is returned.
            if (await context.Products.AnyAsync() || await context.StockLocations.AnyAsync())
                return false;

            // Every document date is derived from this midnight value. The shift query further
            // down matches bills on an exact DocumentDate, so it depends on all bills carrying a
            // date without a time.
            today = today.Date;
            // One UTC timestamp is shared by every record created in this run.
            var now = DateTime.UtcNow;
            // The fixed seed repeats the same random draws on the same runtime, so for a given
            // today the picks, quantities and reference numbers come out the same each time.
            var rng = new Random(2026);

            // Takes the next serial number for the key with the given prefix, stamps the creation
            // fields and saves at once, so the database-generated Id is filled before later
            // documents refer to it. Serial numbers therefore follow the order in which the calls
            // are made.
            async Task<T> RegisterAsync<T>(T entity, string key, string prefix) where T : PosEntity
            {
                entity.SerialNumber = await SerialNumbers.NextAsync(context, key, prefix);
                entity.CreatedUtc = now;
                entity.CreatedBy = user;

                context.Add(entity);
                await context.SaveChangesAsync();

                return entity;
            }

            // ------------------------------------------------------------------------------ places

            var shop = await RegisterAsync(new StockLocation
            {
                Code = "SHOP",
                Name = "Main shop",
                Address = "No 12, Demo Towers, Anna Nagar, Chennai",
                IsDefault = true
            }, "PosLocation", "LC");

            // Only the shop is marked IsDefault. LinkStaffAsync later finds the shop through that
            // flag.
            var godown = await RegisterAsync(new StockLocation
            {
                Code = "GDN",
                Name = "Godown",
                Address = "Plot 7, Sample Industrial Estate, Chennai"
            }, "PosLocation", "LC");

            // ------------------------------------------------------------------------------ codes

            var brands = new Dictionary<string, Brand>();

            // These codes are the keys that Items.Brand is looked up by when products are built; a
            // catalogue brand missing here would make that dictionary lookup throw.
            foreach ((string code, string name) in new[]
                {
                    ("DMF", "Demo Foods"),
                    ("SDY", "Sample Dairy"),
                    ("DMB", "Demo Bakers"),
                    ("DMH", "Demo Home"),
                    ("STL", "Sample Tools")
                })
            {
                brands[code] = await RegisterAsync(new Brand { Code = code, Name = name },
                    "PosBrand", "BR");
            }

            // Category names are keyed so that each product can take its category's Id.
            var categories = new Dictionary<string, ProductCategory>();

            // Distinct keeps first-seen order, so the categories are registered as Groceries,
            // Dairy, Bakery, Household and Hardware.
            foreach (string name in Items.Select(i => i.Category).Distinct())
            {
                categories[name] = await RegisterAsync(new ProductCategory { Name = name },
                    "PosCategory", "CT");
            }

            var products = new Dictionary<string, Product>();

            foreach (Item i in Items)
            {
                // Mrp is the sale price plus 8 percent, rounded to a whole number with decimal's
                // default to-even rounding. For example, sugar at 48 gives 51.84, which becomes
                // 52. A product counts as perishable exactly when its catalogue shelf life is
                // above zero.
                products[i.Code] = await RegisterAsync(new Product
                {
                    Code = i.Code,
                    Name = i.Name,
                    BrandId = brands[i.Brand].Id,
                    CategoryId = categories[i.Category].Id,
                    Unit = i.Unit,
                    PackUnit = i.Pack,
                    PackSize = i.PackSize,
                    HsnCode = i.Hsn,
                    GstPercent = i.Gst,
                    CostPrice = i.Cost,
                    SalePrice = i.Sale,
                    Mrp = Math.Round(i.Sale * 1.08m, 0),
                    BinId = i.Bin,
                    ReorderLevel = i.Reorder,
                    IsPerishable = i.ShelfLife > 0,
                    ShelfLifeDays = i.ShelfLife,
                    ClearanceDiscountPercent = i.Clearance
                }, "PosProduct", "P");
            }

            // The list order matters: indexes 0, 1 and 2 are taken below as the wholesaler, the
            // dairy and the bakery.
            var suppliers = new List<PosSupplier>();

            foreach ((string name, string city, string phone, string? gstin) in new[]
                {
                    ("Demo Wholesale Traders", "Chennai", "+91 98765 43261", "33AAAAA1111A1Z5"),
                    ("Sample Dairy Farm", "Chennai", "+91 98765 43262", "33BBBBB2222B1Z4"),
                    ("Demo Bakers", "Chennai", "+91 98765 43263", (string?)null),
                    ("Sample Home Products", "Coimbatore", "+91 98765 43264", "33CCCCC3333C1Z3")
                })
            {
                suppliers.Add(await RegisterAsync(new PosSupplier
                {
                    Name = name,
                    City = city,
                    Phone = phone,
                    Gstin = gstin
                }, "PosSupplier", "PS"));
            }

            // Customer 0 and customer 2 get the picked and the open order, and customer 3 (the
            // inter-state one) gets the order taken today. Counter bills only ever pick among
            // indexes 0 to 2.
            var customers = new List<PosCustomer>();

            foreach ((string name, string city, string phone, string? gstin, bool interState) in new[]
                {
                    ("Demo Mess and Catering", "Chennai", "+91 98765 43271", "33DDDDD4444D1Z2", false),
                    ("Sample Tea Stall", "Chennai", "+91 98765 43272", (string?)null, false),
                    ("Demo Hostel Canteen", "Chennai", "+91 98765 43273", "33EEEEE5555E1Z1", false),
                    ("Sample Stores, Bengaluru", "Bengaluru", "+91 98765 43274", "29FFFFF6666F1Z0", true)
                })
            {
                customers.Add(await RegisterAsync(new PosCustomer
                {
                    Name = name,
                    City = city,
                    Phone = phone,
                    Gstin = gstin,
                    InterState = interState
                }, "PosCustomer", "PC"));
            }

            // ------------------------------------------------------------------------------ opening

            // Running figures per (product, location), kept here so that no document gives
            // out more than the place holds at that moment.
            var stock = new Dictionary<(int ProductId, int LocationId), decimal>();

            // Each group of goods is counted on its own day; slow movers and hardware are
            // kept at the shop, everything else at the godown.
            foreach (var batch in Items.Where(i => i.Opening > 0).GroupBy(i => i.OpenedDaysAgo))
            {
                // Within each batch the godown is counted first and then the shop, and the
                // predicate below sends every item to exactly one of them. Items with PerDay 0 or
                // in Hardware go to the shop; everything else goes to the godown. The default
                // 120-day batch therefore puts the groceries, soap and detergent in the godown,
                // and the mat, hammer and tape in the shop. The clock (200 days ago) and the flask
                // (75 days ago) are counted at the shop on their own days.
                foreach (StockLocation place in new[] { godown, shop })
                {
                    // The two booleans are compared, so an item is kept when "belongs at the shop"
                    // matches "this place is the shop".
                    List<StockAdjustmentLine> lines = batch
                        .Where(i => (i.PerDay == 0 || i.Category == "Hardware") == (place == shop))
                        .Select(OpeningLine)
                        .ToList();

                    // A place with nothing from this batch gets no document; for example, the
                    // 200-day batch has nothing for the godown.
                    if (lines.Count == 0)
                        continue;

                    var count = new StockAdjustment
                    {
                        DocumentDate = today.AddDays(-batch.Key),
                        LocationId = place.Id,
                        Reason = AdjustmentReason.OpeningStock,
                        Notes = "Opening stock counted.",
                        Lines = lines
                    };

                    // Totals are worked out before saving so that they are stored with the
                    // document. Posting to the ledger comes after registering, once the document
                    // has its Id.
                    PosTotals.Recalculate(count);

                    await RegisterAsync(count, "StockAdjustment", "SA");
                    await StockLedger.PostAsync(context, count);

                    // Mirrors the counted quantities into the local figures, finding each product
                    // by the Id on its line.
                    lines.ForEach(l => AddStock(products.Values.First(p => p.Id == l.ProductId), place, l.Quantity));
                }
            }

            // ------------------------------------------------------------------------------ movement

            PosSupplier wholesaler = suppliers[0];
            // Suppliers 1 and 2 are used only for the direct deliveries to the shop in the last
            // weeks.
            PosSupplier dairy = suppliers[1];
            PosSupplier bakery = suppliers[2];

            // Only goods with a daily rate take part in the simulation. The mat, clock and flask
            // stay at their opening quantities.
            List<Item> selling = Items.Where(i => i.PerDay > 0).ToList();

            // Bills pick from this cycle by (ago + n) modulo 6, so cash comes up in half of the
            // positions.
            var modes = new[]
            {
                PaymentMode.Cash, PaymentMode.Cash, PaymentMode.Card,
                PaymentMode.Cash, PaymentMode.Upi, PaymentMode.Card
            };

            // Both are filled inside the loop and used after it: one for the sales return, the
            // other for the supplier return.
            SaleBill? returned = null;
            StockInward? bulk = null;

            // Runs over 76 days, from 75 days back to today inclusive, moving forward in time so
            // that stock builds up before it is sold.
            for (DateTime day = today.AddDays(-75); day <= today; day = day.AddDays(1))
            {
                // Days before today; this runs down from 75 to 0 and drives every schedule below.
                int ago = (today - day).Days;

                // One bulk delivery from the wholesaler goes to the godown; some of it is
                // sent back later.
                if (ago == 42)
                {
                    // The only delivery into the godown during the run. None of the three lines
                    // has a batch number.
                    bulk = await PurchaseAsync(day, wholesaler, godown,
                        ("OIL1L", 120m, null), ("SOAP100", 144m, null), ("DAL1", 60m, null));
                }

                // Once a week the shop is restocked from the godown with about eight days'
                // sales of every line that neither spoils nor is hardware.
                if (ago % 7 == 5)
                {
                    // Runs when ago is 75, 68, 61 and so on down to 5. Eight days of sales are
                    // rounded up: rice at 2.2 a day asks for 17.6, which becomes 18, and tea at
                    // 0.8 asks for 6.4, which becomes 7. SupplyShopAsync then caps each amount at
                    // what the godown holds.
                    await SupplyShopAsync(day, selling
                        .Where(i => i.ShelfLife == 0 && i.Category != "Hardware")
                        .Select(i => (i.Code, Math.Ceiling(i.PerDay * 8)))
                        .ToArray());
                }

                // In the last weeks the dairy delivers every third day and the bakery every
                // other day, straight to the shop.
                if (ago <= 33 && ago % 3 == 0)
                {
                    // Dairy comes when ago is 33, 30, 27 and so on down to 0. Milk comes every
                    // time, curd only when ago is also a multiple of 9 (27, 18, 9, 0), and paneer
                    // only when it is a multiple of 12 (24, 12, 0). Zero quantities are dropped by
                    // PurchaseAsync. Batch numbers carry the day and month.
                    await PurchaseAsync(day, dairy, shop,
                        ("MILK500", 50m, $"M{day:ddMM}"),
                        ("CURD400", ago % 9 == 0 ? 24m : 0m, $"C{day:ddMM}"),
                        ("PANEER200", ago % 12 == 0 ? 4m : 0m, $"P{day:ddMM}"));
                }

                // Bread arrives on odd ago values from 33 down to 1, so on day 33 both the dairy
                // and the bakery deliver.
                if (ago <= 33 && ago % 2 == 1)
                {
                    await PurchaseAsync(day, bakery, shop,
                        ("BREAD", 14m, $"B{day:ddMM}"));
                }

                // The godown and shop movements above still happen on skipped days. Before the
                // last five weeks only every fourth day has sales, for example ago 72 but not 75.
                if (ago > 35 && ago % 4 != 0)
                    continue;

                // Early on a selling day has one bill; lately two, and three every third day.
                int billsToday = ago > 35 ? 1 : 2 + (ago % 3 == 0 ? 1 : 0);

                // Each pass draws its own goods and may end with no bill at all, when the shop
                // holds none of them.
                for (int n = 0; n < billsToday; n++)
                {
                    // Each selling item is included with probability PerDay / 6, capped at 0.95,
                    // so milk at 16 a day is picked 95 percent of the time and rice at 2.2 about
                    // 37 percent. Sugar is left out in the last three days. The quantity is the
                    // day's share scaled by a random factor from 0.6 to just under 1.4: milk over
                    // two bills gives 8 × factor, which rounds to between 5 and 11, and it is
                    // never less than 1. Take(6) keeps the first six in catalogue order and stops
                    // drawing random numbers once it has them.
                    var goods = selling
                        .Where(i => rng.NextDouble() < Math.Min(0.95, (double)i.PerDay / 6)
                            && !(i.Code == "SUGAR1" && ago < 3))
                        .Select(i => (
                            i.Code,
                            Qty: Math.Max(1,
                                Math.Round(i.PerDay / billsToday * (decimal)(0.6 + rng.NextDouble() * 0.8)))
                        ))
                        .Take(6)
                        .ToArray();

                    // Only the first bill of a day whose ago is a multiple of 6 goes to a
                    // registered customer, chosen as customers[ago / 6 % 3]. For example, ago 30
                    // gives index 2, ago 6 gives index 1 and ago 0 gives index 0.
                    PosCustomer? customer = n == 0 && ago % 6 == 0 ? customers[ago / 6 % 3] : null;

                    // A named customer buys on credit when ago is also a multiple of 12 (72, 60,
                    // 48, 36, 24, 12, 0); every other bill takes its mode from the cycle, for
                    // example ago 5 with n 1 gives index 0, cash.
                    SaleBill? bill = await SellAsync(day, customer,
                        customer is not null && ago % 12 == 0 ? PaymentMode.Credit : modes[(ago + n) % modes.Length],
                        goods);

                    // A recent walk-in bill is kept: one of its packs comes back below.
                    if (customer is null && bill is not null && ago > 1 && ago < 6)
                        returned = bill;
                }
            }

            // ------------------------------------------------------------------------------ returns

            if (returned?.Lines.FirstOrDefault() is { } line)
            {
                // Takes back one unit of the first line of the kept bill. Because the loop runs
                // forward in time, that is the latest walk-in bill from two to five days ago.
                // Rate, tax and tax-inclusive pricing are copied from the bill.
                var sales = new SalesReturn
                {
                    DocumentDate = today.AddDays(-1),
                    LocationId = shop.Id,
                    SaleBillId = returned.Id,
                    CustomerName = returned.PartyName,
                    TaxInclusive = returned.TaxInclusive,
                    Reason = "Pack was torn.",
                    RefundMode = PaymentMode.Cash,
                    Lines = new List<SalesReturnLine>(1)
                    {
                        new()
                        {
                            // Product, description, rate and GST percent come from the sold line,
                            // so the refund is priced exactly as the sale was.
                            ProductId = line.ProductId,
                            Description = line.Description,
                            Quantity = 1,
                            Rate = line.Rate,
                            GstPercent = line.GstPercent
                        }
                    }
                };

                // The same order as every document: totals, then numbering and saving, then ledger
                // posting.
                PosTotals.Recalculate(sales);
                await RegisterAsync(sales, "SalesReturn", "SR");
                await StockLedger.PostAsync(context, sales);
            }

            // Two oil pouches at the shop are written off as damaged.
            var storage = new StockAdjustment
            {
                DocumentDate = today.AddDays(-9),
                LocationId = shop.Id,
                Reason = AdjustmentReason.Damage,
                Notes = "Two oil pouches leaked on the shelf.",
                Lines = new List<StockAdjustmentLine>(1)
                {
                    new()
                    {
                        // The write-off is negative and never larger than the shop holds: with 0.5
                        // on hand only 0.5 is written off, and with none the line is zero and
                        // skipped below.
                        ProductId = products["OIL1L"].Id,
                        Description = products["OIL1L"].Name,
                        Quantity = -Math.Min(2m, Local(products["OIL1L"], shop)),
                        Rate = products["OIL1L"].CostPrice
                    }
                }
            };

            // A zero line means the shop had no oil, so no adjustment is registered.
            if (storage.Lines[0].Quantity < 0)
            {
                PosTotals.Recalculate(storage);
                await RegisterAsync(storage, "StockAdjustment", "SA");
                await StockLedger.PostAsync(context, storage);

                // The quantity is already negative, so this lowers the shop's figure.
                AddStock(products["OIL1L"], shop, storage.Lines[0].Quantity);
            }

            // Some soap from the bulk delivery, still in the godown, goes back to the
            // wholesaler.
            if (bulk is not null)
            {
                // At most six whole bars, limited by the godown's holding rounded down: 40 on hand
                // returns 6, 3.7 on hand returns 3, and 0.4 on hand returns nothing.
                decimal hurt = Math.Min(6m, Math.Floor(Local(products["SOAP100"], godown)));

                if (hurt > 0)
                {
                    Product soap = products["SOAP100"];

                    // Linked to the bulk delivery it came from, and it takes that delivery's
                    // InterState flag.
                    var back = new SupplierReturn
                    {
                        DocumentDate = today.AddDays(-3),
                        LocationId = godown.Id,
                        SupplierId = wholesaler.Id,
                        StockInwardId = bulk.Id,
                        InterState = bulk.InterState,
                        Reason = "Wrappers torn in the carton.",
                        Notes = "Sent back with the delivery van.",
                        Lines = new List<SupplierReturnLine>(1)
                        {
                            new()
                            {
                                ProductId = soap.Id,
                                Description = soap.Name,
                                Quantity = hurt,
                                Rate = soap.CostPrice,
                                GstPercent = soap.GstPercent
                            }
                        }
                    };

                    // The ledger posting also receives the wholesaler's name, in the same way
                    // PurchaseAsync passes the supplier's name.
                    PosTotals.Recalculate(back);
                    await RegisterAsync(back, "SupplierReturn", "RS");
                    await StockLedger.PostAsync(context, back, wholesaler.Name);

                    // Keeps the godown figure in step so that later order quantities are capped
                    // correctly.
                    AddStock(soap, godown, -hurt);
                }
            }

            // ------------------------------------------------------------------------------ selling by order

            // One order goes through picking and invoicing, one is still being picked and
            // one has only just been taken.
            var pickedOrder = await TakeOrderAsync(today.AddDays(-8), customers[0], "DMC/118",
                ("RICE25", 6m), ("OIL1L", 24m), ("DAL1", 20m));

            // The workflow steps run in this order: picking list and picking seven days back, then
            // invoicing six days back.
            await PosWorkflow.CreatePickingListAsync(context, pickedOrder.Id, today.AddDays(-7));
            await PosWorkflow.MarkAllPickedAsync(context, pickedOrder.Id, user, today.AddDays(-7));
            await PosWorkflow.InvoiceOrderAsync(context, pickedOrder.Id, user, today.AddDays(-6));

            // This order only gets a picking list and is never marked picked or invoiced.
            var openOrder = await TakeOrderAsync(today.AddDays(-2), customers[2], "DHC/42",
                ("RICE25", 4m), ("SOAP100", 72m), ("TEA250", 20m));

            // Dated yesterday, one day after the order was taken.
            await PosWorkflow.CreatePickingListAsync(context, openOrder.Id, today.AddDays(-1));

            // This order is only taken, and its lines are capped by the godown as it stands after
            // the returns above.
            await TakeOrderAsync(today, customers[3], "SSB/7",
                ("OIL1L", 36m), ("DAL1", 15m));

            // ------------------------------------------------------------------------------ books

            // The customer owing most pays part of it; the suppliers are paid what is owed,
            // the largest only in part.
            var balances = await PosBooks.CustomerBalancesAsync(context);

            // Only customers owing more than 100 qualify, and the one owing most is chosen.
            PosPartyBalance? first = balances.Where(b => b.Outstanding > 100)
                .OrderByDescending(b => b.Outstanding).FirstOrDefault();

            if (first is not null)
            {
                // The first entry from the bill balances decides which bill the payment is set
                // against. When there is none, the payment is not tied to a bill.
                var aged = (await PosBooks.BillBalancesAsync(context, first.PartyId, true)).FirstOrDefault();

                // Half the outstanding amount, rounded to whole with to-even rounding: 3,457 owing
                // gives 1,728.5, which becomes 1,728. When a bill was found, the amount is also
                // capped at that bill's balance.
                decimal part = Math.Round(first.Outstanding / 2, 0);

                await RegisterAsync(new PosCollection
                {
                    DocumentDate = today.AddDays(-2),
                    CustomerId = first.PartyId,
                    SaleBillId = aged?.BillId,
                    Amount = aged is null ? part : Math.Min(part, aged.Balance),
                    PaymentMode = PaymentMode.BankTransfer,
                    PaymentReference = "NEFT 20481",
                    Notes = aged is null ? "Part payment against the credit bills." : $"Payment for bill {aged.Number}."
                }, "PosCollection", "RC");
            }

            // Only suppliers still owed money, largest first, so the part payment goes to the
            // biggest balance.
            List<PosPartyBalance> owed = (await PosBooks.SupplierBalancesAsync(context))
                .Where(b => b.Outstanding > 0).OrderByDescending(b => b.Outstanding).ToList();

            // Payments are dated four, five, six days back and so on, one day earlier per
            // supplier. Bank transfer and cheque alternate, and each reference ends with the loop
            // index.
            for (int n = 0; n < owed.Count; n++)
            {
                // The first supplier gets 60 percent rounded to whole (12,345 owing gives 7,407),
                // and every other supplier is paid in full.
                await RegisterAsync(new PosSupplierPayment
                {
                    DocumentDate = today.AddDays(-4 - n),
                    SupplierId = owed[n].PartyId,
                    Amount = n == 0 ? Math.Round(owed[n].Outstanding * 0.6m, 0) : owed[n].Outstanding,
                    PaymentMode = n % 2 == 0 ? PaymentMode.BankTransfer : PaymentMode.Cheque,
                    PaymentReference = n % 2 == 0 ? $"NEFT 3117{n}" : $"CHQ 00045{n}",
                    Notes = n == 0 ? "Part payment." : null
                }, "PosSupplierPayment", "SP");
            }

            // ------------------------------------------------------------------------------ counter

            var counters = new List<PosCounter>();

            // Two counters at the shop, coded C1 and C2; only the first gets a shift.
            for (int i = 1; i <= 2; i++)
            {
                counters.Add(await RegisterAsync(new PosCounter
                {
                    Code = $"C{i}",
                    Name = $"Counter {i}",
                    LocationId = shop.Id
                }, "PosCounter", "CN"));
            }

            // Everything after the first at sign in the user name, or null when there is none.
            // Account then gives the seeded logins the same domain.
            string? domain = user.Contains('@') ? user[(user.IndexOf('@') + 1)..] : null;

            // Yesterday's counter bills belong to a shift on the first counter that opened at
            // 9:00, closed at 21:00 and was accepted by the admin ten minutes later.
            DateTime shiftDay = today.AddDays(-1);

            // The shift is created open with 2,000 in opening cash, and is closed and accepted
            // further down.
            CounterShift shift = await RegisterAsync(new CounterShift
            {
                CounterId = counters[0].Id,
                Cashier = Account("cashier"),
                OpenedAt = shiftDay.AddHours(9),
                OpeningCash = 2000m,
                Status = ShiftStatus.Open,
                Notes = "Two 10s short of change at noon - taken from Counter 2."
            }, "CounterShift", "SH");

            // Yesterday's bills that did not come from a sales order count as counter bills. This
            // relies on document dates having no time part.
            List<SaleBill> bills = await context.SaleBills
                .Where(b => b.DocumentDate == shiftDay && b.SalesOrderId == null)
                .ToListAsync();

            // The bills are tracked by the context, so this link is stored by the save further
            // down.
            bills.ForEach(b => b.CounterShiftId = shift.Id);

            // No returns or collections are passed, so the expected cash is worked out from the
            // opening cash and these bills alone.
            ShiftTotals totals = CounterShifts.Totals(
                shift.OpeningCash, bills, Array.Empty<SalesReturn>(), Array.Empty<PosCollection>());

            // The cash handed over, a little short of what was expected, broken into notes
            // and coins.
            decimal counted = Math.Max(0, Math.Floor(totals.ExpectedCash) - 20m);

            // Maps each denomination to the number of pieces counted. Denominations that do not
            // fit into what is left are left out.
            var remaining = new Dictionary<decimal, int>();

            // Goes through the denominations in the order CounterShifts.Denominations lists them,
            // taking as many whole pieces of each as fit and carrying the remainder on.
            foreach (decimal value in CounterShifts.Denominations)
            {
                // The cast truncates, so 5,417 counted against a value of 500 takes 10 pieces and
                // leaves 417.
                int pieces = (int)(counted / value);

                if (pieces <= 0)
                    continue;

                remaining[value] = pieces;
                counted -= pieces * value;
            }

            // The handover is set before Close is called.
            shift.HandoverRole = HandoverRole.Manager;
            shift.HandedTo = Account("admin");

            // Close comes before Accept: the shift closes at 21:00 and the admin accepts it ten
            // minutes later.
            CounterShifts.Close(shift, totals, remaining, shiftDay.AddHours(21));
            CounterShifts.Accept(shift, Account("admin"), shiftDay.AddHours(21).AddMinutes(10));

            // Stores the closed shift and the bills' links to it.
            await context.SaveChangesAsync();

            // Settings are changed only after all documents are in place, switching the site to a
            // single counter.
            PosSettings settings = await PosBooks.SettingsAsync(context);
            settings.CounterMode = CounterMode.SingleCounter;
            await PosBooks.SaveSettingsAsync(context, settings);

            // The local functions below are declared after this return; they can be called from
            // anywhere in the method.
            return true;

            // -------------------------------------------------------------------------- helpers

            decimal Local(Product p, StockLocation l) => stock.GetValueOrDefault((p.Id, l.Id));

            // Reads through Local, so a (product, place) pair seen for the first time starts at
            // zero.
            void AddStock(Product p, StockLocation l, decimal quantity)
                => stock[(p.Id, l.Id)] = Local(p, l) + quantity;

            // Builds one opening-count line per item at its catalogue cost price.
            StockAdjustmentLine OpeningLine(Item i)
            {
                var line = new StockAdjustmentLine
                {
                    ProductId = products[i.Code].Id,
                    Description = i.Name,
                    Quantity = i.Opening,
                    Rate = i.Cost
                };

                return line;
            }

            // Receives goods from a supplier at a place; perishables get an expiry date from
            // their shelf life.
            async Task<StockInward> PurchaseAsync(
                DateTime date, PosSupplier supplier, StockLocation place,
                params (string Code, decimal Qty, string? Batch)[] goods)
            {
                // The supplier bill number is the first three letters of the supplier's name in
                // capitals and a random four-digit number. The name must have at least three
                // characters.
                var inward = new StockInward
                {
                    DocumentDate = date,
                    LocationId = place.Id,
                    SupplierId = supplier.Id,
                    InterState = supplier.InterState,
                    SupplierBillNo = $"{supplier.Name[..3].ToUpperInvariant()}/{rng.Next(1000, 9999)}",
                    SupplierBillDate = date,
                    Lines = goods
                        .Where(g => g.Qty > 0)
                        .Select(g =>
                        {
                            // Looked up by code, so a code missing from the catalogue throws here.
                            Product p = products[g.Code];

                            // Perishable goods expire their shelf life in days after delivery;
                            // milk, with 4 days, delivered on day d expires on d + 4.
                            return new StockInwardLine
                            {
                                ProductId = p.Id,
                                Description = p.Name,
                                Quantity = g.Qty,
                                Rate = p.CostPrice,
                                GstPercent = p.GstPercent,
                                BatchNo = g.Batch,
                                ExpiryDate = p.IsPerishable ? date.AddDays(p.ShelfLifeDays) : null
                            };
                        })
                        .ToList()
                };

                // Totals are calculated, then the document is saved and numbered, then posted with
                // the supplier's name.
                PosTotals.Recalculate(inward);
                await RegisterAsync(inward, "StockInward", "GR");
                await StockLedger.PostAsync(context, inward, supplier.Name);

                // Adds every requested entry, including the zero-quantity ones dropped from the
                // document, which leave the figure unchanged.
                foreach ((string code, decimal quantity, _) in goods)
                    AddStock(products[code], place, quantity);

                return inward;
            }

            // Moves goods from the godown to the shop, no more than the godown holds.
            async Task SupplyShopAsync(DateTime date, params (string Code, decimal Qty)[] goods)
            {
                // Each amount is capped at the godown's holding: asking for 18 bags of rice when
                // the godown holds 10 moves 10. Items with nothing to move are dropped.
                var moved = goods
                    .Select(g => (g.Code, Qty: Math.Min(g.Qty, Local(products[g.Code], godown))))
                    .Where(g => g.Qty > 0)
                    .ToList();

                // When the godown has none of the goods, no transfer document is made.
                if (moved.Count == 0)
                    return;

                // LocationId is the place the goods leave, and ToLocationId is where they arrive.
                var transfer = new StockTransfer
                {
                    DocumentDate = date,
                    LocationId = godown.Id,
                    ToLocationId = shop.Id,
                    VehicleNo = "TN 01 AB 1234",
                    Lines = moved.Select(g => new StockTransferLine
                    {
                        ProductId = products[g.Code].Id,
                        Description = products[g.Code].Name,
                        Quantity = g.Qty,
                        Rate = products[g.Code].CostPrice
                    }).ToList()
                };

                // The ledger posting is given both place names.
                PosTotals.Recalculate(transfer);
                await RegisterAsync(transfer, "StockTransfer", "ST");
                await StockLedger.PostAsync(context, transfer, godown.Name, shop.Name);

                // Both sides change by the same amount, so the total across the two places stays
                // the same.
                foreach ((string code, decimal qty) in moved)
                {
                    AddStock(products[code], godown, -qty);
                    AddStock(products[code], shop, qty);
                }
            }

            // Returns null when the shop holds none of the requested goods.
            async Task<SaleBill?> SellAsync(
                DateTime date, PosCustomer? customer, PaymentMode mode,
                params (string Code, decimal Qty)[] goods)
            {
                // Only what the shop actually holds goes over the counter.
                var sold = goods
                    .Select(g => (g.Code, Qty: Math.Min(g.Qty, Math.Floor(Local(products[g.Code], shop)))))
                    .Where(g => g.Qty > 0)
                    .ToList();

                // The caller treats null as no bill for that pass.
                if (sold.Count == 0)
                    return null;

                // A walk-in bill has no customer details and is never inter-state. Card and UPI
                // bills get a random six-digit reference, and other modes get none.
                var bill = new SaleBill
                {
                    DocumentDate = date,
                    LocationId = shop.Id,
                    TaxInclusive = true,
                    CustomerId = customer?.Id,
                    CustomerName = customer?.Name,
                    CustomerPhone = customer?.Phone,
                    CustomerGstin = customer?.Gstin,
                    InterState = customer?.InterState ?? false,
                    PaymentMode = mode,
                    PaymentReference = mode is PaymentMode.Upi or PaymentMode.Card
                        ? $"REF{rng.Next(100000, 999999)}" : null,
                    SalesPerson = "Counter",
                    Lines = sold.Select(g =>
                    {
                        // Lines take the product's sale price and its clearance discount percent.
                        Product p = products[g.Code];

                        return new SaleBillLine
                        {
                            ProductId = p.Id,
                            Description = p.Name,
                            Quantity = g.Qty,
                            Rate = p.SalePrice,
                            GstPercent = p.GstPercent,
                            DiscountPercent = p.ClearanceDiscountPercent
                        };
                    }).ToList()
                };

                // Totals come first, then payment settlement based on those totals, both before
                // the bill is saved.
                PosTotals.Recalculate(bill);
                PosWorkflow.SettlePayment(bill);

                // The bill gets its Id and serial number here.
                await RegisterAsync(bill, "SaleBill", "SB");

                // The customer is attached to the bill after it is saved and before it is posted
                // to the ledger.
                bill.Customer = customer;
                await StockLedger.PostAsync(context, bill);

                // Lowers the shop figures by what was actually sold, not by what was asked for.
                foreach ((string code, decimal qty) in sold)
                    AddStock(products[code], shop, -qty);

                return bill;
            }

            // Orders are taken against the godown. The customer's order date is set one day
            // earlier and the required date four days later, and every line gets a 2 percent
            // discount.
            async Task<SalesOrder> TakeOrderAsync(
                DateTime date, PosCustomer customer, string po,
                params (string Code, decimal Qty)[] goods)
            {
                var order = new SalesOrder
                {
                    DocumentDate = date,
                    LocationId = godown.Id,
                    CustomerId = customer.Id,
                    InterState = customer.InterState,
                    CustomerPoNo = po,
                    CustomerPoDate = date.AddDays(-1),
                    RequiredDate = date.AddDays(4),
                    SalesPerson = "K. Meena",
                    Lines = goods
                        .Select(g =>
                        {
                            // Orders do not lower the local stock figures, which is why each line
                            // is capped at a third of the godown's holding.
                            Product p = products[g.Code];

                            return new SalesOrderLine
                            {
                                ProductId = p.Id,
                                Description = p.Name,
                                // Capped at a third of what the godown holds, so the orders
                                // together never run it negative.
                                Quantity = Math.Min(g.Qty, Math.Floor(Local(p, godown) / 3)),
                                Rate = p.SalePrice,
                                GstPercent = p.GstPercent,
                                DiscountPercent = 2m
                            };
                        })
                        .Where(l => l.Quantity > 0)
                        .ToList()
                };

                // Lines whose cap came to zero are already gone, so an order can end up with no
                // lines.
                PosTotals.Recalculate(order);

                return await RegisterAsync(order, "SalesOrder", "SO");
            }

            // Gives a login name the user's own domain, when the user has one.
            string Account(string name) => domain is null ? name : $"{name}@{domain}";
        }
        finally
        {
            // Runs after the return as well, so the context is disposed on success, early exit or
            // failure.
            if (context is not null)
                await context.DisposeAsync();
        }
    }

    /// <summary>Adds a school canteen with its goods and the day's stock, when there is none.</summary>
    public static async Task<bool> SeedCanteenIfMissingAsync(
        IDbContextFactory<PointOfSaleDbContext> factory, DateTime today, string user)
    {
        // Uses its own context, disposed in the finally block.
        var context = await factory.CreateDbContextAsync();

        try
        {
            // The location code alone decides the guard: if the canteen exists, nothing is added
            // and false is returned.
            if (await context.StockLocations.AnyAsync(l => l.Code == CanteenCode))
                return false;

            // Truncated so that the opening count is dated midnight of the day.
            today = today.Date;
            // One creation timestamp is shared by everything this call adds.
            var now = DateTime.UtcNow;

            // Works like the helper in SeedIfEmptyAsync: number, stamp, save right away.
            async Task<T> RegisterAsync<T>(T entity, string key, string prefix) where T : PosEntity
            {
                entity.SerialNumber = await SerialNumbers.NextAsync(context, key, prefix);
                entity.CreatedUtc = now;
                entity.CreatedBy = user;

                context.Add(entity);
                await context.SaveChangesAsync();

                return entity;
            }

            var canteen = await RegisterAsync(new StockLocation
            {
                Code = CanteenCode,
                Name = "School canteen",
                Address = "Ground floor, Main block"
            }, "PosLocation", "LC");

            // Reuses a category named Canteen if one exists, otherwise creates it.
            ProductCategory category = await context.ProductCategories
                .FirstOrDefaultAsync(c => c.Name == "Canteen")
                ?? await RegisterAsync(new ProductCategory { Name = "Canteen" }, "PosCategory", "CT");

            var lines = new List<StockAdjustmentLine>();

            // The whole-number entries convert to decimal. Each tuple gives code, name, unit, GST,
            // cost, sale price and the day's opening quantity.
            var items = new (string Code, string Name, string Unit, decimal Gst, decimal Cost, decimal Sale, decimal Opening)[]
            {
                ("CT-TEA", "Tea", "Cup", 5m, 6, 10, 200),
                ("CT-COF", "Coffee", "Cup", 5m, 8, 15, 150),
                ("CT-SAM", "Samosa", "Pcs", 5m, 7, 12, 60),
                ("CT-PUF", "Veg puff", "Pcs", 5m, 10, 18, 40),
                ("CT-BIS", "Biscuit packet", "Pcs", 18m, 8, 10, 120),
                ("CT-COL", "Cool drink 250 ml", "Btl", 28m, 16, 20, 96),
                ("CT-JOR", "Fresh orange juice", "Glass", 5m, 18, 30, 50),
                ("CT-JWM", "Fresh watermelon juice", "Glass", 5m, 12, 25, 50),
            };

            // A product whose code already exists is skipped, and it gets no opening line either.
            foreach (var (code, name, unit, gst, cost, sale, opening) in items)
            {
                if (await context.Products.AnyAsync(p => p.Code == code))
                    continue;

                // Mrp equals the sale price. The juices (codes starting with CT-J), the samosa and
                // the puff are perishable with a one-day shelf life. Every product uses the same
                // HSN code.
                Product product = await RegisterAsync(new Product
                {
                    Code = code,
                    Name = name,
                    CategoryId = category.Id,
                    Unit = unit,
                    GstPercent = gst,
                    CostPrice = cost,
                    SalePrice = sale,
                    Mrp = sale,
                    HsnCode = "2106",
                    IsPerishable = code.StartsWith("CT-J") || code is "CT-SAM" or "CT-PUF",
                    ShelfLifeDays = code.StartsWith("CT-J") || code is "CT-SAM" or "CT-PUF" ? 1 : 0
                }, "PosProduct", "P");

                // One opening line per newly created product, at cost price.
                lines.Add(new StockAdjustmentLine
                {
                    ProductId = product.Id,
                    Description = name,
                    Quantity = opening,
                    Rate = cost
                });
            }

            // When every product already existed, no stock document is made, but the location has
            // been added and true is still returned.
            if (lines.Count > 0)
            {
                // Dated today, at the canteen.
                var stock = new StockAdjustment
                {
                    DocumentDate = today,
                    LocationId = canteen.Id,
                    Reason = AdjustmentReason.OpeningStock,
                    Notes = "Canteen stock for the day.",
                    Lines = lines
                };

                PosTotals.Recalculate(stock);

                await RegisterAsync(stock, "StockAdjustment", "SA");
                await StockLedger.PostAsync(context, stock);
            }

            // True means at least the canteen location was created.
            return true;
        }
        finally
        {
            // Disposes the context on every way out.
            if (context is not null)
                await context.DisposeAsync();
        }
    }

    /// <summary>
    /// Names staff as the sales people on the point-of-sale bills and orders, once, and books
    /// two staff purchases at the shop.
    /// </summary>
    /// <param name="staff">At least three staff as their employee numbers and names.</param>
    public static async Task LinkStaffAsync(
        IDbContextFactory<PointOfSaleDbContext> factory,
        IReadOnlyList<(int Id, string Name)> staff,
        DateTime today,
        string user)
    {
        // Uses its own context, disposed in the finally block.
        var context = await factory.CreateDbContextAsync();

        try
        {
            // Nothing happens with fewer than three staff, or once any bill already names an
            // employee as sales person, so a second call changes nothing.
            if (staff.Count < 3 || await context.SaleBills.AnyAsync(b => b.SalesPersonEmployeeId != null))
                return;

            // Sales now earn an incentive, and the counter bills go to the first two staff in
            // turn while the bills from orders and the orders go to the third.
            PosSettings settings = await PosBooks.SettingsAsync(context);
            // A flat 1 percent incentive is set before the bills are assigned.
            settings.IncentivePercent = 1m;
            await PosBooks.SaveSettingsAsync(context, settings);

            // Everything tracked so far is detached, so only the bills and orders loaded below are
            // tracked when the next save runs.
            context.ChangeTracker.Clear();

            // Alternates counter bills in Id order between the first two staff: bill 1 goes to
            // staff[0], bill 2 to staff[1], bill 3 to staff[0], and so on. Only counter bills
            // advance the turn.
            int turn = 0;

            foreach (SaleBill bill in await context.SaleBills.OrderBy(b => b.Id).ToListAsync())
            {
                // A bill that came from a sales order always goes to the third staff member.
                var pair = bill.SalesOrderId is null ? staff[turn++ % 2] : staff[2];

                bill.SalesPersonEmployeeId = pair.Id;
                bill.SalesPerson = pair.Name;
            }

            // Every order goes to the third staff member, matching the bills invoiced from orders.
            foreach (SalesOrder order in await context.SalesOrders.ToListAsync())
            {
                order.SalesPersonEmployeeId = staff[2].Id;
                order.SalesPerson = staff[2].Name;
            }

            // One save covers all the reassigned bills and orders.
            await context.SaveChangesAsync();

            // Two staff purchases at the shop, settled by deduction from salary.
            StockLocation? shop = await context.StockLocations.AsNoTracking()
                .FirstOrDefaultAsync(l => l.IsDefault);

            // Without a default location, no purchases are booked, but the assignments above are
            // already saved.
            if (shop is null)
                return;

            // The shop's stock keyed by product Id, read once before both purchases.
            Dictionary<int, StockFigure> stock = await StockLedger.AtLocationAsync(context, shop.Id);

            // The last staff member buys six bars of soap on the 18th of the previous month: the
            // first of this month, back one month, plus 17 days. The second-to-last buys two packs
            // of tea three days ago. With exactly three staff, these are staff[2] and staff[1].
            var purchases = new ((int Id, string Name) Who, DateTime On, string Code, decimal Quantity)[]
            {
                (staff[staff.Count - 1], new DateTime(today.Year, today.Month, 1).AddMonths(-1).AddDays(17), "SOAP100", 6m),
                (staff[staff.Count - 2], today.AddDays(-3), "TEA250", 2m)
            };

            // Each purchase is checked and booked on its own.
            foreach (var (who, on, code, quantity) in purchases)
            {
                Product? p = await context.Products.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Code == code);

                // A purchase is skipped when its product is missing or the shop has less available
                // than is needed; a product with no figure counts as zero.
                if (p is null || (stock.GetValueOrDefault(p.Id)?.Available ?? 0m) < quantity)
                    continue;

                // Paid by salary deduction and tied to the buyer's employee number. The first
                // staff member is the sales person.
                var sale = new SaleBill
                {
                    DocumentDate = on,
                    LocationId = shop.Id,
                    TaxInclusive = true,
                    PaymentMode = PaymentMode.Salary,
                    StaffEmployeeId = who.Id,
                    CustomerName = who.Name,
                    SalesPersonEmployeeId = staff[0].Id,
                    SalesPerson = staff[0].Name,
                    Notes = "Staff purchase - from salary.",
                    CreatedUtc = DateTime.UtcNow,
                    CreatedBy = user
                };

                // Numbered in the same sequence as every other sale bill, since no register helper
                // exists in this method.
                sale.SerialNumber = await SerialNumbers.NextAsync(context, "SaleBill", "SB");

                // One line at the product's sale price with no discount.
                sale.Lines = new List<SaleBillLine>(1)
                {
                    new()
                    {
                        ProductId = p.Id,
                        Description = p.Name,
                        Quantity = quantity,
                        Rate = p.SalePrice,
                        GstPercent = p.GstPercent
                    }
                };

                // Totals first, then settlement, the same order SellAsync uses.
                PosTotals.Recalculate(sale);
                PosWorkflow.SettlePayment(sale);

                // Saved before posting, so the bill has its Id when it reaches the ledger.
                context.SaleBills.Add(sale);
                await context.SaveChangesAsync();

                await StockLedger.PostAsync(context, sale);
            }
        }
        finally
        {
            // Disposes the context on every way out.
            if (context is not null)
                await context.DisposeAsync();
        }
    }

    /// <summary>
    /// The canteen guard looks up this code, so changing it makes the canteen get seeded again.
    /// </summary>
    public const string CanteenCode = "CANTEEN";

    // ------------------------------------------------------------------------------ catalogue

    /// <summary>One line of goods, shared by every shop selling it.</summary>
    sealed record Item(
        string Code, string Name, string Brand, string Category, string Unit,
        string? Pack, decimal PackSize, string Hsn, decimal Gst,
        decimal Cost, decimal Sale, string Bin, decimal Reorder, decimal Opening,
        // Units sold on an ordinary day.
        decimal PerDay, int ShelfLife = 0, int OpenedDaysAgo = 120,
        decimal Clearance = 0m);

    /// <summary>
    /// Positional fields follow the record: code, name, brand, category, unit, pack, pack size,
    /// HSN, GST, cost, sale price, bin, reorder level, opening quantity and daily sales. They may
    /// be followed by shelf life, days since the opening count and clearance percent. For example,
    /// rice costs 1,180, sells for 1,350, reorders at 20, opens at 300 and sells 2.2 a day. Dairy
    /// and bakery start at zero, and the mat, clock and flask sell nothing a day.
    /// </summary>
    static readonly Item[] Items =
    {
        new("RICE25", "Sample Ponni Rice 25 kg", "DMF", "Groceries", "Bag", null, 0m, "1006", 5, 1180, 1350, "A-01", 20, 300, 2.2m),
        new("SUGAR1", "Demo Sugar 1 kg", "DMF", "Groceries", "Pcs", "Bag", 50, "1701", 5, 41, 48, "A-02", 60, 200, 7),
        new("OIL1L", "Sample Sunflower Oil 1 L", "DMF", "Groceries", "Pcs", "Case", 12, "1512", 5, 128, 149, "A-03", 36, 300, 5),
        new("DAL1", "Demo Toor Dal 1 kg", "DMF", "Groceries", "Pcs", "Bag", 30, "0713", 5, 132, 155, "A-04", 30, 220, 1.5m),
        new("TEA250", "Sample Tea 250 g", "DMF", "Groceries", "Pcs", "Case", 40, "0902", 5, 92, 115, "A-05", 20, 120, 0.8m),
        // Dairy - perishable and with no opening stock: the dairy delivers it fresh.
        new("MILK500", "Sample Milk 500 ml", "SDY", "Dairy", "Pcs", "Crate", 20, "0401", 0, 24, 28, "C-01", 40, 0, 16, 4),
        new("CURD400", "Sample Curd 400 g", "SDY", "Dairy", "Pcs", "Crate", 12, "0403", 5, 32, 40, "C-02", 12, 0, 3, 10),
        new("PANEER200", "Sample Paneer 200 g", "SDY", "Dairy", "Pcs", null, 0, "0406", 5, 78, 95, "C-03", 6, 0, 0.6m, 20),
        // Bakery - perishable as well, delivered by the bakery.
        new("BREAD", "Demo Bread 400 g", "DMB", "Bakery", "Pcs", null, 0, "1905", 0, 34, 42, "B-01", 10, 0, 7, 4),
        new("SOAP100", "Demo Bath Soap 100 g", "DMH", "Household", "Pcs", "Case", 72, "3401", 18, 28, 38, "D-01", 48, 280, 3),
        new("DETER1", "Demo Detergent 1 kg", "DMH", "Household", "Pcs", "Bag", 20, "3402", 18, 96, 125, "D-02", 20, 100, 0.9m),
        new("MAT01", "Sample Door Mat", "DMH", "Household", "Pcs", null, 0, "5703", 12, 140, 220, "E-04", 0, 24, 0),
        new("CLOCK01", "Demo Wall Clock", "DMH", "Household", "Pcs", null, 0, "9105", 18, 310, 480, "E-05", 0, 12, 0, 0, 200),
        new("FLASK1", "Sample Steel Flask 1 L", "DMH", "Household", "Pcs", null, 0, "9617", 18, 420, 640, "E-06", 0, 15, 0, 0, 75, 10),
        new("HAMMER", "Sample Claw Hammer", "STL", "Hardware", "Pcs", null, 0, "8205", 18, 165, 240, "F-01", 4, 20, 0.15m),
        new("TAPE5M", "Sample Measuring Tape 5 m", "STL", "Hardware", "Pcs", "Box", 10, "9017", 18, 58, 90, "F-02", 10, 60, 0.3m)
    };
}
