using Best.Core.Entry;
using Contracting.Data;
using Contracting.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.ContractingModule;

public partial class CustomerQuickAdd : ComponentBase
{
    /// <summary>
    /// One instance per dialog; the markup binds to it and SaveAsync persists it, so the Id and
    /// SerialNumber read after saving come from this same object.
    /// </summary>
    private readonly Customer customer = new();

    /// <summary>
    /// Fires with the new customer's Id after a successful save.
    /// </summary>
    [Parameter] public EventCallback<int> OnSaved { get; set; }

    /// <summary>
    /// Optional pre-fill. When supplied, OnInitialized copies its
    /// Name / Phone / Location / Gstin / Email onto the new Customer so the
    /// user opens the dialog with what they typed in the parent's
    /// search box.
    /// </summary>
    [Parameter] public Customer Template { get; set; }

    protected override void OnInitialized()
    {
        // Without a template every field stays at its default.
        if (Template is not null)
        {
            customer.Name = Template.Name;
            customer.Phone = Template.Phone;
            customer.Location = Template.Location;
            customer.Gstin = Template.Gstin;
            customer.Email = Template.Email;
        }
    }

    private async Task<int?> SaveAsync()
    {
        // The serial is assigned through the setter during the add, with "Customer" and "C" passed
        // as given, so SerialNumber is only meaningful once this call completes.
        await SerialNumbers.AddAsync(DbFactory, customer, "Customer", "C",
            setSerial: (c, s) => c.SerialNumber = s);
        // Read after the save so the Id reflects the stored record.
        return customer.Id;
    }

    [Inject] private ILogger<CustomerQuickAdd> Logger { get; set; } = default!;
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;
}
