/*
 * Loads active customers, sorted by Id, when the component initializes, and saves the bound
 * project through SerialNumbers.AddAsync.
 */
using Best.Core.Entry;
using Contracting.Data;
using Contracting.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.ContractingModule;

// Blazor code-behind for the Projects quick-add form.
public partial class ProjectQuickAdd
{
    [Parameter] public EventCallback<int> OnSaved { get; set; }

    [Parameter] public Customer? CustomerTemplate { get; set; }

    [Inject] private ILogger<ProjectQuickAdd> Logger { get; set; } = null!;
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = null!;

    readonly Project project = new();
    List<Customer> customers = new();

    protected override Task OnInitializedAsync() => LoadCustomersAsync();

    async Task LoadCustomersAsync()
    {
        // Each load opens its own context from the factory and disposes it on exit; AsNoTracking
        // leaves the customers untracked.
        await using var context = await DbFactory.CreateDbContextAsync();
        customers = await context.Customers.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Id)
            .ToListAsync();
    }

    async Task<int?> SaveAsync()
    {
        // The lambda writes the serial it receives into project.SerialNumber.
        await SerialNumbers.AddAsync(DbFactory, project, "Project", "P",
            (p, serial) => p.SerialNumber = serial, null);

        // Id is read only after AddAsync completes.
        return project.Id;
    }
}
