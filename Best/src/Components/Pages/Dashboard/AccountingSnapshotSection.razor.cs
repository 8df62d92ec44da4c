using Accounting;
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Dashboard;
using Best.Receivables;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.Dashboard;

/// <summary>
/// Accounting's face on the dashboard, drawn by the shared snapshot strip. Present
/// only under an edition that installed and allowed Accounting: no feature, or one
/// switched off, means no section.
/// </summary>
public class AccountingSnapshotSection : ComponentBase
{
    /// <summary>Reads the module itself — no host seam sits between the two.</summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<ModuleSnapshotStrip>(0);
        __builder.AddComponentParameter(1, "Title", "Accounting");
        __builder.AddComponentParameter(2, "Id", "accountingSnapshot");
        __builder.AddComponentParameter(3, "Load", new Func<Task<ModuleSnapshot?>>(LoadAsync));
        __builder.CloseComponent();
    }

    /// <summary>
    /// The module's open year and overview — null where Accounting is not installed
    /// or is switched off, or no period is open — over one short-lived context from
    /// the year's own factory.
    /// </summary>
    private async Task<ModuleSnapshot?> LoadAsync()
    {
        // A missing feature service and a disabled one both mean no section, so editions without
        // Accounting need not register it.
        if (Services.GetService<AccountingFeature>() is not { Enabled: true })
        {
            return null;
        }

        IFinancialYearContext years = Services.GetRequiredService<IFinancialYearContext>();
        // No current financial year means nothing to summarise, and the strip gets null rather
        // than empty figures.
        FinancialYear? year = await years.GetCurrentAsync();
        if (year is null)
        {
            return null;
        }

        // An injected TimeProvider fixes "today" for the figures; without one the system clock is
        // used. Only the date part is kept.
        DateTime today = (Services.GetService<TimeProvider>() ?? TimeProvider.System)
            .GetLocalNow().Date;
        // The context comes from the year's own factory, so it targets the open year; it is
        // disposed in the finally even when building fails.
        AccountingDbContext context = await years.CreateDbContextAsync();
        try
        {
            return await AccountingSnapshot.BuildAsync(
                context, today, Services.GetService<ReceivablesOverview>());
        }
        finally
        {
            await context.DisposeAsync();
        }
    }
}
