using DevExpress.XtraReports.UI;
using HumanResource.Reports.Development;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// The point-of-sale reports - shift slips, sale bills, picking lists,
/// party statements and the product catalog.
/// </summary>
public static class PosReports
{
    /// <summary>
    /// A shift's slip, its takings worked out from the bills rung against
    /// it - and, once the shift is closed, the attestation of who handed
    /// the cash over and who accepted it.
    /// </summary>
    public static async Task<XtraReport?> ShiftSlipAsync(
        PointOfSaleDbContext db,
        int id,
        ReportBrand brand)
    {
        var shift = await db.CounterShifts
            .AsNoTracking()
            .Include(s => s.Counter)
            .ThenInclude(c => c!.Location)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (shift is null)
        {
            return null;
        }

        // Only an open shift is recomputed; a closed shift prints the totals stored at the
        // hand-over, so later changes to its bills do not alter a slip that was already signed.
        if (shift.Status == ShiftStatus.Open)
        {
            // A shift still running: the slip shows what has been taken so
            // far, worked out afresh from its bills.

            var totals = await CounterShifts.TotalsAsync(db, shift);

            // These values are set on an untracked copy, so they reach the printed slip but are
            // never saved.
            shift.BillCount = totals.Bills;
            shift.SalesTotal = totals.Sales;
            shift.CashSales = totals.CashFromBills;
            shift.CardSales = totals.Of(PaymentMode.Card);
            shift.UpiSales = totals.Of(PaymentMode.Upi);
            // Cheque, bank transfer and other modes share one line on the slip.
            shift.OtherSales = totals.Of(PaymentMode.Cheque,
                PaymentMode.BankTransfer, PaymentMode.DemandDraft);
            shift.CreditSales = totals.Of(PaymentMode.Credit);
            shift.CashCollections = totals.CashCollections;
            shift.CashRefunds = totals.CashRefunds;
            shift.ExpectedCash = totals.ExpectedCash;
        }

        return ShiftSlip(shift, brand);
    }

