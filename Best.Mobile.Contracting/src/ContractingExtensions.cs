/*
 * Registers the Contracting module with the MAUI app's services as singletons, so one catalog
 * instance backs the module throughout the app's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Best.Mobile.Core;

namespace Best.Mobile.Contracting;

/// <summary>Plug-in wiring - registers the Contracting module (catalog + module).</summary>
public static class ContractingExtensions
{
    public static MauiAppBuilder UseBestContracting(this MauiAppBuilder builder)
    {
        builder.Services.AddSingleton<ContractingCatalog>();
        // Registered as an IMobileModule so it joins the other modules the app resolves through
        // that interface; ContractingModule receives the catalog singleton above through its
        // constructor.
        builder.Services.AddSingleton<IMobileModule, ContractingModule>();
        return builder;
    }
}
