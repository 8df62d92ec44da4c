using Microsoft.Extensions.Logging;

namespace Best.Printing;

/// <summary>Builds the document and sends it to the printer, without a UI.</summary>
public class DirectPrintService(IPrinterCatalog catalog, IReportPrinter printer,
    DocumentReportBuilder builder, ILogger<DirectPrintService>? logger = null) : IDirectPrintService
{
    /// <summary>How long to wait for the printer before giving up on the request, so an
    /// unresponsive printer cannot hold the server thread indefinitely.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);

    public IReadOnlyList<string> InstalledPrinters() => catalog.InstalledPrinters();

    /// <summary>Null when a direct print would succeed, otherwise the reason it cannot. Lets
    /// callers announce the outcome before the print runs asynchronously.</summary>
    public string? Problem(string? printerName) => PrintPreflight.Problem(catalog, printerName);

    /// <summary>Builds the document and prints it, returning the reason as a result instead of
    /// throwing when the print cannot be done.</summary>
    public async Task<PrintResult> PrintAsync(PrintJob job, string? printerName, CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs the same checks callers can run through Problem, so nothing is built when the
            // print could not succeed anyway.
            if (Problem(printerName) is { } problem) return PrintResult.Failed(problem);

            using var built = await builder.BuildAsync(job, cancellationToken);
            if (built is null) return PrintResult.Failed("the document could not be found");

            // Only a trimmed, non-blank name goes to the printer. Null leaves the choice of
            // printer to the printer itself, and target is used only for logging and the result.
            var named = string.IsNullOrWhiteSpace(printerName) ? null : printerName.Trim();
            var target = named ?? catalog.DefaultPrinter();

            // An unresponsive printer must not hold the request.
            var work = Task.Run(() => printer.PrintAsync(built.Report, named, cancellationToken), cancellationToken);
            // The delay shares the caller's token, so cancelling during the wait makes Task.Delay
            // throw, and the catch below reports it as a cancelled print.
            if (await Task.WhenAny(work, Task.Delay(Timeout, cancellationToken)) != work)
            {
                logger?.LogWarning("Direct print of {Kind} {Id} to {Printer} timed out after {Timeout}",
                    job.Kind, job.Id, target, Timeout);
                // Observes the abandoned task's exception so a later fault is not reported as
                // unobserved. The task itself keeps running, since nothing here can stop the print
                // call.
                _ = work.ContinueWith(
                    t => t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
                return PrintResult.Failed($"the printer did not respond within {Timeout.TotalSeconds:0} seconds");
            }

            await work;
            return PrintResult.Ok(target);
        }
        catch (OperationCanceledException)
        {
            return PrintResult.Failed("the print was cancelled");
        }
        catch (Exception ex)
        {
            // Logs the name as given, which is null when the default printer was meant.
            logger?.LogWarning(ex, "Direct print of {Kind} {Id} to {Printer} failed", job.Kind, job.Id, printerName);
            return PrintResult.Failed(PrintPreflight.ReasonFor(ex, printerName));
        }
    }
}

/// <summary>Everything that makes a direct print fail, checked before anything is printed.</summary>
public static class PrintPreflight
{
    /// <summary>What stops a document from reaching the named printer, or null when it can.</summary>
    public static string? Problem(IPrinterCatalog catalog, string? printerName)
    {
        if (!catalog.IsSupported) return "direct printing works only on Windows";

        var installed = catalog.InstalledPrinters();
        if (installed.Count == 0) return "no printers are installed on the server computer";

        if (string.IsNullOrWhiteSpace(printerName))
        {
            var defaultPrinter = catalog.DefaultPrinter();
            if (string.IsNullOrWhiteSpace(defaultPrinter))
                return "the server computer has no default printer set";

            var state = catalog.NotReadyReason(defaultPrinter);
            return state is null ? null : $"the default printer \"{defaultPrinter}\" is {state}";
        }

        var name = printerName.Trim();
        // The name is matched without regard to case. A name that is installed but only differs in
        // case still passes.
        if (!installed.Any(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)))
            return $"printer \"{name}\" was not found on the server computer";

        var notReady = catalog.NotReadyReason(name);
        return notReady is null ? null : $"printer \"{name}\" is {notReady}";
    }

    /// <summary>Says why a direct print failed, in words that can be shown to the person waiting
    /// for their document to come out.</summary>
    public static string ReasonFor(Exception ex, string? printerName)
    {
        var printer = string.IsNullOrWhiteSpace(printerName)
            ? "the default printer"
            : $"printer \"{printerName.Trim()}\"";
        // Uses the innermost exception because wrappers such as AggregateException or
        // TargetInvocationException hide the type that decides the message.
        var inner = ex.GetBaseException();

        return inner switch
        {
            UnauthorizedAccessException => $"access to {printer} was denied for the server's service",
            System.Drawing.Printing.InvalidPrinterException =>
                $"{printer} is not available (offline or not installed)",
            System.ComponentModel.Win32Exception =>
                $"{printer} is not available (offline or not installed)",
            TimeoutException => $"{printer} did not respond in time",
            PlatformNotSupportedException => "direct printing works only on Windows",
            _ => Short(inner.Message)
        };
    }

    private static string Short(string message)
    {
        // Keeps only the first non-blank line. A message with no text becomes "unknown error".
        var first = message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "unknown error";

        // Caps the reason at 120 characters. For example, a 200-character line keeps its first 117
        // characters and adds "...", making exactly 120.
        return first.Length <= 120 ? first : first[..117] + "...";
    }
}