    /// <summary>
    /// The hand-over slip - what the drawer should hold, what was counted,
    /// the gap, and the signatures.
    /// </summary>
    /// <remarks>
    /// Composed from the <b>shift</b> rather than looked up again, so that a
    /// shift that is still open prints too - with its takings so far.
    /// </remarks>
    public static XtraReport ShiftSlip(CounterShift shift, ReportBrand brand)
    {
        string Money(decimal amount) => amount.ToString("N2");

        bool open = shift.Status == ShiftStatus.Open;

        List<SlipRow> rows =
        [
            new("Opening cash", Money(shift.OpeningCash)),
            new($"Sales - {shift.BillCount} bill(s)", Money(shift.SalesTotal)),
            new("    Cash taken", Money(shift.CashSales)),
            new("    UPI", Money(shift.UpiSales)),
            new("    Card", Money(shift.CardSales)),
            new("    Cheque / DD / bank transfer", Money(shift.OtherSales)),
            new("    Credit", Money(shift.CreditSales)),
            new("Cash collected on credit bills", Money(shift.CashCollections)),
            new("Cash refunded on returns", Money(-shift.CashRefunds)),
            new("The drawer should hold", Money(shift.ExpectedCash))
        ];

        // An open shift has no count yet, so the counted cash and the short or excess rows appear
        // only once it is closed.
        if (!open)
        {
            rows.Add(new("Cash counted", Money(shift.CountedCash)));
            // A negative difference is a shortfall and a positive one an excess; the amount is
            // shown without its sign because the label already carries it.
            rows.Add(new(
                shift.Difference < 0 ? "SHORT" : shift.Difference > 0 ? "EXCESS" : "Tallies",
                Money(Math.Abs(shift.Difference))));
        }

        // The cash, note by note - the part the two of them attest to when
        // they count it together at the hand-over.

        var denominations = CounterShifts.ParseCount(shift.CashCount)
            .Where(c => c.Value > 0)
            .OrderByDescending(c => c.Key)
            .Select(c => $"{c.Key:0} x {c.Value} = {c.Key * c.Value:N2}")
            .ToList();

        string signatures = $"Handed over by: {shift.Cashier}{Environment.NewLine}{Environment.NewLine}" +
            $"Signature: ______________________{Environment.NewLine}{Environment.NewLine}" +
            $"Received by: {shift.AcceptedBy ?? shift.HandedTo ?? "______________________"}" +
            $"{Environment.NewLine}{Environment.NewLine}" +
            "Signature: ______________________";

        DevelopmentReportBuilder.Options options = new()
        {
            Organisation = brand.Organisation,
            Tagline = brand.AddressAndContact,
            BrandColor = brand.BrandColor,
            BandPicturePath = brand.BandPicturePath,
            Title = open ? "Counter Shift - takings so far" : "Counter Shift Hand-over Slip",
            Subtitle = $"{shift.SerialNumber} - {shift.Counter?.Name}",
            Fields =
            [
                new("Shift No", shift.SerialNumber!),
                new("Counter", shift.Counter is { } counter
                    ? $"{counter.Name}{(counter.Location is { } l ? $" ({l.Name})" : string.Empty)}"
                    : null),
                new("Cashier", shift.Cashier),
                new("Opened", shift.OpenedAt.ToString("dd-MMM-yyyy HH:mm")),
                new("Handed over", shift.ClosedAt?.ToString("dd-MMM-yyyy HH:mm")),
                new("Handed to", shift.HandedTo is { } h
                    ? $"{h} ({CounterShifts.Label(shift.HandoverRole)})"
                    : null),
                new("Short / excess", open ? "shift still open" : CounterShifts.AcceptanceText(shift)),
                new("Status", CounterShifts.Label(shift.Status))
            ],
            TableHeading = open ? "Takings so far" : "The slip",
            Columns =
            [
                new("What", string.Empty, 4.5f),
                new("Amount", "Amount", 1.5f, Right: true)
            ],
            Rows = rows,
            Sections =
            [
                new("Cash counted, note by note", denominations.Count == 0
                    ? open ? "Counted at the hand-over." : "No count recorded."
                    : string.Join(Environment.NewLine, denominations)),

                new("Signatures", signatures),

                // The remark is what turned a short or excess into an
                // attested shortfall, so it belongs on the slip.
                new("Notes", shift.Notes)
            ],
            DisplayName = $"{shift.SerialNumber}_{shift.Cashier}"
        };

        return DevelopmentReportBuilder.Create(options);
    }

    /// <summary>
    /// A sale bill from the database, by id.
    /// </summary>
    public static async Task<XtraReport?> SaleBillAsync(
        PointOfSaleDbContext db,
        int id,
        ReportBrand brand)
    {
        SaleBill? bill = await db.SaleBills
            .AsNoTracking()
            .Include(b => b.Customer)
            .Include(b => b.Location).ThenInclude(l => l!.Branch) // the GSTIN on the bill is the branch's
            .Include(b => b.Lines).ThenInclude(l => l.Product!)
            .FirstOrDefaultAsync(b => b.Id == id);

        return bill is null ? null
            : SaleBill(bill, brand,
                PosBooks.CollectedOn(bill,
                    await PosBooks.CollectedByBillAsync(db, bill.CustomerId, null)));
    }

