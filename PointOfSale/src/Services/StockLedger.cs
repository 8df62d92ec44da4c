using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// Stock is a ledger, not a column. A product's position at a godown is the sum of its movement ledger
/// (<see cref="StockMovement"/>); working the balance out never depends on a counter two saves can overwrite
/// each other on.
/// </summary>
public static class StockLedger
{
    /// <summary>
    /// The stock position for <paramref name="locationId"/> — and, per product, the quantity already promised
    /// away by sales orders against that same stock point but not yet converted into a bill. An order is
    /// not a withdrawal until it is billed, so without this the same unit could be promised to two of them.
    /// </summary>
    /// <param name="context">The database.</param>
    /// <param name="locationId">The stock point to read, or <c>null</c> for the whole business.</param>
    /// <param name="exceptOrderId">
    /// Left out of the reservation — used when that same order is being edited, so it does not reserve stock against itself.
    /// </param>
    public static async Task<List<StockFigure>> FiguresAsync(PointOfSaleDbContext context, int? locationId = null, int? exceptOrderId = null)
    {
        // A null locationId reads every stock point. Each row stays split by location, so one
        // product can appear once per godown.
        var rows = await context.StockMovements.AsNoTracking()
            .Where(m => locationId == null || m.LocationId == locationId)
            .GroupBy(m => new { m.ProductId, m.LocationId })
            .Select(g => new
            {
                ProductId = g.Key.ProductId,
                LocationId = g.Key.LocationId,
                Quantity = g.Sum(m => m.Quantity),
            })
            .ToListAsync();

        // The grouping makes each (product, location) pair unique, so ToDictionary cannot meet a
        // duplicate key.
        Dictionary<(int ProductId, int LocationId), StockFigure> figures = rows.ToDictionary(x => (x.ProductId, x.LocationId), x => new StockFigure(x.ProductId, x.LocationId, x.Quantity, 0m));

        // Only orders in one of these three states hold stock back.
        var reservedRows = await context.SalesOrderLines.AsNoTracking()
            .Where(l => (l.SalesOrder!.Status == SalesOrderStatus.Open || l.SalesOrder.Status == SalesOrderStatus.Picking || l.SalesOrder.Status == SalesOrderStatus.Picked)
                && (locationId == null || l.SalesOrder!.LocationId == locationId)
                && (exceptOrderId == null || l.SalesOrderId != exceptOrderId))
            .GroupBy(l => new { l.ProductId, LocationId = l.SalesOrder!.LocationId })
            .Select(g => new
            {
                ProductId = g.Key.ProductId,
                LocationId = g.Key.LocationId,
                Quantity = g.Sum(l => l.Quantity),
            })
            .ToListAsync();

        foreach (var reserved in reservedRows)
        {
            (int ProductId, int LocationId) key = (reserved.ProductId, reserved.LocationId);
            // Reservations can exist for a product with no movements here. It still gets a figure,
            // with quantity 0, so its held-back stock is not lost.
            StockFigure figure = figures.TryGetValue(key, out StockFigure existing) ? existing with { Reserved = reserved.Quantity } : new StockFigure(reserved.ProductId, reserved.LocationId, 0m, reserved.Quantity);
            figures[key] = figure;
        }

        // The order of the figures is not defined; callers must not rely on it.
        return figures.Values.ToList();
    }

    /// <summary>The balance of every product the given godown has any movement against.</summary>
    public static async Task<Dictionary<int, StockFigure>> AtLocationAsync(PointOfSaleDbContext context, int locationId, int? exceptOrderId = null) =>
        (await FiguresAsync(context, locationId, exceptOrderId)).ToDictionary(f => f.ProductId);

    /// <summary>
    /// What a withdrawal of <paramref name="wanted"/> would leave behind, as plain sentences — one per line with
    /// nothing behind it. Reserved stock counts as held against the same point, exactly as
    /// <see cref="FiguresAsync"/> reports it; an order being re-saved does not reserve against itself, which is
    /// what <paramref name="exceptOrderId"/> is for.
    /// </summary>
    public static async Task<List<string>> ShortagesAsync(PointOfSaleDbContext context, int locationId, IReadOnlyDictionary<int, decimal> wanted, StockMovementKind? kind = null, int sourceId = 0, int? exceptOrderId = null)
    {
        List<string> shortages = [];
        // With nothing wanted there is nothing to check, and the database is not touched.
        if (wanted.Count == 0)
        {
            return shortages;
        }

        Dictionary<int, StockFigure> figures = await AtLocationAsync(context, locationId, exceptOrderId);
        // When the document is being re-saved, its own earlier movements at this point are already
        // inside the balance and must be given back. A sale's rows are negative, so subtracting
        // them adds the units back. For example, with Available at 6 and this bill already posted
        // as -4, the check runs against 10.
        Dictionary<int, decimal> soFar = kind is null || sourceId == 0
            ? []
            : await context.StockMovements.AsNoTracking()
                .Where(m => m.Kind == kind && m.SourceId == sourceId && m.LocationId == locationId)
                .GroupBy(m => m.ProductId)
                .Select(g => new { Key = g.Key, Quantity = g.Sum(m => m.Quantity) })
                .ToDictionaryAsync(x => x.Key, x => x.Quantity);
        // The ids are copied into a list so the Contains filter can be translated into SQL.
        List<int> ids = [.. wanted.Keys];
        // Products are loaded only to name them in messages. A wanted id with no product still
        // gets checked.
        Dictionary<int, Product> products = await context.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

        foreach ((int productId, decimal quantity) in wanted)
        {
            // Zero or negative wanted quantities are never reported as short.
            if (quantity <= 0m)
            {
                continue;
            }

            // A product with no figure at this point counts as having nothing available.
            decimal available = (figures.TryGetValue(productId, out StockFigure? figure) ? figure.Available : 0m) - (soFar.TryGetValue(productId, out decimal existing) ? existing : 0m);
            if (quantity <= available)
            {
                continue;
            }

            Product? product = products.GetValueOrDefault(productId);
            // Available can go below zero once reservations exceed the balance, so the message
            // floors it at 0. A product missing from the table is named generically.
            shortages.Add($"{product?.Display ?? "A product"}: {Qty(quantity)} wanted, only {Qty(Math.Max(0m, available))} {product?.Unit} available.");
        }
        return shortages;
    }

