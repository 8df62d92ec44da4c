using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Contracting.Models;

/// <summary>
/// A bill or invoice a <see cref="Supplier"/> gave for work or material on a
/// <see cref="Project"/>.
/// </summary>
public class PurchaseBill : SerialEntity
{
    /// <summary>The largest round off either way: only the paise.</summary>
    public const decimal MaxRoundOff = 0.99m;

    /// <summary>
    /// The bill's tax, one row per rate, used when it runs at more than one rate:
    /// those rows' taxable amounts add up to <see cref="BasicAmount"/>. Empty
    /// otherwise - a bill of a single rate carries it on the bill itself.
    /// </summary>
    public List<PurchaseBillTaxLine> TaxLines { get; set; } = [];

    /// <summary>Which project this work was for.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Project field is required.")]
    public int ProjectId { get; set; }

    public Project Project { get; set; } = null!;

	/// <summary>Which supplier sent the bill.</summary>
	[Range(1, int.MaxValue, ErrorMessage = "The Supplier field is required.")]
	public int SupplierId { get; set; }

	public Supplier Supplier { get; set; } = null!;

	/// <summary>
	/// The order the bill is against, when the supplier gave one. Optional.
	/// </summary>
	public int? PurchaseOrderId { get; set; }

	public PurchaseOrder? PurchaseOrder { get; set; }
	public int? StageId { get; set; }
	public ProjectStage? Stage { get; set; }

	/// <summary>
	/// Not stored; a form-friendly view of StageId with 0 in place of null.
	/// </summary>
	[NotMapped]
	public int StageIdOrZero
	{
		get => StageId.GetValueOrDefault();
		// Zero from a pick list stands for no stage and is stored as null.
		set => StageId = value == 0 ? null : value;
	}

	/// <summary>The supplier's own invoice or bill number, kept for matching against their record.</summary>
	[StringLength(50)]
	public string? BillNumber { get; set; }

	/// <summary>When the bill was raised.</summary>
	public DateTime BillDate { get; set; } = DateTime.Today;

	/// <summary>
	/// What the bill is for before any GST is added and before
	/// <see cref="Discount"/> is taken off - the value of the work or material.
	/// </summary>
	[Range(0.01, double.MaxValue, ErrorMessage = "The Amount must be greater than zero.")]
	public decimal BasicAmount { get; set; }

	/// <summary>
	/// A trade discount deducted before tax. It is kept OUT of
	/// <see cref="BasicAmount"/> so that figure stays the gross the work or
	/// material cost, and the discount is its own deduction instead.
	/// </summary>
	[Range(0d, 9999999999999d, ErrorMessage = "The Discount cannot be negative.")]
	public decimal Discount { get; set; }

	/// <summary>
	/// The goods and services tax rate applied, from 0 to 100 - none at all for a
	/// bill from an unregistered supplier.
	/// </summary>
	[Range(0, 100)]
	public decimal CgstRate { get; set; }

	public decimal CgstAmount { get; set; }

	[Range(0, 100)]
	public decimal SgstRate { get; set; }

	public decimal SgstAmount { get; set; }

	[Range(0, 100)]
	public decimal IgstRate { get; set; }

	public decimal IgstAmount { get; set; }

	/// <summary>
	/// True when <see cref="BasicAmount"/> already includes the tax - nothing extra
	/// is added and the tax portions are worked out out of it - false for the usual
	/// case of tax being added on top.
	/// </summary>
	public bool TaxInclusive { get; set; }

	/// <summary>
	/// True once the tax on the bill has been set by hand rather than worked out,
	/// so a later edit of the basic amount does not quietly change a figure the
	/// operator already decided on.
	/// </summary>
	public bool TaxEditedManually { get; set; }

	/// <summary>
	/// What the label on <see cref="OtherChargesAmount"/> should say - "Freight",
	/// "Cartage", "Insurance". May be left blank.
	/// </summary>
	[StringLength(100)]
	public string? OtherChargesLabel { get; set; }

	/// <summary>
	/// A charge on top of tax - goods transport, insurance, cartage and the like -
	/// added to the bill's total. It is NOT part of <see cref="BasicAmount"/>.
	/// </summary>
	[Range(0d, 9999999999999d, ErrorMessage = "The other tax / charges cannot be negative.")]
	public decimal OtherChargesAmount { get; set; }

	/// <summary>
	/// An adjustment to round a bill's figures back to whole rupees - only ever
	/// the paise that pulled a figure off a round amount, nothing bigger - for
	/// example the 25 paise that brought a purchase bill to 17922.75, rounding it
	/// back up to 17923. A signed figure in its own right: negative when the
	/// round off rounds the bill down rather than up, for example the 25 paise
	/// that brought a bill to 17923.25 - rounding it back DOWN to 17923. Records
	/// the rounding explicitly, rather than showing it as a fractional tax or
	/// charge, so the tax rows still divide evenly and a charge is never mistaken
	/// for part of the bill's actual value.
	/// </summary>
	[Range(-0.99, 0.99, ErrorMessage = "Round off is only the paise: from -0.99 to 0.99.")]
	public decimal RoundOff { get; set; }

	/// <summary>
	/// The round off that would bring the bill's total, taken without any round
	/// off, to the nearest whole rupee - so the operator does not have to work it
	/// out by hand.
	/// </summary>
	[NotMapped]
	public decimal SuggestedRoundOff
	{
		get
		{
			// Backs out the current round off first, so the suggestion does not depend on whatever
			// round off was already entered: a bill at 17922.75 suggests +0.25, one at 17923.25
			// suggests -0.25.
			var before = Amount - RoundOff;
			return Math.Round(before, MidpointRounding.AwayFromZero) - before;
		}
	}