    /// <summary>
    /// A sale bill - or a tax invoice when the customer has a GSTIN - with
    /// its lines, its GST summary and how it was paid.
    /// </summary>
    public static XtraReport SaleBill(
        SaleBill bill,
        ReportBrand brand,
        decimal collectedLater = 0)
    {
        // The invoice carries the branch's tax identity - its GSTIN and its
        // detail block - in place of the company-wide one. A bill from the
        // common yard keeps the company's.

        PosBranch? branch = bill.Location is { IsCommonYard: false } location
            ? location.Branch
            : null;

        if (branch is not null)
        {
            // Blank parts are dropped so the joined line never shows doubled separators; a branch
            // without a GSTIN simply has no GSTIN entry.
            string detail = string.Join(" | ",
                new[]
                {
                    branch.AddressText, branch.StateName, branch.Phone,
                    branch.Email, branch.Gstin is { Length: > 0 } g ? "GSTIN " + g : null
                }.Where(s => !string.IsNullOrWhiteSpace(s)));

            // The brand is copied with the branch's details rather than changed, so the caller's
            // brand stays as it was for the next report.
            brand = brand with
            {
                AddressAndContact = detail.Length > 0
                    ? branch.Name + Environment.NewLine + detail
                    : branch.Name + Environment.NewLine + brand.AddressAndContact
            };
        }

        List<BillRow> rows = bill.Lines
            .OrderBy(l => l.SortOrder)
            .Select((l, index) => new BillRow(
                No: (index + 1).ToString(),
                Item: l.Description ?? l.Product?.Name ?? string.Empty,
                Hsn: l.Product?.HsnCode ?? string.Empty,
                Qty: $"{StockLedger.Qty(l.Quantity)} {l.Product?.Unit}",
                Rate: l.Rate.ToString("N2"),
                Disc: l.DiscountPercent == 0 ? string.Empty : l.DiscountPercent.ToString("0.##"),
                Gst: l.GstPercent.ToString("0.##"),
                Amount: l.Amount.ToString("N2")))
            .ToList();

        string tax = bill.InterState
            ? $"IGST {bill.IgstAmount:N2}"
            : $"CGST {bill.CgstAmount:N2}     SGST {bill.SgstAmount:N2}";

        string footer = $"Taxable {bill.SubTotal:N2}     {tax}" +
            (bill.OtherChargesAmount != 0 ? $"     {bill.OtherChargesLabel ?? "Other charges"} {bill.OtherChargesAmount:N2}" : string.Empty) +
            (bill.RoundOff != 0 ? $"     Round off {bill.RoundOff:N2}" : string.Empty) +
            $"     TOTAL {bill.TotalAmount:N2}";

        string payment = $"{PosTotals.Label(bill.PaymentMode)}" +
            (bill.PaymentReference is { Length: > 0 } r ? " (" + r + ")" : string.Empty) +
            $" - received {bill.AmountReceived:N2}" +
            (collectedLater > 0 ? $", collected later {collectedLater:N2}" : string.Empty) +
            (bill.Balance - collectedLater > 0 ? $", balance due {bill.Balance - collectedLater:N2}" : string.Empty);

        string summary = string.Join(Environment.NewLine,
            PosTotals.TaxSummary(bill).Select(t => bill.InterState
                ? $"GST {t.GstPercent:0.##}%: taxable {t.Taxable:N2}, IGST {t.GstPercent:0.##}% {t.Tax:N2}"
                : $"GST {t.GstPercent:0.##}%: taxable {t.Taxable:N2}, CGST {t.GstPercent / 2:0.##}% {Math.Round(t.Tax / 2, 2, MidpointRounding.AwayFromZero):N2}, SGST {t.GstPercent / 2:0.##}% {t.Tax - Math.Round(t.Tax / 2, 2, MidpointRounding.AwayFromZero):N2}"));

        DevelopmentReportBuilder.Options options = new()
        {
            Organisation = brand.Organisation,
            Tagline = brand.AddressAndContact,
            BrandColor = brand.BrandColor,
            BandPicturePath = brand.BandPicturePath,
            Title = string.IsNullOrWhiteSpace(bill.CustomerGstin) ? "Sale Bill" : "Tax Invoice",
            Subtitle = $"{bill.SerialNumber} - {bill.DocumentDate:dd MMM yyyy}",
            Fields =
            [
                new("Bill No", bill.SerialNumber!),
                new("Date", bill.DocumentDate.ToString("dd-MMM-yyyy")),
                new("Customer", bill.PartyName),
                new("Phone", bill.CustomerPhone),
                new("GSTIN", bill.CustomerGstin),
                new("Location", bill.Location?.Name),
                new("Supply", bill.InterState ? "Outside the state (IGST)" : "Within the state (CGST + SGST)"),
                new("Branch", branch?.Display),
                new("Payment", payment),
                new("Sales person", bill.SalesPerson)
            ],
            TableHeading = bill.TaxInclusive ? "Items (rates include GST)" : "Items",
            Columns =
            [
                new("No", "#", 0.4f),
                new("Item", "Item", 4.2f),
                new("Hsn", "HSN", 0.9f),
                new("Qty", "Qty", 1.2f, Right: true),
                new("Rate", "Rate", 1.2f, Right: true),
                new("Disc", "Disc %", 0.8f, Right: true),
                new("Gst", "GST %", 0.8f, Right: true),
                new("Amount", "Amount", 1.4f, Right: true)
            ],
            Rows = rows,
            Footer = footer,
            Sections =
            [
                new("GST summary", summary),
                new("Notes", bill.Notes)
            ],
            DisplayName = $"{bill.SerialNumber}_{bill.PartyName}"
        };

        return DevelopmentReportBuilder.Create(options);
    }

