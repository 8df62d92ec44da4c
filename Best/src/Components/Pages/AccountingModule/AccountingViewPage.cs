using Accounting;
using Accounting.Data;
using Accounting.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Accounting.Models;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// Base for the read-only reports - the masters themselves use EntryPage, which owns the
/// list, the selection and the save.
///
/// A report opens the year the running financial year names.
/// </summary>
public abstract class AccountingViewPage : ComponentBase
{
    [Inject] protected IServiceProvider Services { get; set; } = null!;
    [CascadingParameter] protected Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>The accounting module is on.</summary>
    protected bool Enabled => Services.GetService<AccountingFeature>() is { Enabled: true };

    /// <summary>Today on the configured clock.</summary>
    protected DateTime Today => (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().Date;

    /// <summary>No financial year is open and none could be created - the host shows the reason instead of the report.</summary>
    protected bool NoYear { get; private set; }

    /// <summary>The open year's declared dates, for report date filters.</summary>
    protected FiscalYearInfo? YearInfo { get; private set; }

    /// <summary>
    /// When the module is off, Loading stays true and no data is loaded.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Enabled)
            return;

        var years = Services.GetRequiredService<IFinancialYearContext>();
        var year = await years.GetCurrentAsync();
        // The CostCentre type argument only satisfies the generic class; the static helper does
        // not use it.
        if (year is null && await AccountingEntryPage<CostCentre>.EnsureDefaultYearAsync(Services))
            year = await years.GetCurrentAsync();

        if (year is null)
        {
            NoYear = true;
            // Loading is cleared here because LoadAsync, which clears it otherwise, is not
            // reached.
            Loading = false;
            return;
        }

        // This context is disposed before LoadAsync opens its own, so each load reads the year
        // afresh.
        await using (var context = await years.CreateDbContextAsync())
            YearInfo = await context.FiscalYear.AsNoTracking().SingleOrDefaultAsync();

        // OnStart runs after YearInfo is set, so pages can seed date filters from the year's
        // dates.
        OnStart();
        await LoadAsync();
    }

    /// <summary>Resolves page-specific state once the year is known and before LoadDataAsync runs.</summary>
    protected virtual void OnStart()
    {
    }

    /// <summary>Draws the open year afresh and lets the page run its query against it.</summary>
    protected async Task LoadAsync()
    {
        // Guards reloads triggered by the page after a failed year lookup.
        if (NoYear)
            return;

        Loading = true;
        try
        {
            await using var context = await Services.GetRequiredService<IFinancialYearContext>().CreateDbContextAsync();
            await LoadDataAsync(context);
        }
        finally
        {
            // In finally so a failing query still leaves the page out of the loading state, though
            // the exception still propagates past the refresh.
            Loading = false;
        }

        // InvokeAsync lets a reload started off the renderer's context still re-render safely.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Loads the page's data from the open year.</summary>
    protected abstract Task LoadDataAsync(AccountingDbContext context);

    /// <summary>A report opens loading - nothing has been asked of the books yet.</summary>
    protected bool Loading { get; set; } = true;
}
