/*
 * Registers the accounting catalog and module as singletons in a MAUI app's services, returning
 * the builder so setup calls can chain.
 */
using Best.Mobile.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Mobile.Accounting;

public static class AccountingExtensions
{
    public static Microsoft.Maui.Hosting.MauiAppBuilder UseBestAccounting(this Microsoft.Maui.Hosting.MauiAppBuilder builder)
    {
        builder.Services.AddSingleton<AccountingCatalog>();
        // Registered under the IMobileModule interface, so it is resolved through that interface
        // rather than by its concrete type.
        builder.Services.AddSingleton<IMobileModule, AccountingModule>();
        return builder;
    }
}
