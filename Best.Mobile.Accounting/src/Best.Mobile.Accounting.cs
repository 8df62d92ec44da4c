namespace Best.Mobile.Accounting;

using Microsoft.Maui.Controls;
using Best.Mobile.Core;
using Model = Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

/// <summary>The accounting module.</summary>
public sealed class AccountingModule : IMobileModule
{
    /// <summary>Module key.</summary>
    public string Key => "Accounting";

    /// <summary>Landing-page title.</summary>
    public string Title => "Accounting";

    /// <summary>Landing-page description.</summary>
    public string Description => "Cash and bank books: vouchers, the chart, cost centres.";

    /// <summary>Icon name.</summary>
    public string Icon => "calculator";

    /// <summary>Where this module sits in the landing page.</summary>
    public int SortOrder => 3;

    /// <summary>
    /// Set only by the constructor, which does not check for null, so a null catalog fails only
    /// when Entities is first read. Entities reads catalog.All on every access and does not copy
    /// it, so callers see whatever list the catalog exposes at that moment.
    /// </summary>
    private AccountingCatalog catalog;

    /// <summary>Builds with the module's entity catalog.</summary>
    public AccountingModule(AccountingCatalog catalog) => this.catalog = catalog;

    /// <summary>The module's entities.</summary>
    public IReadOnlyList<Model.EntityDef> Entities => catalog.All;

    /// <summary>Opens the module landing page.</summary>
    public Task OpenAsync(INavigation navigation, SessionService session) =>
        navigation.PushAsync(new ModuleLandingPage(session, this));
}
