/*
 * Describes the Contracting module to the mobile shell: fixed key, title, description, icon and
 * sort position, with the entity list taken live from the injected catalog. Opening the module
 * pushes a landing page that receives the session and this module.
 */
using Microsoft.Maui.Controls;
using Best.Mobile.Core;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

namespace Best.Mobile.Contracting;

/// <summary>The Contracting module - suppliers, customers, projects, proposals, invoices, receipts,
/// expenses and purchase bills.</summary>
public sealed class ContractingModule(ContractingCatalog catalog) : IMobileModule
{
    public string Key => "Contracting";
    public string Title => "Contracting";
    public string Description => "Customers, projects, proposals, invoices, receipts, expenses, purchase bills.";
    public string Icon => "contract";
    public int SortOrder => 1;
    /// <summary>
    /// Reads the catalog on every access rather than keeping a copy, so the module always reports
    /// whatever the catalog's All list holds.
    /// </summary>
    public IReadOnlyList<EntityDef> Entities => catalog.All;

    public Task OpenAsync(INavigation navigation, SessionService session)
        => navigation.PushAsync(new ModuleLandingPage(session, this));
}
