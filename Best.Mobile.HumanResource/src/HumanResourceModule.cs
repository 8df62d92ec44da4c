/*
 * Presents the catalog's entities as an IMobileModule with a fixed key, title, icon and sort
 * order; opening it pushes a landing page built from the session and this module.
 */
using Microsoft.Maui.Controls;
using Best.Mobile.Core;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Services;
using Best.Mobile.Core.Pages;

namespace Best.Mobile.HumanResource;

/// <summary>The Human Resource module - departments, employees, attendance, leave and salary payments.</summary>
public sealed class HumanResourceModule : IMobileModule
{
    private readonly HumanResourceCatalog catalog;

    public HumanResourceModule(HumanResourceCatalog catalog) => this.catalog = catalog;

    public string Key => "HumanResource";
    public string Title => "Human Resource";
    public string Description => "Departments, employees, attendance, leave, salary payments.";
    public string Icon => "employee";
    public int SortOrder => 2;
    /// <summary>
    /// Returns the catalog's list directly, so its order is the order of the entities.
    /// </summary>
    public IReadOnlyList<EntityDef> Entities => catalog.All;

    /// <summary>
    /// Pushes onto the given navigation stack; the returned task completes when the push does.
    /// </summary>
    public Task OpenAsync(INavigation navigation, SessionService session)
        => navigation.PushAsync(new ModuleLandingPage(session, this));
}
