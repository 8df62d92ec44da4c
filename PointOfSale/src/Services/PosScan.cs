using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// Turns a scanned barcode or SKU into a sales line - the same job whether the
/// scan lands in the POS billing screen, a sales bill or a quotation. Matching
/// is deliberately forgiving about how the code happens to be printed.
/// </summary>
public static class PosScan
{
    /// <summary>The code as it should be matched: stray control characters dropped and whitespace trimmed.</summary>
    public static string Clean(string code)
        => new string((code ?? string.Empty)
                .Where(c => !char.IsControl(c))
                .ToArray())
            .Trim();

    /// <summary>The active product carrying the scanned code, or null when nothing matches.</summary>
    public static Product? Find(IEnumerable<Product> products, string code)
    {
        // Find cleans the code itself, so it can be called on raw scanner input as well as on a
        // code Apply has already cleaned.
        var wanted = Clean(code);
        // A blank or control-only scan matches nothing instead of matching a product whose code is
        // empty.
        if (wanted.Length == 0)
        {
            return null;
        }

        // Only the stored code is trimmed, and case is ignored, so "ab12 " on the product still
        // matches a scanned "AB12".
        return products.FirstOrDefault(p =>
            p.IsActive && string.Equals(p.Code?.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds the scanned product to the bill - raising the quantity when it is
    /// already a line - and recalculates tax through the one place that owns it.
    /// A product that is not a line yet takes the first vacant line, if any.
    /// </summary>
    public static ScanOutcome Apply<TLine>(
        List<TLine> lines,
        IEnumerable<Product> products,
        string code,
        bool atCost,
        bool taxInclusive)
        where TLine : PosLine, new()
    {
        var wanted = Clean(code);
        if (wanted.Length == 0)
        {
            // An empty scan returns no message, so nothing is reported for a stray keystroke.
            return new ScanOutcome(null, null);
        }

        var product = Find(products, wanted);
        if (product == null)
        {
            return new ScanOutcome(null, $"No product has the code {wanted}.");
        }

        // The product's existing line absorbs a repeat scan, so scanning the same item three times
        // gives one line with quantity 3.
        var line = lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (line != null)
        {
            line.Quantity += 1;
        }
        else
        {
            // A blank line (no product, zero quantity) is reused before the list grows, so the
            // empty row an entry screen shows gets filled first.
            line = lines.FirstOrDefault(l => l.ProductId == 0 && l.Quantity == 0)
                ?? AddLine(lines);
            line.ProductId = product.Id;
            line.Description = product.Name;
            line.Rate = atCost ? product.CostPrice : product.SalePrice;
            line.GstPercent = product.GstPercent;
            // Billing at cost also drops the clearance discount, so the line carries the plain
            // cost price.
            line.DiscountPercent = atCost ? 0 : product.ClearanceDiscountPercent;
            line.BinId = product.BinId;
            line.Quantity = 1;
        }

        // Tax and amounts are recalculated after every scan, both for a new line and for a raised
        // quantity.
        PosTotals.Recalculate(line, taxInclusive);
        return new ScanOutcome(product, $"{product.Code} - {product.Name}: {StockLedger.Qty(line.Quantity)} {product.Unit} on the bill");
    }

    private static TLine AddLine<TLine>(List<TLine> lines) where TLine : PosLine, new()
    {
        var line = new TLine();
        lines.Add(line);
        return line;
    }
}

/// <summary>What a scan did: the matched product, if any, and a note on the result.</summary>
public sealed record ScanOutcome(Product? Product, string? Message);
