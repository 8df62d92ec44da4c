using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PointOfSale.Data;
using PointOfSale.Models;
namespace Best.Components.Pages.PointOfSaleModule;
/// <summary>
/// The customer/supplier quick-add dialog: the same "name first, details behind More details"
/// shape as the other quick-adds (<see cref="QuickAddForm"/>), for a <see cref="PosParty"/>.
/// Saves the party with its serial number, then hands the new record's id to <see cref="OnSaved"/>.
/// </summary>
public partial class PosPartyQuickAdd<TParty> : ComponentBase where TParty : PosParty, new()
{
	[Parameter] public EventCallback<int> OnSaved { get; set; }
	[Inject] private ILoggerFactory Loggers { get; set; } = default!;
	[Inject] private IDbContextFactory<PointOfSaleDbContext> DbFactory { get; set; } = default!;
	[CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
	private readonly TParty party = new();
	/// <summary>
	/// Any TParty other than PosCustomer is treated as a supplier.
	/// </summary>
	private bool IsCustomer => typeof(TParty) == typeof(PosCustomer);
	private string ItemLabel => IsCustomer ? "customer" : "supplier";
	private string Label => IsCustomer ? "Customer" : "Supplier";
	// The serial goes in through its setter — the stamp pass writes the next free value on save.
	private async Task<int?> SaveAsync()
	{
		// Without a cascading authentication state the creator stays null rather than failing the
		// save.
		party.CreatedBy = AuthenticationStateTask is null ? null : (await AuthenticationStateTask).User.Identity?.Name;
		// Customers and suppliers number separately, keyed by type name with "PC" or "PS"; the
		// callback lets the stamp pass set the serial on save.
		await SerialNumbers.AddAsync(DbFactory, party, IsCustomer ? nameof(PosCustomer) : nameof(PosSupplier),
			IsCustomer ? "PC" : "PS", (p, serial) => p.SerialNumber = serial);
		// Read after the add so it holds the key assigned by the save, which OnSaved receives.
		return party.Id; // set by the save
	}
	private string SavedMessage() => $"""{Label} {party.SerialNumber} "{party.Name}" saved.""";
}
