// Stands in for the DevExpress service registrations the site makes at start: AddDevExpressBlazor and
// AddDevExpressServerSideBlazorReportViewer put the stand-in's toast and dialog services in place (one per
// circuit); the report viewer needs nothing more.
using DevExpress.Blazor;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

public static class DevExpressServiceCollectionExtensions
{
    public static IServiceCollection AddDevExpressBlazor(this IServiceCollection services)
    {
        services.TryAddScoped<IToastNotificationService, ToastNotificationService>();
        services.TryAddScoped<IDialogService, DialogService>();
        return services;
    }

    public static IServiceCollection AddDevExpressServerSideBlazorReportViewer(this IServiceCollection services) =>
        services.AddDevExpressBlazor();
}
