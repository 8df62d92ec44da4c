using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Contracting.Models;

/// <summary>
/// A bill against one <see cref="Project"/>, made up of <see cref="InvoiceLine"/>s, with GST broken
/// down into CGST + SGST (intra-state) or IGST (inter-state).
/// </summary>
public class Invoice : SerialEntity
{
    /// <summary>The project the bill is raised against.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Project field is required.")]
    public int ProjectId { get; set; }
    public Project? Project { get; set; }

    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }

    public DateTime InvoiceDate { get; set; } = DateTime.Today;

    /// <summary>GSTIN of the party being billed - optional.</summary>
    [StringLength(15)]
    public string? CustomerGstin { get; set; }

    /// <summary>
    /// Whether this bill carries GST at all. When it does not, the line items are the final amount:
    /// no CGST/SGST/IGST is added.
    /// </summary>
    public bool IncludesGst { get; set; } = true;

    /// <summary>Work/supply is inter-state - CGST+SGST are replaced by IGST.</summary>
    public bool InterState { get; set; }

    /// <summary>CGST percentage for an intra-state (non inter-state) invoice.</summary>
    [Range(0, 100)]
    public decimal CgstPercent { get; set; } = 9;

    /// <summary>SGST percentage for an intra-state (non inter-state) invoice.</summary>
    [Range(0, 100)]
    public decimal SgstPercent { get; set; } = 9;

    /// <summary>
    /// The line prices already include GST, so
    /// the tax portion is <i>extracted</i> from the lines' total rather than added on top of it.
    /// </summary>
    public bool TaxInclusive { get; set; }

    /// <summary>
    /// The tax amounts have been typed in and must not be recalculated - even when
    /// <see cref="SeveralRates"/> is set. The totals of a handwritten bill rarely match the usual
    /// on-top calculation to the last rupee.
    /// </summary>
    public bool TaxEditedManually { get; set; }

    /// <summary>
    /// Compute the GST at each line's own slab instead of one combined rate (a GST row per
    /// distinct percentage is shown).
    /// </summary>
    public bool SeveralRates { get; set; }

    [Range(0, 100)]
    public decimal IgstPercent { get; set; }

    /// <summary>Whether the printed invoice shows the bank details.</summary>
    public bool ShowBankDetails { get; set; } = true;

    /// <summary>Everything above the tax block.</summary>
    public decimal SubTotal { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }

    /// <summary>Catch-all row above the tax block (stamp duty, cess, ...) - labelled and rounded
    /// into <see cref="TotalAmount"/> along with the tax lines.</summary>
    [StringLength(100)]
    public string? OtherChargesLabel { get; set; }

    [Range(0, 9_999_999_999_999, ErrorMessage = "The other tax / charges cannot be negative.")]
    public decimal OtherChargesAmount { get; set; }

    /// <summary>The amount added to get the bill, <see cref="TotalAmount"/>, to a whole rupee.</summary>
    public decimal RoundOff { get; set; }

    /// <summary>What the customer owes, rounded to the nearest whole rupee (see <see cref="Recalculate"/>).</summary>
    public decimal TotalAmount { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public List<InvoiceLine> Lines { get; set; } = new();

    /// <summary>Receipts taken against this invoice - a partial payment, or several at once.</summary>
    public List<Receipt> Receipts { get; set; } = new();

    /// <summary>Transient - the statement's receipt tickboxes as submitted by the form.</summary>
    [NotMapped]
    public List<int> AdjustedReceiptIds { get; set; } = new();

    /// <summary>Transient - the per-slab GST rows (only filled while <see cref="SeveralRates"/> is set); set by
    /// <see cref="Recalculate"/>, empty otherwise.</summary>
    [NotMapped]
    public List<InvoiceTaxBreakup> TaxBreakup { get; private set; } = new();

    [NotMapped]
    public decimal AmountReceived => Receipts.Sum(r => r.Amount);

    [NotMapped]
    public decimal AmountOutstanding => TotalAmount - AmountReceived;

    [NotMapped]
    public string Display => $"{SerialNumber} - {InvoiceDate:d} - {TotalAmount:N2}";

    /// <summary>Works out the subtotal, the tax amounts and the rounded total from the lines.</summary>
    public void Recalculate()
    {
        // Section headers contribute 0 through Amount.
        decimal linesTotal = Lines.Sum(l => l.Amount);
        // The breakup is reset on every call, so rows from an earlier several-rates calculation
        // never linger.
        TaxBreakup = new();

        // With no GST, the total is the lines plus other charges. The GST percentages are left as
        // they were.
        if (!IncludesGst)
        {
            SubTotal = linesTotal;
            CgstAmount = 0;
            SgstAmount = 0;
            IgstAmount = 0;
            RoundTotal(linesTotal);
            return;
        }

        if (InterState)
        {
            // The intra-state percentages are zeroed on the entity itself, not just for this
            // calculation.
            CgstPercent = 0;
            SgstPercent = 0;
            CgstAmount = 0;
            SgstAmount = 0;
        }
        else
        {
            IgstAmount = 0;
        }

        if (SeveralRates)
        {
            // Several rates turns off tax-inclusive pricing and clears the flat percentages on the
            // entity.
            TaxInclusive = false;
            CgstPercent = SgstPercent = IgstPercent = 0;
            SubTotal = linesTotal;
            TaxBreakup = Lines
                .Where(l => !l.IsSectionHeader)
                .GroupBy(l => l.GstPercent)
                .OrderByDescending(g => g.Key)
                .Select(g =>
                {
                    decimal taxable = g.Sum(l => l.Amount);
                    // Each slab is halved once, so CGST always equals SGST. Rounding here is away
                    // from zero, unlike the single-rate paths. For example, 1000 at 18% gives 90 +
                    // 90 intra-state, or 180 IGST.
                    decimal half = InterState ? 0 : Math.Round(taxable * g.Key / 200, 2, MidpointRounding.AwayFromZero);
                    decimal igst = InterState ? Math.Round(taxable * g.Key / 100, 2, MidpointRounding.AwayFromZero) : 0;
                    return new InvoiceTaxBreakup(g.Key, taxable, half, half, igst);
                })
                .ToList();
            // When the amounts were typed in, the slab rows are still filled for display, but the
            // typed totals are kept.
            if (!TaxEditedManually)
            {
                CgstAmount = TaxBreakup.Sum(b => b.Cgst);
                SgstAmount = TaxBreakup.Sum(b => b.Sgst);
                IgstAmount = TaxBreakup.Sum(b => b.Igst);
            }
            RoundTotal(SubTotal + CgstAmount + SgstAmount + IgstAmount);
            return;
        }

        decimal cgstPercent = CgstPercent;
        decimal sgstPercent = SgstPercent;
        // IgstPercent only counts for an inter-state bill, so a leftover value does not tax an
        // intra-state one.
        decimal igstPercent = InterState ? IgstPercent : 0;

        if (TaxInclusive)
        {
            if (!TaxEditedManually)
            {
                decimal rate = cgstPercent + sgstPercent + igstPercent;
                // Example: lines of 1180 at 9 + 9 give a taxable 1000.00, CGST 90 and SGST 1180 -
                // 1000 - 90 = 90. SGST, or IGST inter-state, takes the remainder, so the parts
                // always sum exactly to the lines total.
                decimal taxable = rate == 0 ? linesTotal : Math.Round(linesTotal * 100 / (100 + rate), 2);
                if (InterState)
                {
                    IgstAmount = rate == 0 ? 0 : linesTotal - taxable;
                }
                else
                {
                    CgstAmount = rate == 0 ? 0 : Math.Round(taxable * cgstPercent / 100, 2);
                    SgstAmount = rate == 0 ? 0 : linesTotal - taxable - CgstAmount;
                }
            }
            // With typed tax amounts, the subtotal is whatever remains of the lines total after
            // them.
            SubTotal = linesTotal - CgstAmount - SgstAmount - IgstAmount;
            RoundTotal(linesTotal);
            return;
        }

        SubTotal = linesTotal;
        if (!TaxEditedManually)
        {
            // Each tax is rounded on its own with banker's rounding, so CGST + SGST can differ by
            // a paisa from one rounding of the combined rate.
            CgstAmount = Math.Round(SubTotal * cgstPercent / 100, 2);
            SgstAmount = Math.Round(SubTotal * sgstPercent / 100, 2);
            IgstAmount = Math.Round(SubTotal * igstPercent / 100, 2);
        }
        RoundTotal(SubTotal + CgstAmount + SgstAmount + IgstAmount);
    }

    /// <summary>
    /// Example: 1234.50 gives a total of 1235 and a RoundOff of 0.50. 1234.49 gives 1234 and a
    /// RoundOff of -0.49.
    /// </summary>
    private void RoundTotal(decimal beforeOtherCharges)
    {
        decimal total = beforeOtherCharges + OtherChargesAmount;
        TotalAmount = Math.Round(total, 0, MidpointRounding.AwayFromZero);
        RoundOff = TotalAmount - total;
    }
}
