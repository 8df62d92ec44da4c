/*
 * A voucher record holding its type, number, description and amount, plus an optional PAN for the
 * payee.
 */
namespace Contracting.Models;

public class Voucher
{
	public int Id { get; set; }
	public VoucherType Type { get; set; }
	public string VoucherNumber { get; set; } = string.Empty;
	public string Description { get; set; } = string.Empty;
	public decimal Amount { get; set; }

	/// <summary>
	/// The payee's PAN, optional.
	/// </summary>
	public string? PanNumber { get; set; }

	/// <summary>
	/// Defaults to the current UTC time, not the local date.
	/// </summary>
	public DateTime VoucherDate { get; set; } = DateTime.UtcNow;
}
