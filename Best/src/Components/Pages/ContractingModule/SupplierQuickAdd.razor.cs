/*
 * Backs a supplier quick-add form: one Supplier instance holds the entered data, and SaveAsync
 * passes it to SerialNumbers.AddAsync, then returns its Id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Best.Core.Entry;
using Best.Controls;
using Contracting.Data;
using Contracting.Models;

namespace Best.Components.Pages.ContractingModule;

public partial class SupplierQuickAdd : ComponentBase
{
    [Parameter]
    public EventCallback<int> OnSaved { get; set; }

    [Inject]
    private ILogger<SupplierQuickAdd> Logger { get; set; } = default!;

    [Inject]
    private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

    private readonly Supplier supplier = new();

    private async Task<int?> SaveAsync()
    {
        // The lambda stores the serial it receives in the entity's SerialNumber.
        await SerialNumbers.AddAsync(DbFactory, supplier, "Supplier", "S",
            (s, serial) => s.SerialNumber = serial);

        // Read only after AddAsync completes, so any Id that call set is returned.
        return supplier.Id;
    }
}