    /// <summary>
    /// An order's picking list, from the database.
    /// </summary>
    public static async Task<XtraReport?> PickingListAsync(
        PointOfSaleDbContext db,
        int orderId,
        ReportBrand brand)
    {
        SalesOrder? order = await db.SalesOrders
            .AsNoTracking()
            .Include(o => o.Customer)
            .Include(o => o.Location)
            .Include(o => o.Lines).ThenInclude(l => l.Product!)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        // An order without a pick number has no picking list yet, so it is treated the same as an
        // order that is not found.
        return order is null || string.IsNullOrEmpty(order.PickNumber)
            ? null
            : PickingList(order, brand);
    }

    /// <summary>
    /// An order's picking list - the runner's work sheet: each line with its
    /// quantity, the packs, the bin to fetch it from and room to tick it off.
    /// </summary>
    public static XtraReport PickingList(SalesOrder order, ReportBrand brand)
    {
        List<PickRow> rows = order.Lines
            .OrderBy(l => l.BinId).ThenBy(l => l.SortOrder)
            .Select((l, index) => new PickRow(
                No: (index + 1).ToString(),
                Code: l.Product?.Code ?? string.Empty,
                Item: l.Description ?? l.Product?.Name ?? string.Empty,
                Qty: $"{StockLedger.Qty(l.Quantity)} {l.Product?.Unit}",
                Pack: PackText(l),
                Bin: l.BinId ?? l.Product?.BinId ?? string.Empty,
                Batch: l.BatchNo ?? string.Empty,
                Picked: "[   ]"))
            .ToList();

        DevelopmentReportBuilder.Options options = new()
        {
            Organisation = brand.Organisation,
            Tagline = brand.AddressAndContact,
            BrandColor = brand.BrandColor,
            BandPicturePath = brand.BandPicturePath,
            Title = "Picking List",
            Subtitle = $"{order.PickNumber} - order {order.SerialNumber}",
            Fields =
            [
                new("Picking list", order.PickNumber!),
                new("Date", order.PickListDate?.ToString("dd-MMM-yyyy")),
                new("Sales order", order.SerialNumber!),
                new("Order date", order.DocumentDate.ToString("dd-MMM-yyyy")),
                new("Customer", order.Customer?.Name),
                new("Location", order.Location?.Name),
                new("Required by", order.RequiredDate?.ToString("dd-MMM-yyyy")),
                new("Customer PO", order.CustomerPoNo)
            ],
            TableHeading = "Fetch these, bin by bin",
            Columns =
            [
                new("No", "#", 0.4f),
                new("Code", "Code", 1.4f),
                new("Item", "Product", 4.0f),
                new("Qty", "Qty", 1.2f, Right: true),
                new("Pack", "Packs", 1.2f),
                new("Bin", "Bin", 1.0f),
                new("Batch", "Batch", 1.0f),
                new("Picked", "Picked", 0.8f)
            ],
            Rows = rows,
            Footer = $"Total items: {StockLedger.Qty(order.Lines.Sum(l => l.Quantity))} on {order.Lines.Count} line(s)",
            Sections =
            [
                new("Notes", order.Notes),
                new("Signatures", "Picked by: ____________________          Checked by: ____________________")
            ],
            DisplayName = $"{order.PickNumber}_{order.Customer?.Name}"
        };

        return DevelopmentReportBuilder.Create(options);
    }

    /// <summary>
    /// The word a download's url carries for a party's kind.
    /// </summary>
    public static string KindWord(PosPartyKind kind) => kind == PosPartyKind.Supplier ? "supplier" : "customer";

    /// <summary>
    /// Parses the word a download's url carries for a party's kind.
    /// </summary>
    public static PosPartyKind? ParseKind(string? word) => word?.Trim().ToLowerInvariant() switch
    {
        "customer" => PosPartyKind.Customer,
        "supplier" => PosPartyKind.Supplier,
        _ => null
    };

