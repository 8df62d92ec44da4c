/*
 * Feeds the shared snapshot strip for the Point Of Sale module with a fixed title, an element id,
 * and LoadAsync as its loader. The loader builds the snapshot from a short-lived
 * PointOfSaleDbContext and the local date, taken from a registered TimeProvider or the system
 * clock.
 */
using Best.Dashboard;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using PointOfSale;
using PointOfSale.Data;

namespace Best.Components.Pages.Dashboard;

/// <summary>
/// The Point Of Sale band of the dashboard. The loader returns nothing when the module's switch is off.
/// </summary>
public class PosSnapshotSection : ComponentBase
{
    [Inject] private IServiceProvider Services { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModuleSnapshotStrip>(0);
        builder.AddComponentParameter(1, nameof(ModuleSnapshotStrip.Title), "Point Of Sale");
        builder.AddComponentParameter(2, nameof(ModuleSnapshotStrip.Id), "posSnapshot");
        builder.AddComponentParameter(3, nameof(ModuleSnapshotStrip.Load), new Func<Task<ModuleSnapshot?>>(LoadAsync));
        builder.CloseComponent();
    }

    private async Task<ModuleSnapshot?> LoadAsync()
    {
        var feature = Services.GetService<PointOfSaleFeature>();
        // A missing or disabled PointOfSaleFeature returns null before any database work. The
        // strip counts null as a failed load and shows its could-not-be-loaded message.
        if (feature is null || !feature.Enabled)
            return null;

        var today = (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().Date;
        await using var context = await Services.GetRequiredService<IDbContextFactory<PointOfSaleDbContext>>().CreateDbContextAsync(CancellationToken.None);
        return await PointOfSale.Services.PosSnapshot.BuildAsync(context, today, CancellationToken.None);
    }
}
