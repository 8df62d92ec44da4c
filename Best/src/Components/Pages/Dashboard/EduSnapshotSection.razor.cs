using Best.Dashboard;
using Education;
using Education.Data;
using Education.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.Dashboard;

/// <summary>
/// Education's face on the dashboard, drawn by the shared snapshot strip.
/// Present only under an edition that installed and allowed Education: no feature, or
/// one switched off, means no section.
/// </summary>
public class EduSnapshotSection : ComponentBase
{
    /// <summary>Reads the module itself — no host seam sits between the two.</summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<ModuleSnapshotStrip>(0);
        __builder.AddComponentParameter(1, "Title", "Education");
        __builder.AddComponentParameter(2, "Id", "eduSnapshot");
        __builder.AddComponentParameter(3, "Load", new Func<Task<ModuleSnapshot?>>(LoadAsync));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Today's snapshot — null where Education is not installed or is switched
    /// off — over one short-lived context on the pooled factory the module's services use.
    /// </summary>
    private async Task<ModuleSnapshot?> LoadAsync()
    {
        // A missing feature service and a disabled one both mean no section, so editions without
        // Education need not register it.
        if (Services.GetService<EducationFeature>() is not { Enabled: true })
        {
            return null;
        }

        // An injected TimeProvider fixes "today" for the snapshot; otherwise the system clock is
        // used, trimmed to the date.
        DateTime today = (Services.GetService<TimeProvider>() ?? TimeProvider.System)
            .GetLocalNow().Date;
        // A fresh context per load from the module's factory, disposed in the finally whether the
        // build succeeds or throws.
        EducationDbContext context = await Services.GetRequiredService<IDbContextFactory<EducationDbContext>>()
            .CreateDbContextAsync();
        try
        {
            return await EduSnapshot.BuildAsync(context, today);
        }
        finally
        {
            await context.DisposeAsync();
        }
    }
}