    /// <summary>
    /// Parses the yyyymmdd a download's url carries for a period's end.
    /// </summary>
    public static DateTime? ParseDay(string? text) =>
        DateTime.TryParseExact(text, "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var day)
            ? day : null;

    /// <summary>
    /// The url a statement's download carries - the party's kind, its id and
    /// the period.
    /// </summary>
    public static string StatementPrintUrl(PosPartyKind kind, int partyId, DateTime from, DateTime to) =>
        $"/point-of-sale/statements/print/{KindWord(kind)}/{partyId}/{from:yyyyMMdd}/{to:yyyyMMdd}";

    /// <summary>
    /// A customer's or supplier's statement, by id.
    /// </summary>
    public static async Task<XtraReport?> StatementAsync(
        PointOfSaleDbContext db,
        PosPartyKind kind,
        int partyId,
        DateTime from,
        DateTime to,
        ReportBrand brand)
    {
        var statement = await PosBooks.StatementAsync(db, kind, partyId, from, to);
        return statement is null ? null : Statement(statement, brand);
    }

    /// <summary>
    /// A party's bill-by-bill ledger for a period - the statement the shop
    /// hands across the counter or files against the party.
    /// </summary>
    public static XtraReport Statement(PosStatement statement, ReportBrand brand)
    {
        bool customer = statement.Kind == PosPartyKind.Customer;

        // The opening amount is worked out as on the first day, so the
        // opening entry sits on that day.

        List<StatementRow> rows = [];

        // The opening row carries no document, debit or credit, only the balance carried into the
        // period.
        rows.Add(new(
            statement.From.ToString("dd-MMM-yyyy"), string.Empty, "Opening balance",
            string.Empty, string.Empty, statement.Opening.ToString("N2")));

        rows.AddRange(statement.Lines.Select(l => new StatementRow(
            Date: l.Date.ToString("dd-MMM-yyyy"),
            Number: l.Number,
            What: l.What,
            Debit: FormatMoneyOrBlank(l.Debit),
            Credit: FormatMoneyOrBlank(l.Credit),
            Balance: l.Balance.ToString("N2"))));

        DevelopmentReportBuilder.Options options = new()
        {
            Organisation = brand.Organisation,
            Tagline = brand.AddressAndContact,
            BrandColor = brand.BrandColor,
            BandPicturePath = brand.BandPicturePath,
            Title = customer ? "Customer Statement" : "Supplier Statement",
            Subtitle = $"{statement.Party} - {statement.From:dd MMM yyyy} to {statement.To:dd MMM yyyy}",
            Fields =
            [
                new(customer ? "Customer" : "Supplier", statement.Party),
                new("Phone", statement.Phone),
                new("From", statement.From.ToString("dd-MMM-yyyy")),
                new("To", statement.To.ToString("dd-MMM-yyyy")),
                new("Opening balance", statement.Opening.ToString("N2")),
                new(customer ? "Owes at the end" : "Owed at the end", statement.Closing.ToString("N2"))
            ],
            TableHeading = customer
                ? "The account - the balance is what the customer owes"
                : "The account - the balance is what is owed to the supplier",
            Columns =
            [
                new("Date", "Date", 1.3f),
                new("Number", "Document", 1.2f),
                new("What", "What it is", 3.9f),
                new("Debit", "Debit", 1.4f, Right: true),
                new("Credit", "Credit", 1.4f, Right: true),
                new("Balance", "Balance", 1.5f, Right: true)
            ],
            Rows = rows,
            Footer = $"Opening {statement.Opening:N2}     Debit {statement.TotalDebit:N2}     Credit {statement.TotalCredit:N2}     CLOSING BALANCE {statement.Closing:N2}",
            DisplayName = $"Statement_{statement.Party}_{statement.To:yyyyMMdd}"
        };

        return DevelopmentReportBuilder.Create(options);
    }

    private static string PackText(PosLine line)
    {
        Product? product = line.Product;

        // A pack size of one or less, or no pack unit, leaves the column blank; this also keeps
        // the division below from running with a zero pack size.
        if (product is null || product.PackSize <= 1 || string.IsNullOrEmpty(product.PackUnit))
        {
            return string.Empty;
        }

        // Whole packs are floored and the rest is shown as loose units: 27 with a pack size of 12
        // gives "2 box + 3 pcs" when the pack unit is "box" and the unit "pcs".
        decimal packs = Math.Floor(line.Quantity / product.PackSize);
        decimal loose = line.Quantity - (packs * product.PackSize);

        // A quantity smaller than one pack shows nothing, as the Qty column already says it in
        // units.
        return packs == 0 ? string.Empty
            : $"{packs:0} {product.PackUnit}" + (loose > 0 ? " + " + StockLedger.Qty(loose) + " " + product.Unit : string.Empty);
    }

    /// <summary>
    /// A catalog row - the number on the panel, the code the barcode and the
    /// QR are bound to, the name, the detail line and the price.
    /// </summary>
    public sealed record CatalogRow(
        string No,
        string Code,
        string Name,
        string Detail,
        string Price);

    /// <summary>
    /// A bill row as the report's table reads it - column per column, already
    /// the text the eye will read the page for.
    /// </summary>
    public sealed record BillRow(
        string No,
        string Item,
        string Hsn,
        string Qty,
        string Rate,
        string Disc,
        string Gst,
        string Amount);

    /// <summary>
    /// A picking-list row, column by column.
    /// </summary>
    public sealed record PickRow(
        string No,
        string Code,
        string Item,
        string Qty,
        string Pack,
        string Bin,
        string Batch,
        string Picked);

    /// <summary>
    /// A statement row, column by column.
    /// </summary>
    public sealed record StatementRow(
        string Date,
        string Number,
        string What,
        string Debit,
        string Credit,
        string Balance);

    /// <summary>
    /// A row of a shift slip - an amount and what it stands for.
    /// </summary>
    public sealed record SlipRow(string What, string Amount);

    /// <summary>
    /// Every active product, or a category's, as a catalog of barcodes and
    /// QR codes to scan at the counter.
    /// </summary>
    public static async Task<XtraReport?> CatalogAsync(
        PointOfSaleDbContext db,
        ReportBrand brand,
        int? categoryId = null)
    {
        var products = await db.Products
            .AsNoTracking()
            .Include(p => p.Category)
            .Include(p => p.Brand)
            .Where(p => p.IsActive && (categoryId == null || p.CategoryId == categoryId))
            .ToListAsync();

        return Catalog(
            [.. products.OrderBy(p => p.Category?.Name).ThenBy(p => p.Name)],
            brand,
            categoryId is null ? null : products.FirstOrDefault()?.Category?.Name);
    }

    /// <summary>
    /// The products as the report reads them - the number on the panel, the
    /// code the barcode is printed with, and the name, the category, the HSN
    /// and the price the rest of the panel sells the product with.
    /// </summary>
    /// <remarks>
    /// Every product, priced or not - a product without a price is still one
    /// to find.
    /// </remarks>
    public static List<CatalogRow> CatalogRows(IEnumerable<Product> products) =>
        [.. products.Select((p, index) => new CatalogRow(
            No: (index + 1).ToString(),
            Code: p.Code.Trim(),
            Name: p.Name,
            Detail: string.Join(" - ", new[] { p.Category?.Name, p.Brand?.Name, p.HsnCode is { Length: > 0 } h ? "HSN " + h : null }.Where(s => !string.IsNullOrWhiteSpace(s))),
            Price: $"{p.SalePrice:N2} / {p.Unit}"))];

    public static XtraReport Catalog(
        IReadOnlyList<Product> products,
        ReportBrand brand,
        string? category = null)
    {
        XtraReport report = DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options
        {
            Organisation = brand.Organisation,
            Tagline = brand.AddressAndContact,
            BrandColor = brand.BrandColor,
            BandPicturePath = brand.BandPicturePath,
            Title = "Product Catalog",
            Subtitle = (category ?? "All products") + $" - {products.Count} product(s)",
            Footer = "Scan the barcode or the QR code at the counter to add the product to a bill.",
            DisplayName = $"Product-Catalog{(category is null ? string.Empty : "_" + category)}"
        });

        // The builder's detail band is reused for the panel; this expects the builder to always
        // make one, as First throws otherwise.
        DevExpress.XtraReports.UI.DetailBand band = report.Bands.OfType<DevExpress.XtraReports.UI.DetailBand>().First();

        // One panel a product, kept whole on its page.
        band.HeightF = 84f;
        // Keeping the band together stops a panel, and its barcode with it, from splitting across
        // a page.
        band.KeepTogether = true;

        DevExpress.Drawing.DXFont plain = new("Arial", 9f);
        DevExpress.Drawing.DXFont bold = new("Arial", 10f, DevExpress.Drawing.DXFontStyle.Bold);

        // The panel, ruled off from the next by a light line beneath it.
        DevExpress.XtraReports.UI.XRPanel panel = new()
        {
            LocationF = new(0f, 0f),
            SizeF = new(747f, 84f),
            Borders = DevExpress.XtraPrinting.BorderSide.Bottom,
            BorderColor = System.Drawing.Color.FromArgb(200, 200, 200)
        };

        // The number, the name, the code, the detail line and the price.
        panel.Controls.Add(BoundLabel("No", 0, 6, 34, 20, plain));
        panel.Controls.Add(BoundLabel("Name", 34, 6, 280, 22, bold));
        panel.Controls.Add(BoundLabel("Code", 34, 28, 280, 18, plain));
        panel.Controls.Add(BoundLabel("Detail", 34, 46, 280, 18, plain));
        panel.Controls.Add(BoundLabel("Price", 314, 6, 110, 22, bold, DevExpress.XtraPrinting.TextAlignment.MiddleRight));

        // The barcode - Code128, with the code printed beneath the bars.
        DevExpress.XtraReports.UI.XRBarCode barcode = new()
        {
            Name = "catalogBarcode",
            LocationF = new(438, 8),
            SizeF = new(210, 66),
            Symbology = new DevExpress.XtraPrinting.BarCode.Code128Generator(),
            AutoModule = true,
            ShowText = true,
            Borders = DevExpress.XtraPrinting.BorderSide.None,
            Font = new("Arial", 8f),
            TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomCenter,
            Alignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter
        };

        // The barcode text is bound per row at print time, so each panel encodes its own product's
        // code.
        barcode.ExpressionBindings.Add(new(
            "BeforePrint",
            nameof(DevExpress.XtraReports.UI.XRBarCode.Text),
            "[Code]"));

        // The QR code at the panel's end, bound to the same code.
        DevExpress.XtraReports.UI.XRBarCode qr = new()
        {
            Name = "catalogQr",
            LocationF = new(668, 6),
            SizeF = new(72, 72),
            AutoModule = true,
            ShowText = false,
            Borders = DevExpress.XtraPrinting.BorderSide.None,
            Symbology = new DevExpress.XtraPrinting.BarCode.QRCodeGenerator
            {
                ErrorCorrectionLevel = DevExpress.XtraPrinting.BarCode.QRCodeErrorCorrectionLevel.L,
                CompactionMode = DevExpress.XtraPrinting.BarCode.QRCodeCompactionMode.Byte
            },
            Alignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter
        };

        qr.ExpressionBindings.Add(new(
            "BeforePrint",
            nameof(DevExpress.XtraReports.UI.XRBarCode.Text),
            "[Code]"));

        panel.Controls.Add(barcode);
        panel.Controls.Add(qr);
        band.Controls.Add(panel);

        // The data source is set after the layout so the bindings on "[No]", "[Name]" and the
        // other fields resolve against the catalog rows.
        report.DataSource = CatalogRows(products);
        return report;
    }

    internal static string FormatMoney(decimal amount) => amount.ToString("N2");
    internal static string FormatMoneyOrBlank(decimal amount) => amount == 0 ? string.Empty : amount.ToString("N2");

    internal static DevExpress.XtraReports.UI.XRLabel BoundLabel(string field, float x, float y, float w, float h,
        DevExpress.Drawing.DXFont f, DevExpress.XtraPrinting.TextAlignment align = DevExpress.XtraPrinting.TextAlignment.MiddleLeft) =>
        new()
        {
            LocationF = new(x, y),
            SizeF = new(w, h),
            Font = f,
            TextAlignment = align,
            Padding = new(4, 4, 0, 0, 100),
            CanGrow = false,
            WordWrap = true,
            Borders = DevExpress.XtraPrinting.BorderSide.None,
            ExpressionBindings = { new("BeforePrint", "Text", "[" + field + "]") }
        };
}
