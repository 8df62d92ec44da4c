/*
 * Builds the totals readout from the bound PosDocument on every render pass, reading its stored
 * amounts and the (rate, taxable, tax) tuples from PosTotals.TaxSummary. The summary is filtered
 * to rates that carry tax, and that filtered list decides the layout: two or more rates produce a
 * breakup, exactly one rate is appended to the tax captions instead. InterState switches every tax
 * row between a single IGST form and a CGST/SGST pair. The Total is formatted with the en-IN
 * culture; the other amounts use the current culture's N2 format. ChildContent is placed inside
 * the panel after the Total.
 */
#nullable disable
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// The sidebar totals readout for a POS sale/return: Taxable, Discount given when set, a
/// per-rate breakup when more than one GST rate applies, then CGST+SGST (or a single IGST
/// row when interstate), Other charges and Round off when set, then the bold Total.
/// Bound to the document the screen holds, so it follows every edit without a refresh.
/// </summary>
public class PosTotalsPanel : ComponentBase
{
    /// <summary>
    /// Required and dereferenced unguarded in BuildRenderTree, so a missing document throws during
    /// render.
    /// </summary>
    [Parameter, EditorRequired] public PosDocument Document { get; set; } = default!;

    /// <summary>
    /// The root element's id.
    /// </summary>
    [Parameter] public string Id { get; set; }

    /// <summary>
    /// Caption of the bold Total row.
    /// </summary>
    [Parameter] public string TotalCaption { get; set; } = "Total";

    /// <summary>
    /// Content rendered below the totals, inside the panel.
    /// </summary>
    [Parameter] public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// Drops trailing zeros: 18 gives "18%", 2.5 gives "2.5%".
    /// </summary>
    private static string Pct(decimal rate) => rate.ToString("0.##") + "%";

    /// <summary>
    /// Indian-style grouped rupee amount with two decimals: "₹ 1,234.56".
    /// </summary>
    private static string IndianCurrencyText(decimal amount)
        => "₹ " + amount.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pos-totals");
        // When Id is null Blazor omits the id attribute.
        builder.AddAttribute(2, "id", Id);

        builder.OpenElement(3, "div");
        builder.AddMarkupContent(4, "<span>Taxable</span>");
        builder.OpenElement(5, "span");
        // N2 here follows the current culture, so grouping can differ from the en-IN Total below.
        builder.AddContent(6, Document.SubTotal.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        // Shown for any nonzero discount, negative values included.
        if (Document.DiscountAmount != 0m)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "text-muted");
            builder.AddMarkupContent(9, "<span>Discount given</span>");
            builder.OpenElement(10, "span");
            builder.AddContent(11, Document.DiscountAmount.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Zero-tax rates are dropped, so a bill with 0% and 18% lines counts as one rate; the list
        // is reused below for the captions.
        var rates = PosTotals.TaxSummary(Document).Where(r => r.Item3 != 0m).ToList();
        // The breakup appears only with two or more taxed rates; a single rate is shown in the
        // caption instead.
        if (rates.Count > 1)
        {
            foreach (var (rate, taxable, tax) in rates)
            {
                if (Document.InterState)
                {
                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "small");
                    builder.OpenElement(14, "span");
                    builder.AddContent(15, "IGST " + Pct(rate) + " on " + taxable.ToString("N2"));
                    builder.CloseElement();
                    builder.OpenElement(19, "span");
                    builder.AddContent(20, tax.ToString("N2"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // CGST is rounded half away from zero and SGST takes the remainder, so the two
                    // always add to tax: tax 0.05 gives CGST 0.03, SGST 0.02.
                    var cgst = Math.Round(tax / 2m, 2, MidpointRounding.AwayFromZero);

                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "small");
                    builder.OpenElement(23, "span");
                    // Each half shows half the rate: 18 gives "CGST 9% on 1,000.00".
                    builder.AddContent(24, "CGST " + Pct(rate / 2m) + " on " + taxable.ToString("N2"));
                    builder.CloseElement();
                    builder.OpenElement(28, "span");
                    builder.AddContent(29, cgst.ToString("N2"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(31, "div");
                    builder.AddAttribute(32, "class", "small");
                    builder.OpenElement(33, "span");
                    builder.AddContent(34, "SGST " + Pct(rate / 2m) + " on " + taxable.ToString("N2"));
                    builder.CloseElement();
                    builder.OpenElement(38, "span");
                    builder.AddContent(39, (tax - cgst).ToString("N2"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }

        // The main tax rows use the document's stored IGST/CGST/SGST amounts, not sums of the
        // breakup above.
        if (Document.InterState)
        {
            builder.OpenElement(40, "div");
            builder.OpenElement(41, "span");
            // The rate is appended only for exactly one taxed rate; with none or several the
            // caption is just "IGST".
            builder.AddContent(42, "IGST" + (rates.Count == 1 ? " " + Pct(rates[0].Item1) : string.Empty));
            builder.CloseElement();
            builder.OpenElement(44, "span");
            builder.AddContent(45, Document.IgstAmount.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // One half-rate suffix serves both the CGST and SGST captions, e.g. " 6%" for a single
            // 12% rate.
            var halfRate = rates.Count == 1 ? " " + Pct(rates[0].Item1 / 2m) : string.Empty;

            builder.OpenElement(46, "div");
            builder.OpenElement(47, "span");
            builder.AddContent(48, "CGST" + halfRate);
            builder.CloseElement();
            builder.OpenElement(50, "span");
            builder.AddContent(51, Document.CgstAmount.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(53, "div");
            builder.OpenElement(54, "span");
            builder.AddContent(55, "SGST" + halfRate);
            builder.CloseElement();
            builder.OpenElement(57, "span");
            builder.AddContent(58, Document.SgstAmount.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Document.OtherCharges != 0m)
        {
            // Only a SaleBill with a non-empty OtherChargesLabel overrides the caption; every
            // other document shows "Other charges".
            var label = Document is SaleBill bill && !string.IsNullOrEmpty(bill.OtherChargesLabel)
                ? bill.OtherChargesLabel
                : "Other charges";

            builder.OpenElement(59, "div");
            builder.OpenElement(60, "span");
            builder.AddContent(61, label);
            builder.CloseElement();
            builder.OpenElement(62, "span");
            builder.AddContent(63, Document.OtherCharges.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Shown for any nonzero round-off, positive or negative.
        if (Document.RoundOff != 0m)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "text-muted");
            builder.AddMarkupContent(66, "<span>Round off</span>");
            builder.OpenElement(67, "span");
            builder.AddContent(68, Document.RoundOff.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "pos-totals-total");
        builder.OpenElement(71, "span");
        builder.AddContent(72, TotalCaption);
        builder.CloseElement();
        builder.OpenElement(73, "span");
        // en-IN groups in lakhs: 123456.5 renders as "₹ 1,23,456.50".
        builder.AddContent(74, IndianCurrencyText(Document.TotalAmount));
        builder.CloseElement();
        builder.CloseElement();

        // Rendered inside the root div after the Total; a null fragment adds nothing.
        builder.AddContent(76, ChildContent);
        builder.CloseElement();
    }
}
