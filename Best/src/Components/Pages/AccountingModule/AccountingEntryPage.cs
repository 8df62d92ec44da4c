using Accounting;
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Core.Entry;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// Base for every accounting master and voucher page. It draws the accounting database on
/// demand and resolves the working financial year once; where none is open and none can
/// be created, the page reports that instead of showing a database that cannot be read.
/// </summary>
public abstract class AccountingEntryPage<TEntity> : EntryPage<TEntity, AccountingDbContext>
    where TEntity : class, ISerialNumbered, new()
{
    /// <summary>
    /// The provider is injected rather than the services themselves, so a page resolves only what
    /// it asks for; a missing accounting feature then reads as off instead of failing injection.
    /// </summary>
    [Inject] protected IServiceProvider Services { get; set; } = null!;
    protected IFinancialYearContext Years => Services.GetRequiredService<IFinancialYearContext>();

    /// <summary>The accounting module is off - the page offers nothing.</summary>
    protected bool Disabled { get; private set; }

    /// <summary>
    /// The open year this page posts into - found once OnInitializedAsync has resolved it,
    /// and never null once shown.
    /// </summary>
    protected FinancialYear Year { get; private set; } = null!;

    /// <summary>The operator's declared dates of the open year, for the entry date pickers.</summary>
    protected FiscalYearInfo? YearInfo { get; private set; }

    /// <summary>No financial year is open and none could be created - the host shows the reason instead of the list.</summary>
    protected bool NoYear { get; private set; }

    /// <summary>The signed-in account's name, stamped onto what the page saves.</summary>
    protected string? SignedInUser { get; private set; }

    protected override async Task OnInitializedAsync()
    {
        // A missing AccountingFeature registration counts as disabled, same as Enabled false.
        if (Services.GetService<AccountingFeature>() is not { Enabled: true })
        {
            Disabled = true;
            // Every early return clears IsLoading itself, since base.OnInitializedAsync, which
            // would otherwise end loading, never runs on these paths.
            IsLoading = false;
            return;
        }

        // The cascading authentication state can be absent; the user name then stays null.
        if (AuthenticationStateTask is not null)
            SignedInUser = (await AuthenticationStateTask).User.Identity?.Name;

        // The null-forgiving operator only silences the compiler; Year can still be null here and
        // is checked below.
        Year = (await Years.GetCurrentAsync())!;
        // Ask for the current year again only when the bootstrap reports a year is open, so a
        // failed or unregistered bootstrap costs one lookup, not two.
        if (Year is null && await EnsureDefaultYearAsync(Services))
            Year = (await Years.GetCurrentAsync())!;

        if (Year is null)
        {
            NoYear = true;
            IsLoading = false;
            return;
        }

        // The base load runs only with a year in hand, so OnLoadedAsync and the lookups always see
        // a non-null Year.
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Opens the first financial year when the accounting module has none yet. True when a
    /// year is open afterwards.
    /// </summary>
    internal static async Task<bool> EnsureDefaultYearAsync(IServiceProvider services)
    {
        // An unregistered bootstrap means no year can be created, so the result is false.
        var boot = services.GetService<DefaultYearBootstrap>();
        return boot is not null && await boot.EnsureAsync() is not null;
    }

    /// <summary>Loads the open year's declared dates and this page's own lookups.</summary>
    protected sealed override async Task OnLoadedAsync(AccountingDbContext context)
    {
        // SingleOrDefault: the year's database holds at most one FiscalYear row; more than one
        // throws, none leaves YearInfo null.
        YearInfo = await context.FiscalYear.AsNoTracking().SingleOrDefaultAsync();
        await LoadLookupsAsync(context);
    }

    /// <summary>Loads what the entry grids need to offer - accounts, units and the like.</summary>
    protected virtual Task LoadLookupsAsync(AccountingDbContext context) => Task.CompletedTask;

    /// <summary>
    /// A closed year is read-only. The page's own validation runs after.
    /// </summary>
    protected sealed override async Task<bool> ValidateBeforeSaveAsync()
    {
        // A null YearInfo does not block saving; only a row whose IsOpen is false does.
        if (YearInfo is { IsOpen: false })
        {
            ShowError($"The financial year {YearInfo.Name} is closed - nothing can be saved in it. A Super Admin can reopen it under Administration > Financial Years.");
            return false;
        }

        // Sealed so a page cannot skip the closed-year check; its own rules go in
        // ValidateEntityAsync.
        return await ValidateEntityAsync();
    }

    /// <summary>The page's own validation, run before anything is saved. True lets the save proceed.</summary>
    protected virtual Task<bool> ValidateEntityAsync() => Task.FromResult(true);

    /// <summary>The year's first day, for the entry date pickers.</summary>
    protected DateTime? YearStart => YearInfo?.StartDate ?? Year?.StartDate;

    /// <summary>The year's last day, for the entry date pickers.</summary>
    protected DateTime? YearEnd => YearInfo?.EndDate ?? Year?.EndDate;

    /// <summary>
    /// What a new entry opens on: today, kept inside the financial year - the picker opens
    /// where the value does, so a year ending in the past must not default to a date the
    /// picker refuses.
    /// </summary>
    protected DateTime DefaultDate()
    {
        // Example: a year 1 Apr 2023 to 31 Mar 2024 opened today in 2025 defaults to 31 Mar 2024;
        // opened before 1 Apr 2023 it defaults to the start.
        var date = DateTime.Today;
        if (YearStart is { } start && date < start)
            return start;
        if (YearEnd is { } end && date > end)
            return end;
        return date;
    }

    /// <summary>
    /// The LIKE pattern for a partial name, wildcards inside the text escaped, so every
    /// search in the books shares this one rule.
    /// </summary>
    protected static string LikePattern(string text) =>
        $"%{text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]")}%";
}
