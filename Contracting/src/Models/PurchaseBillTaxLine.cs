using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Contracting.Models;

/// <summary>
/// One rate of the tax on a <see cref="PurchaseBill"/> that runs at several.
/// Each line is worked out on its own and the bill's tax figures are nothing
/// but those lines added up.
/// </summary>
public class PurchaseBillTaxLine
{
	public int Id { get; set; }

	public int PurchaseBillId { get; set; }

	public PurchaseBill Bill { get; set; } = null!;

	public int Sequence { get; set; }

	[Range(0d, 9999999999999d, ErrorMessage = "A taxable amount cannot be negative.")]
	public decimal TaxableAmount { get; set; }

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
	/// The row's value with its tax, not stored.
	/// </summary>
	[NotMapped]
	public decimal Total => TaxableAmount + CgstAmount + SgstAmount + IgstAmount;

	/// <summary>
	/// Works out the tax portions from <see cref="TaxableAmount"/>, rounding each
	/// to the paisa.
	/// </summary>
	public void Calculate()
	{
		// Each rate is rounded to the paisa on its own, half away from zero; the bill's tax
		// figures add these up unchanged.
		CgstAmount = Math.Round(TaxableAmount * CgstRate / 100, 2, MidpointRounding.AwayFromZero);
		SgstAmount = Math.Round(TaxableAmount * SgstRate / 100, 2, MidpointRounding.AwayFromZero);
		IgstAmount = Math.Round(TaxableAmount * IgstRate / 100, 2, MidpointRounding.AwayFromZero);
	}
}
