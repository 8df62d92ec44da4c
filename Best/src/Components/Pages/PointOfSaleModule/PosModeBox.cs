using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using PointOfSale.Models;
using PointOfSale.Services;
namespace Best.Components.Pages.PointOfSaleModule;
/// <summary>
/// Payment-mode picker: Credit offered only where <see cref="AllowCredit"/> is set, Salary only
/// where <see cref="AllowSalary"/> is set.
/// </summary>
public partial class PosModeBox : ComponentBase
{
	/// <summary>
	/// Two-way bound through ValueChanged; the picker never changes Value itself.
	/// </summary>
	[Parameter] public PaymentMode Value { get; set; }
	[Parameter] public EventCallback<PaymentMode> ValueChanged { get; set; }
	[Parameter] public string? InputId { get; set; }
	[Parameter] public bool AllowCredit { get; set; }
	[Parameter] public bool AllowSalary { get; set; }
	public sealed record Choice(PaymentMode Value, string Text);
	/// <summary>
	/// Credit and Salary are hidden unless allowed, except when the current Value already holds
	/// one, so a record saved with that mode still shows it. Every other mode is always listed.
	/// </summary>
	private IEnumerable<Choice> Choices => Enum.GetValues<PaymentMode>()
		.Where(m => m == Value || m != PaymentMode.Credit && m != PaymentMode.Salary || (m == PaymentMode.Credit && AllowCredit) || (m == PaymentMode.Salary && AllowSalary)) // an edited record keeps its own mode
		.Select(m => new Choice(m, PosTotals.Label(m)));
}
