using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PointOfSale;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Base for the point of sale view pages. Loads the stock locations and branches
/// the filter dropdown offers, holds the chosen location or branch, and reloads the
/// page's own data whenever that choice changes.
///
/// A branch appears in the choice list as -branchId, so it never collides with a
/// location id. LocationId is the filter a page passes into its query, and InFilter
/// checks a row's location against it, also for a branch choice.
///
/// OffersBranches turns the branch rows of the choice list on for the pages whose
/// rows can be matched to a branch.
/// </summary>
public abstract class PosViewPage : ComponentBase
{
    [Inject] protected IServiceProvider Services { get; set; } = null!;
    [CascadingParameter] protected Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Whether the point of sale feature is registered and enabled; when it is not,
    /// the page loads nothing.
    /// </summary>
    protected bool Enabled => Services.GetService<PointOfSale.PointOfSaleFeature>()?.Enabled == true;

    protected IDbContextFactory<PointOfSaleDbContext> DbFactory =>
        Services.GetRequiredService<IDbContextFactory<PointOfSaleDbContext>>();

    /// Today's date from the registered TimeProvider, or from the system clock.
    protected DateTime Today => Services.GetService<TimeProvider>()?.GetLocalNow().Date ?? TimeProvider.System.GetLocalNow().Date;

    /// 0 = all the branches and yards; >0 = one location; <0 = one branch.
    protected int LocationId { get; set; }

    /// The location a query's scalars match against, or null when a branch or all are chosen.
    protected int? LocationFilter => LocationId > 0 ? LocationId : null;

    /// True when a row is in scope, whatever its key: a location id or, for a
    /// branch choice, the -branchId above. Common yards never count towards a branch.
    protected bool InFilter(int locationId)
    {
        // Zero means no filter, and an exact match also covers a branch choice compared with a row
        // already keyed by -branchId.
        if (LocationId == 0 || locationId == LocationId)
            return true;

        // For a branch choice a row matches when its location is known, is not a common yard and
        // belongs to that branch; a location id missing from Locations never matches. Example:
        // LocationId -3 takes a row at location 12 only if location 12 has BranchId 3.
        return LocationId < 0
            && Locations.FirstOrDefault(l => l.Id == locationId) is { IsCommonYard: false, BranchId: { } branch }
            && branch == -LocationId;
    }

    /// <summary>
    /// Whether the choice list offers the branches as well as the locations. False
    /// here; a page whose rows can be matched to a branch turns it on.
    /// </summary>
    protected virtual bool OffersBranches => false;

    /// <summary>
    /// Ordered by code, the order the dropdown lists them.
    /// </summary>
    protected List<StockLocation> Locations { get; private set; } = [];

    /// Every branch, active or not, since a row still carries any of them.
    protected List<PosBranch> Branches { get; private set; } = [];

    /// <summary>
    /// The choices the filter dropdown offers: all, each active branch when the page
    /// offers branches, and each location, a common yard marked as such.
    /// </summary>
    protected IEnumerable<LocationChoice> LocationChoices =>
    [
        new LocationChoice(0, "All locations"),
        .. OffersBranches
            ? Branches.Where(b => b.IsActive).Select(b => new LocationChoice(-b.Id, "Branch " + b.Display + " - all its locations"))
            : [],
        .. Locations.Select(l => new LocationChoice(l.Id, l.IsCommonYard ? l.Display + " (common yard)" : l.Display)),
    ];

    /// Loads the filter dropdown's own two lists, then whatever the page shows.
    protected override async Task OnInitializedAsync()
    {
        if (!Enabled)
            return;

        // The dropdown lists load before LoadAsync, so InFilter and LocationChoices see them
        // during the page's first query.
        await using var context = await DbFactory.CreateDbContextAsync();
        Locations = await context.StockLocations.AsNoTracking().OrderBy(l => l.Code).ToListAsync();
        Branches = await context.Branches.AsNoTracking().OrderBy(b => b.Code).ToListAsync();

        // Runs only when the feature is enabled; otherwise the lists stay empty and Loading stays
        // true.
        await LoadAsync();
    }

    /// The signed-in account's name, or null when there is no authentication state.
    protected async Task<string?> SignedInUserAsync()
    {
        if (AuthenticationStateTask is null)
            return null;

        var state = await AuthenticationStateTask;
        return state.User.Identity?.Name;
    }

    protected async Task LocationChangedAsync(int locationId)
    {
        // The choice is stored before reloading, so LoadDataAsync reads the new LocationId and
        // LocationFilter.
        LocationId = locationId;
        await LoadAsync();
    }

    protected async Task LoadAsync()
    {
        // Loading starts true so the page shows as loading before the first load; the finally
        // clears it even when the query throws.
        Loading = true;
        try
        {
            // Each load gets its own short-lived context from the factory, so one load never
            // shares tracked state with another.
            await using var context = await DbFactory.CreateDbContextAsync();
            await LoadDataAsync(context);
        }
        finally
        {
            Loading = false;
        }
        // Repaints once loading is over, also when the call comes from outside the renderer's
        // context; an exception from LoadDataAsync skips it, but Loading is still cleared.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>One page's part: the query, into its own fields.</summary>
    protected abstract Task LoadDataAsync(PointOfSaleDbContext context);

    /// <summary>
    /// True until the first load finishes.
    /// </summary>
    protected bool Loading { get; set; } = true;

    /// <summary>One row of the filter dropdown.</summary>
    public sealed record LocationChoice(int Id, string Display);
}
