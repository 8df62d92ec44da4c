/*
 * Registers the Human Resource catalog and module as singletons, so the module receives the one
 * shared catalog.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Best.Mobile.Core;

namespace Best.Mobile.HumanResource;

/// <summary>Plug-in wiring - registers the Human Resource module (catalog + module).</summary>
public static class HumanResourceExtensions
{
    public static MauiAppBuilder UseBestHumanResource(this MauiAppBuilder builder)
    {
        builder.Services.AddSingleton<HumanResourceCatalog>();
        // Registered as an IMobileModule, so it is one of possibly several modules resolved
        // through that interface.
        builder.Services.AddSingleton<IMobileModule, HumanResourceModule>();
        // Returns the same builder so registration calls can be chained.
        return builder;
    }
}
