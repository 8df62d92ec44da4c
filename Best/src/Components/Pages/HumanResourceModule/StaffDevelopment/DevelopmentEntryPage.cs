using System.Linq.Expressions;


using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;

using Microsoft.AspNetCore.Components.Authorization;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// Shared base for the Staff Development pages. A trainee-scoped user narrows the lookups
/// and queries to their own record (<see cref="VisibleTrainees"/>); everyone else sees all.
/// </summary>
public abstract class DevelopmentEntryPage<TEntity> : HrEntryPage<TEntity>
    where TEntity : HrEntity, new()
{
    /// <summary>The trainee ids the signed-in user may see (unset = all).</summary>
    protected HashSet<int> VisibleTrainees { get; private set; }

    /// <summary>Loads the visible trainee set, then the page's data.</summary>
    protected override async Task OnInitializedAsync()
    {
        // The set stays null when no TraineeScope is registered or no authentication state exists,
        // and null means every trainee is visible.
        if (Services.GetService<TraineeScope>() is { } scope && AuthenticationStateTask is not null)
            VisibleTrainees = await scope.IdsForAsync((await AuthenticationStateTask).User);

        // The base load runs after the scope is set, so queries it issues are already narrowed.
        await base.OnInitializedAsync();
    }

    /// <summary>Filters any trainee-keyed query to the visible set (all when unset).</summary>
    protected IQueryable<T> InScope<T>(IQueryable<T> query, Expression<Func<T, int>> traineeId) =>
        TraineeScope.Filter(query, VisibleTrainees, traineeId);

    /// <summary>Trainee lookup, narrowed to the visible set (all when unset).</summary>
    protected Task<List<PickItem>> TraineePicksAsync(HumanResourceDbContext context) =>
        DevelopmentPicks.TraineesAsync(context, VisibleTrainees);
}