	/// <summary>
	/// The bill's total. Worked out from the components by <see cref="Recalculate"/>
	/// rather than typed in, so the figures always agree with one another.
	/// </summary>
	public decimal Amount { get; set; }

	[NotMapped]
	public string Display => $"{SerialNumber} - {BillNumber} - {BillDate:d} - {Amount:N2}";

	/// <summary>
	/// Inclusive bills hold the tax inside the discounted figure, so it is subtracted to get the
	/// value the tax was charged on.
	/// </summary>
	[NotMapped]
	public decimal TaxableAmount => TaxInclusive
		? Math.Max(0, BasicAmount - Discount) - CgstAmount - SgstAmount - IgstAmount
		: Math.Max(0, BasicAmount - Discount);

	/// <summary>True when the bill carries its tax at more than one rate.</summary>
	[NotMapped]
	public bool HasSeveralRates => TaxLines.Count > 0;

	/// <summary>
	/// Works out the tax and the bill's total from what has been entered, rounding
	/// each tax figure to the paisa - the basic amount itself is passed through
	/// unchanged, it is the operator's own entry.
	/// </summary>
	public void Recalculate()
	{
		// Any tax row switches the bill to several-rate working; an empty TaxLines list means the
		// single-rate fields below are used.
		if (HasSeveralRates)
		{
			// Each rate's own parts are worked out from its own taxable amount,
			// and the bill's figures are then nothing but those parts added up -
			// so the rows and the bill cannot drift apart by a paisa.
			foreach (var line in TaxLines.Where(_ => !TaxEditedManually))
				line.Calculate();

			// A discount or several rates, never both.
			TaxInclusive = false;
			// Several rates and a discount are never kept together: the discount is cleared here,
			// so it is not left over from a single-rate entry.
			Discount = 0;
			IgstRate = SgstRate = CgstRate = 0;
			// Basic amount is rebuilt from the rows, so an entry typed into the bill itself is
			// overwritten whenever rows exist.
			BasicAmount = TaxLines.Sum(l => l.TaxableAmount);
			CgstAmount = TaxLines.Sum(l => l.CgstAmount);
			SgstAmount = TaxLines.Sum(l => l.SgstAmount);
			IgstAmount = TaxLines.Sum(l => l.IgstAmount);
			// The bill's total is the per-rate parts added up plus the other charges and round
			// off; no discount term, since it was zeroed above.
			Amount = BasicAmount + CgstAmount + SgstAmount + IgstAmount + OtherChargesAmount + RoundOff;
			return;
		}

		// Discount larger than the basic amount floors the taxable figure at zero rather than
		// letting it go negative.
		var taxable = Math.Max(0, BasicAmount - Discount);

		if (TaxInclusive)
		{
			// With manual tax the amounts are kept as typed and only the total is rebuilt from
			// them.
			if (!TaxEditedManually)
			{
				var combinedRate = CgstRate + SgstRate + IgstRate;
				// Inclusive working backs the tax out of the taxable figure: 1180 at 9% CGST plus
				// 9% SGST gives 1180 × 100 / 118 = 1000.00, with 90.00 of each tax.
				var exclusive = combinedRate == 0
					? taxable
					: Math.Round(taxable * 100 / (100 + combinedRate), 2, MidpointRounding.AwayFromZero);
				CgstAmount = Math.Round(exclusive * CgstRate / 100, 2, MidpointRounding.AwayFromZero);
				SgstAmount = Math.Round(exclusive * SgstRate / 100, 2, MidpointRounding.AwayFromZero);
				IgstAmount = Math.Round(exclusive * IgstRate / 100, 2, MidpointRounding.AwayFromZero);

				// Rounding each part on its own can leave the parts a paisa or so short of or over
				// the taxable figure; that difference goes to one tax so exclusive plus taxes
				// equals taxable exactly.
				var shortfall = taxable - exclusive - CgstAmount - SgstAmount - IgstAmount;
				if (combinedRate > 0 && shortfall != 0)
				{
					// The shortfall goes to IGST when it has a rate, else SGST, else CGST; with a
					// zero combined rate there are no taxes to take it.
					if (IgstRate > 0) IgstAmount += shortfall;
					else if (SgstRate > 0) SgstAmount += shortfall;
					else CgstAmount += shortfall;
				}
			}

			// Inclusive tax is already inside taxable, so only the charges and round off are added
			// on top.
			Amount = taxable + OtherChargesAmount + RoundOff;
		}
		else
		{
			if (!TaxEditedManually)
			{
				CgstAmount = Math.Round(taxable * CgstRate / 100, 2, MidpointRounding.AwayFromZero);
				SgstAmount = Math.Round(taxable * SgstRate / 100, 2, MidpointRounding.AwayFromZero);
				IgstAmount = Math.Round(taxable * IgstRate / 100, 2, MidpointRounding.AwayFromZero);
			}

			Amount = taxable + CgstAmount + SgstAmount + IgstAmount + OtherChargesAmount + RoundOff;
		}
	}

	/// <summary>Anything worth saying about the bill itself.</summary>
	[StringLength(300)]
	public string? Description { get; set; }

	/// <summary>
	/// Where the supplier's original bill scan or PDF is kept.
	/// </summary>
	[StringLength(260)]
	public string? DocumentPath { get; set; }

	/// <summary>The kind of document stored in <see cref="DocumentPath"/>.</summary>
	[StringLength(100)]
	public string? DocumentContentType { get; set; }

	/// <summary>The name the document was originally supplied under.</summary>
	[StringLength(260)]
	public string? DocumentFileName { get; set; }

	[NotMapped]
	public bool HasDocument => !string.IsNullOrEmpty(DocumentPath);
}
