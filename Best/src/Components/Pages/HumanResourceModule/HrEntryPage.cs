namespace Best.Components.Pages.HumanResourceModule;

using Best.Core.Entry;
using HumanResource;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

// Shared base for the Human Resource module's entry pages: on top of the
// entry-page flow it applies the module feature gate, stamps the audit fields
// from the signed-in user, and escapes LIKE wildcards in lookups.
public abstract class HrEntryPage<TEntity> : EntryPage<TEntity, HumanResourceDbContext>
    where TEntity : class, ISerialNumbered, new()
{
    [Inject]
    protected IServiceProvider Services { get; set; } = null!;

    protected bool Disabled { get; private set; }

    // Display name of the signed-in employee — the value that goes into the
    // audit fields (CreatedBy / UpdatedBy).
    protected string? SignedInUser { get; private set; }

    // "Today" per the registered TimeProvider, falling back to the system
    // clock — used for date defaults.
    protected DateTime Today =>
        (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().Date;

    /// <summary>
    /// Throws when T is not registered, unlike the optional lookups above.
    /// </summary>
    protected T Service<T>() where T : notnull => Services.GetRequiredService<T>();

    protected override async Task OnInitializedAsync()
    {
        var feature = Services.GetService<HumanResourceFeature>();
        // An unregistered feature is treated the same as one switched off, so the page disables
        // rather than fails.
        if (feature is null || !feature.Enabled)
        {
            Disabled = true;
            // Clearing the loading flag keeps the page from waiting forever, and returning early
            // skips the base initialisation, so no records load.
            IsLoading = false;
            return;
        }

        // Stamp the audit fields from the signed-in user.
        if (AuthenticationStateTask is not null)
        {
            var authState = await AuthenticationStateTask;
            // This is null when the user has no identity, and the audit fields are then stamped
            // with null.
            SignedInUser = authState.User.Identity?.Name;
        }

        // Runs last so the user name is already known before the base load and any save.
        await base.OnInitializedAsync();
    }

    // Stamp the audit fields before every save (create and update alike),
    // preserving whoever created the row.
    protected override void PrepareForSave(TEntity entity)
    {
        if (entity is HrEntity hr)
        {
            // An Id of 0 marks a new row. The ??= keeps a CreatedBy that was already set.
            if (hr.Id == 0)
                hr.CreatedBy ??= SignedInUser;
            else
                hr.UpdatedBy = SignedInUser;
        }
    }

    // LIKE escaping — '%' and '_' in the parameter are wildcards by default, so a
    // typed '_' would match every character. Each is wrapped in brackets:
    // '[' → '[[]', '%' → '[%]', '_' → '[_]'. Use with EF.Functions.Like(x, pattern).
    protected static string LikePattern(string text) =>
        "%" + text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
}