    /// <summary>A quantity with the fractions trimmed off a whole number, the way stock is read elsewhere.</summary>
    public static string Qty(decimal quantity) => quantity.ToString("0.###");

    /// <summary>The quantities a set of lines wants, by product — lines without a product left out.</summary>
    public static Dictionary<int, decimal> Wanted(IEnumerable<PosLine> lines) =>
        lines.Where(l => l.ProductId > 0).GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

    /// <summary>Records a bill going out — one negative ledger row per line, always.</summary>
    public static Task PostAsync(PointOfSaleDbContext context, SaleBill bill) => RewriteAsync(context, [StockMovementKind.Sale], bill,
        bill.Lines.Select(l => Row(l, bill.LocationId, -l.Quantity, StockMovementKind.Sale)), bill.PartyName);

    /// <summary>Records a sales return coming back in — one positive ledger row per line, back to the godown it left.</summary>
    public static Task PostAsync(PointOfSaleDbContext context, SalesReturn back) => RewriteAsync(context, [StockMovementKind.SalesReturn], back,
        back.Lines.Select(l => Row(l, back.LocationId, l.Quantity, StockMovementKind.SalesReturn)), back.PartyName);

    /// <summary>Records a purchase inward — one positive ledger row per line, always.</summary>
    public static Task PostAsync(PointOfSaleDbContext context, StockInward inward, string supplierName) => RewriteAsync(context, [StockMovementKind.Inward], inward,
        inward.Lines.Select(l => Row(l, inward.LocationId, l.Quantity, StockMovementKind.Inward)), supplierName);

    /// <summary>Records a purchase return going back out — one negative ledger row per line, off the godown it left from.</summary>
    public static Task PostAsync(PointOfSaleDbContext context, SupplierReturn back, string supplierName) => RewriteAsync(context, [StockMovementKind.SupplierReturn], back,
        back.Lines.Select(l => Row(l, back.LocationId, -l.Quantity, StockMovementKind.SupplierReturn)), supplierName);

    /// <summary>Records an adjustment — one signed ledger row per line, a short or a plus.</summary>
    public static Task PostAsync(PointOfSaleDbContext context, StockAdjustment adjustment) => RewriteAsync(context, [StockMovementKind.Adjustment], adjustment,
        adjustment.Lines.Select(l => Row(l, adjustment.LocationId, l.Quantity, StockMovementKind.Adjustment)), PosTotals.Label(adjustment.Reason));

    /// <summary>Records a transfer — −q at the source, +q at the destination, in one go.</summary>
    public static Task PostAsync(PointOfSaleDbContext context, StockTransfer transfer, string fromName, string toName) => RewriteAsync(context,
        [StockMovementKind.TransferOut, StockMovementKind.TransferIn], transfer,
        transfer.Lines.Select(l => Row(l, transfer.LocationId, -l.Quantity, StockMovementKind.TransferOut, party: $"To {toName}"))
            .Concat(transfer.Lines.Select(l => Row(l, transfer.ToLocationId, l.Quantity, StockMovementKind.TransferIn, party: $"From {fromName}"))), null);

    /// <summary>A ledger row for one settled line — the unit cost is the taxable value per unit, exactly as it stood.</summary>
    private static StockMovement Row(PosLine line, int locationId, decimal quantity, StockMovementKind kind, string? party = null) => new()
    {
        ProductId = line.ProductId,
        LocationId = locationId,
        Quantity = quantity,
        Kind = kind,
        Party = party,
        UnitValue = line.Quantity == 0m ? line.Rate : Math.Round(line.TaxableAmount / line.Quantity, 2),
    };

    /// <summary>One document's ledger, rewritten to exactly what it now moves — a line edited away leaves no trace.</summary>
    private static async Task RewriteAsync(PointOfSaleDbContext context, StockMovementKind[] kinds, PosDocument document, IEnumerable<StockMovement> rows, string? party)
    {
        DbSet<StockMovement> set = context.StockMovements;
        // The kind filter matters because SourceId alone does not say which document a row belongs
        // to. A sale and an inward may share an id, and only rows of this document's own kinds are
        // cleared. For a transfer, both the out and the in rows are cleared together.
        List<StockMovement> existing = await set.Where(m => kinds.Contains(m.Kind) && m.SourceId == document.Id).ToListAsync();
        // Every old row is removed and the current lines are added back, so a line that was edited
        // away or moved to another godown leaves no stale movement behind.
        set.RemoveRange(existing);
        // Rows without a product, or with zero quantity, carry no stock and are never written. A
        // document with no such lines therefore ends up with no ledger rows at all.
        foreach (StockMovement movement in rows.Where(r => r.ProductId > 0 && r.Quantity != 0m))
        {
            movement.SourceId = document.Id;
            movement.SourceNumber = document.SerialNumber;
            movement.Date = document.DocumentDate;
            // Transfer rows arrive with their own "To …" / "From …" party, so the document-level
            // party only fills rows that have none.
            movement.Party ??= party;
            set.Add(movement);
        }
        // The removals and the new rows go out in one SaveChangesAsync, so the ledger is never
        // saved with this document half rewritten.
        await context.SaveChangesAsync();
    }
}
