/*
 * Recomputes every derived figure on a GST bill. Each line's gross is rounded to paise and
 * discounted, then split into taxable value and tax: tax is either backed out of a tax-inclusive
 * price or added on top. The document overload runs that line step over each entry of AllLines and
 * renumbers them. It then sums the lines into subtotal, discount and tax, splits the tax into IGST
 * or CGST and SGST, and can round the total to the rupee. TaxSummary only regroups line figures,
 * so it is meaningful only after Recalculate has run. The Label overloads turn enum values into
 * display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PointOfSale.Models;

namespace PointOfSale.Services
{
    /// <summary>
    /// Recomputes the derived figures on a bill so the arithmetic is deterministic.
    /// </summary>
    public static class PosTotals
    {
        /// <summary>Works out a line's taxable value, tax and amount after discount.</summary>
        public static void Recalculate(PosLine line, bool taxInclusive)
        {
            // DiscountOf rounds gross the same way, so its discount figure matches the one taken
            // off here.
            var gross = Math.Round(line.Quantity * line.Rate, 2);
            var afterDiscount = gross - Math.Round(gross * line.DiscountPercent / 100m, 2);
            if (taxInclusive)
            {
                // Example: 118.00 at 18% gives a taxable value of 100.00. Tax is the remainder, so
                // taxable value plus tax equals the discounted amount with no paisa lost.
                line.TaxableAmount = Math.Round(afterDiscount * 100m / (100m + line.GstPercent), 2);
                line.TaxAmount = afterDiscount - line.TaxableAmount;
            }
            else
            {
                line.TaxableAmount = afterDiscount;
                // Tax is rounded per line, so the bill's tax is a sum of rounded line taxes.
                line.TaxAmount = Math.Round(afterDiscount * line.GstPercent / 100m, 2);
            }
            line.Amount = line.TaxableAmount + line.TaxAmount;
        }

        /// <summary>The rupee amount of discount a line carries.</summary>
        public static decimal DiscountOf(PosLine line) =>
            Math.Round(Math.Round(line.Quantity * line.Rate, 2) * line.DiscountPercent / 100m, 2);

        public static void Recalculate(PosDocument document, bool roundToRupee = false)
        {
            var order = 0;
            foreach (var line in document.AllLines)
            {
                Recalculate(line, document.TaxInclusive);
                // Lines are numbered 1, 2, 3 in AllLines order.
                line.SortOrder = ++order;
            }
            document.SubTotal = document.AllLines.Sum(l => l.TaxableAmount);
            document.DiscountAmount = document.AllLines.Sum(DiscountOf);
            var tax = document.AllLines.Sum(l => l.TaxAmount);
            if (document.InterState)
            {
                document.IgstAmount = tax;
                document.SgstAmount = document.CgstAmount = 0m;
            }
            else
            {
                // Example: a tax of 10.05 gives SGST floor(502.5)/100 = 5.02 and CGST 5.03, so the
                // two halves add back to the tax exactly.
                document.SgstAmount = Math.Floor(tax * 50m) / 100m;   // CGST carries the odd paisa
                document.CgstAmount = tax - document.SgstAmount;
                document.IgstAmount = 0m;
            }
            // OtherCharges is added after tax and carries no tax itself.
            var grand = document.SubTotal + tax + document.OtherCharges;
            // Example: a grand total of 1234.50 gives a round-off of +0.50 and a total of 1235. A
            // grand total of 1234.49 gives −0.49.
            document.RoundOff = roundToRupee ? Math.Round(grand, 0, MidpointRounding.AwayFromZero) - grand : 0m;
            document.TotalAmount = grand + document.RoundOff;
        }

        /// <summary>Taxable value and tax, per GST rate.</summary>
        public static IReadOnlyList<(decimal GstPercent, decimal Taxable, decimal Tax)> TaxSummary(PosDocument document) =>
            document.AllLines.GroupBy(l => l.GstPercent).OrderBy(g => g.Key)
                .Select(g => (g.Key, g.Sum(l => l.TaxableAmount), g.Sum(l => l.TaxAmount))).ToList();

        /// <summary>
        /// Modes not listed here show their enum name.
        /// </summary>
        public static string Label(PaymentMode mode) => mode switch
        {
            PaymentMode.Upi => "UPI",
            PaymentMode.DemandDraft => "Demand draft",
            PaymentMode.BankTransfer => "Bank transfer (RTGS / NEFT)",
            PaymentMode.Salary => "From salary (staff)",
            _ => mode.ToString()
        };

        public static string Label(SalesOrderStatus status) => status switch
        {
            SalesOrderStatus.Picking => "Picking",
            SalesOrderStatus.Picked => "All picked",
            _ => status.ToString()
        };

        public static string Label(AdjustmentReason reason) => reason switch
        {
            AdjustmentReason.OpeningStock => "Opening stock",
            AdjustmentReason.CountCorrection => "Count correction",
            AdjustmentReason.ReturnedToSupplier => "Returned to supplier",
            _ => reason.ToString()
        };

        /// <summary>
        /// Any kind not matched above, including undefined values, shows as "Transfer in".
        /// </summary>
        public static string Label(StockMovementKind kind) => kind switch
        {
            StockMovementKind.Inward => "Stock inward",
            StockMovementKind.Sale => "Sale",
            StockMovementKind.SalesReturn => "Sales return",
            StockMovementKind.Adjustment => "Adjustment",
            StockMovementKind.TransferOut => "Transfer out",
            StockMovementKind.SupplierReturn => "Supplier return",
            _ => "Transfer in"
        };
    }
}
