using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using PointOfSale.Models;
namespace Best.Components.Pages.PointOfSaleModule;
/// <summary>
/// Name, phone, email, GSTIN, address, city and the inter-state flag, bound straight onto a
/// <see cref="PosParty"/>. Trimming stays at the save. <see cref="Quick"/> is the quick-add shape:
/// the name spans the whole row and there is no Active toggle.
/// </summary>
public partial class PosPartyFields : ComponentBase
{
	/// <summary>
	/// Edits write straight into this instance, so the caller sees untrimmed input until its own
	/// save trims it.
	/// </summary>
	[Parameter, EditorRequired] public PosParty Party { get; set; } = default!;
	/// <summary>
	/// True drops the Active toggle and widens the name to the full row.
	/// </summary>
	[Parameter] public bool Quick { get; set; }
	/// <summary>Prefix for the field ids — pages and dialogs may each render one of these.</summary>
	[Parameter] public string IdPrefix { get; set; } = "party";
	/// <summary>Placeholder for the name box.</summary>
	[Parameter] public string NameHint { get; set; } = "#name";
}
