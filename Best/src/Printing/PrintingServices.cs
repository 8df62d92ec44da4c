using Microsoft.Extensions.DependencyInjection;

namespace Best.Printing;

public static class PrintingServices
{
    /// <summary>
    /// Registers direct printing on the host's DevExpress pipeline; pages ask
    /// <see cref="IDirectPrintService"/> rather than naming a printer library.
    /// </summary>
    public static IServiceCollection AddDirectPrinting(this IServiceCollection services)
    {
        // The catalog, printer, builder and service are shared across all circuits, so none of
        // them may hold per-user state.
        services.AddSingleton<IPrinterCatalog, WindowsPrinterCatalog>();
        services.AddSingleton<IReportPrinter, DevExpressReportPrinter>();
        services.AddSingleton<DocumentReportBuilder>();
        services.AddSingleton<IDirectPrintService, DirectPrintService>();
        // Per-circuit: it holds no state, and its two users — the page and the print
        // spool's tab — must see the same toast service. Singleton would cross circuits.
        services.AddScoped<PrintFlow>();
        return services;
    }
}
