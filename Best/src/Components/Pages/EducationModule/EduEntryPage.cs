using System;
using System.Linq;
using System.Threading.Tasks;
using Best.Core.Entry;
using Education;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// An entry page of the Education module: the ordinary EntryPage shell plus the feature switch,
/// the signed-in user and the school's settings.
/// </summary>
public abstract class EduEntryPage<TEntity>
    : EntryPage<TEntity, EducationDbContext>
    where TEntity : class, ISerialNumbered, new()
{
    /// <summary>The page's services - the clock, the feature switch and the optional modules.</summary>
    [Microsoft.AspNetCore.Components.Inject]
    protected System.IServiceProvider Services { get; set; } = null!;

    /// <summary>The Education feature is switched off - the page offers nothing to check.</summary>
    protected bool Disabled { get; private set; }

    /// <summary>The name of whoever is signed in, for the record a save writes, read from the
    /// authenticated user (Microsoft.AspNetCore.Components.Authorization).</summary>
    protected string? SignedInUser { get; private set; }
    /// <summary>
    /// A registered TimeProvider takes precedence over the system clock. Only the local date is
    /// kept.
    /// </summary>
    protected DateTime Today => (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().Date;

    protected override async Task OnInitializedAsync()
    {
        // The feature's own switch first: where Education is off, a page offers nothing to check.
        var feature = Services.GetService<EducationFeature>();
        // A missing EducationFeature counts as off, the same as Enabled false.
        if (feature?.Enabled != true)
        {
            Disabled = true;
            // Clear IsLoading on each early return, since the base initialisation that would
            // normally finish loading is skipped.
            IsLoading = false;
            return;
        }
        if (AuthenticationStateTask is not null)
        {
            var state = await AuthenticationStateTask;
            SignedInUser = state.User.Identity?.Name;
        }

        // Settings are read only for gated pages; ungated pages keep the default EduSettings.
        if (SwitchedOnBy is not null)
        {
            // The context is disposed as soon as the settings are read, so it is never held for
            // the page's lifetime.
            await using var context = await DbFactory.CreateDbContextAsync();
            Settings = await FeeRules.SettingsAsync(context);
            if (!SwitchedOnBy(Settings))
            {
                SwitchedOff = true;
                IsLoading = false;
                return;
            }
        }
        await base.OnInitializedAsync();
    }

    /// <summary>The switch from the school's settings this page is gated by; none where the page
    /// is always shown.</summary>
    protected virtual Func<EduSettings, bool>? SwitchedOnBy => null;

    /// <summary>The page's switch is off, from the school's settings.</summary>
    protected bool SwitchedOff { get; private set; }

    /// <summary>Stamps who created a new Education record, or who last updated an existing one.</summary>
    protected override void PrepareForSave(TEntity entity)
    {
        // Id 0 marks a record not yet saved, so it gets CreatedBy, kept if already set; a saved
        // one has UpdatedBy overwritten, even with null when nobody is signed in.
        if (entity is EduEntity recorded)
            if (recorded.Id == 0) { recorded.CreatedBy ??= SignedInUser; }
            else { recorded.UpdatedBy = SignedInUser; }
    }

    /// <summary>Whether the staff link is registered.</summary>
    protected bool HasStaff => Services.GetService<Best.EducationStaff.EduStaffLink>() is not null;

    /// <summary>Posts a saved document to Accounting where that module is there; where the post is
    /// refused or fails, the document stays saved and a warning is shown.</summary>
    protected async Task PostToBooksAsync(string documentKind, int id)
    {
        var accounting = Services.GetService<Best.EducationAccounting.EduAccountingService>();
        // A failed post never undoes the save; both a refusal and an exception become a warning. A
        // refusal shows only its first problem.
        if (accounting is null) return;  // no accounting here - the document stands
        try { var done = await accounting.SyncAsync(documentKind, id, SignedInUser); if (!done.Ok) ShowWarning($"Saved, but not posted to Accounting: {done.Problems[0]} It waits under Education Settings."); }
        catch (Exception ex) { ShowWarning($"Saved, but not posted to Accounting: {ex.GetBaseException().Message} It waits under Education Settings."); }
    }

    /// <summary>A SQL LIKE pattern from free text - the person's own wildcards neutralised, so a filter
    /// finds only the substring wanted.</summary>
    protected static string LikePattern(string text)
        => "%" + text
            .Replace("[", "[[]")     // the pattern's own wildcards, neutralised - the record's text
            .Replace("%", "[%]")     // stands for itself, so a filter finds the substring it names,
            .Replace("_", "[_]")     // across the text's own leading and trailing spaces too
        + "%";

    protected EduSettings Settings { get; private set; } = new();
}
