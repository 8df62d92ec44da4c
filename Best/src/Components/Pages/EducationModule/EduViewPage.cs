using Education;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.EducationModule;

/// <summary>
///     Read-only base for the education lists and views that load from
///     <see cref="EducationDbContext" /> and render them. When the Education module
///     is switched off (<see cref="EducationFeature.Enabled" />), the page loads nothing.
/// </summary>
public abstract class EduViewPage : ComponentBase
{
    /// <summary>Runs the query itself; <see cref="LoadAsync" /> supplies the context.</summary>
    protected abstract Task LoadDataAsync(EducationDbContext context);


    /// <summary>The container, for the feature, the clock and the factory below.</summary>
    [Inject]
    protected IServiceProvider Services { get; set; } = null!;


    /// <summary>The signed-in user's authentication state, read by <see cref="SignedInUserAsync" />.</summary>
    [CascadingParameter]
    protected Task<AuthenticationState>? AuthenticationStateTask { get; set; }


    /// <summary>
    ///     Whether the module is switched on. False and the page never loads.
    /// </summary>
    protected bool Enabled
    {
        get
        {
            // GetService gives null when the feature is not registered, and that counts as
            // switched off rather than an error.
            var feature = Services.GetService<EducationFeature>();
            return feature != null && feature.Enabled;
        }
    }


    /// <summary>
    ///     The context factory — for the pages that reach the database outside
    ///     <see cref="LoadDataAsync" />, as well as from it.
    /// </summary>
    protected IDbContextFactory<EducationDbContext> DbFactory
        => Services.GetRequiredService<IDbContextFactory<EducationDbContext>>();


    /// <summary>
    ///     Today's date in local time, from the registered <see cref="TimeProvider" />
    ///     or the system clock when none is registered.
    /// </summary>
    protected DateTime Today
        => (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().Date;


    /// <summary>The current academic year's id, or 0 when there is none.</summary>
    protected int CurrentYearId { get; private set; }


    protected override async Task OnInitializedAsync()
    {
        // Switched off, even this stays quiet: no settings, no list, nothing.
        if (!Enabled)
            return;

        // This context covers only the start-up reads and is disposed before the list loads.
        await using (var context = await DbFactory.CreateDbContextAsync())
        {
            Settings = await FeeRules.SettingsAsync(context);

            // A load that waits for one of the settings says so,
            // rather than running against a model that is not loaded yet.
            if (SwitchedOnBy is not null && !SwitchedOnBy(Settings))
            {
                // Loading is cleared here because LoadAsync never runs on this path, and the page
                // shows the switched-off notice instead of a wait.
                SwitchedOff = true;
                Loading = false;
                return;
            }

            Years = await context.AcademicYears.AsNoTracking()
                                .OrderByDescending(y => y.StartDate)
                                .ToListAsync();
            // The sections are sorted inside the Include, so each class carries them in SortOrder.
            // The classes are ordered by Level, then by Code.
            Classes = await context.Classes.AsNoTracking()
                                  .Include(c => c.Sections.OrderBy(s => s.SortOrder))
                                  .OrderBy(c => c.Level)
                                  .ThenBy(c => c.Code)
                                  .ToListAsync();
            // A missing current year leaves CurrentYearId at 0, so pages compare against 0 rather
            // than null.
            CurrentYearId = (await AcademicRules.CurrentYearAsync(context))?.Id ?? 0;

            // This runs after Years, Classes and CurrentYearId are set, so an override can use
            // them, and it shares this context before it is disposed.
            await OnStartAsync(context);
        }

        // The first list load opens its own context once the start-up context is disposed, the
        // same way every later reload does.
        await LoadAsync();
    }


    /// <summary>
    ///     A test on the <see cref="Settings" /> that must pass before the page loads;
    ///     null means the page always loads.
    /// </summary>
    protected virtual Func<EduSettings, bool>? SwitchedOnBy
        => null;


    /// <summary>True when <see cref="SwitchedOnBy" /> turned the load off — the page says so rather than sitting on a wait.</summary>
    protected bool SwitchedOff { get; private set; }


    /// <summary>Anything a page reads alongside the years and classes, before the first load.</summary>
    protected virtual Task OnStartAsync(EducationDbContext context)
        => Task.CompletedTask;


    /// <summary>The signed-in user's name, or null when there is none.</summary>
    protected async Task<string?> SignedInUserAsync()
        => AuthenticationStateTask is { } state ? (await state).User.Identity?.Name : null;


    /// <summary>Reloads the list, from the button or after a change.</summary>
    protected async Task LoadAsync()
    {
        Loading = true;
        try
        {
            // A fresh context on each reload means no entities from an earlier load are tracked or
            // reused.
            await using var context = await DbFactory.CreateDbContextAsync();
            await LoadDataAsync(context);
        }
        finally
        {
            // The finally block clears the wait even when the query throws. The exception still
            // propagates, so the render call below is skipped on failure.
            Loading = false;
        }

        // InvokeAsync lets a reload started outside the renderer's context, such as after a
        // change, still re-render safely.
        await InvokeAsync(StateHasChanged);
    }


    /// <summary>While the page is busy — pages show a wait instead of an empty list.</summary>
    protected bool Loading { get; set; } = true;


    /// <summary>Every academic year, newest first.</summary>
    protected List<AcademicYear> Years { get; private set; } = [];


    /// <summary>Every class and its sections — empty until <see cref="OnInitializedAsync" />.</summary>
    protected List<SchoolClass> Classes { get; private set; } = [];


    /// <summary>The module's settings, read when the page starts.</summary>
    protected EduSettings Settings { get; private set; } = new();
}
