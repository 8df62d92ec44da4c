/*
 * Feeds the shared snapshot strip for the Human Resource module. It renders one
 * ModuleSnapshotStrip with a fixed title and element id, and passes LoadAsync as the loader the
 * strip calls once after its first render. The loader opens its own HumanResourceDbContext from
 * the factory and disposes it once the snapshot is built.
 */
using Best.Dashboard;
using HumanResource.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.Dashboard;

/// <summary>
/// The Human Resource band of the dashboard.
/// </summary>
public class HrSnapshotSection : ComponentBase
{
    [Inject] private IServiceProvider Services { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModuleSnapshotStrip>(0);
        builder.AddComponentParameter(1, nameof(ModuleSnapshotStrip.Title), "Human Resource");
        builder.AddComponentParameter(2, nameof(ModuleSnapshotStrip.Id), "hrSnapshot");
        builder.AddComponentParameter(3, nameof(ModuleSnapshotStrip.Load), new Func<Task<ModuleSnapshot?>>(LoadAsync));
        builder.CloseComponent();
    }

    private async Task<ModuleSnapshot?> LoadAsync()
    {
        // A registered TimeProvider is used when there is one, otherwise the system clock; Date
        // drops the time of day.
        var today = (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().Date;
        await using var context = await Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>().CreateDbContextAsync(CancellationToken.None);
        return await HumanResource.Services.HrSnapshot.BuildAsync(context, today, CancellationToken.None);
    }
}
