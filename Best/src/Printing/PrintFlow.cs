using DevExpress.Blazor;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Best.Printing;

/// <summary>
/// The one place a crew's print button goes from a click to a resolved outcome, for
/// anything a page can name as a <see cref="PrintJob"/>. Direct print is tried first — a
/// queued job is the whole point of choosing a printer — and only when it fails does the
/// same destination the button always had open: the PDF download.
///
/// Kept out of the page ON PURPOSE. There is one flow and one fallback, so every print
/// button words its outcome the same way.
///
/// One registration, two users: the page resolves this scoped for its <c>[Inject]</c>
/// fields, and <see cref="PrintQueueRunner"/> resolves it <i>inside</i> the window it
/// opened for a queued item. Two copies would each own their own toast service, and the
/// crew would see one outcome land in a backstage tab they never look at.
/// </summary>
public class PrintFlow
{
    private readonly IDirectPrintService printService;
    private readonly DocumentReportBuilder builder;
    private readonly IToastNotificationService toasts;
    private readonly IJSRuntime js;
    private readonly ILogger<PrintFlow>? logger;

    public PrintFlow(
        IDirectPrintService printService,
        DocumentReportBuilder builder,
        IToastNotificationService toasts,
        IJSRuntime js,
        ILogger<PrintFlow>? logger = null)
    {
        this.printService = printService;
        this.builder = builder;
        this.toasts = toasts;
        this.js = js;
        this.logger = logger;
    }

    /// <summary>
    /// Print one document and say what happened. This never throws, because a print
    /// button has no caller that could do anything useful with an exception — it would
    /// become an unhandled Razor circuit error instead of the sentence the crew needed.
    /// </summary>
    public async Task<PrintResult> RunAsync(PrintJob job, string? printerName, string label)
    {
        PrintResult result;
        try
        {
            // A null printer name is passed straight through to the service.
            result = await printService.PrintAsync(job, printerName);
        }
        catch (Exception ex)
        {
            // The service's own contract is that it never throws — it returns a reason —
            // but this is the last line between a genuine bug there and a dead circuit.
            logger?.LogWarning(ex, "Direct print service threw for {Kind} {Id}", job.Kind, job.Id);
            // A throw is turned into an ordinary failure, so the PDF fallback runs for it as for
            // any returned reason.
            result = PrintResult.Failed(PrintPreflight.ReasonFor(ex, printerName));
        }

        if (result.Success)
        {
            // The quoted name comes from the result, which may differ from the name that was asked
            // for.
            var where = string.IsNullOrWhiteSpace(result.PrinterUsed)
                ? "the printer"
                : $"\"{result.PrinterUsed}\"";
            Toast($"Sent {label} to {where}.", ToastRenderStyle.Success);
            return result;
        }

        // A failure with no reason still produces a sentence, never an empty pair of brackets.
        await FallbackAsync(job, label, result.Reason ?? "unknown error");
        // The failed result is returned even when the PDF was saved, so the caller still sees that
        // printing did not happen.
        return result;
    }

    /// <summary>Save the document as a PDF — the destination every print button had
    /// before direct printing existed, reached for exactly when direct printing is unusable.</summary>
    private async Task FallbackAsync(PrintJob job, string label, string reason)
    {
        try
        {
            var built = await builder.BuildPdfAsync(job);
            // A build that yields nothing is reported without attempting a download.
            if (built is not (var bytes, var fileName))
            {
                Toast($"Could not print {label} ({reason}), and its PDF could not be made.",
                    ToastRenderStyle.Danger);
                return;
            }

            await using var stream = new MemoryStream(bytes);
            using var streamRef = new DotNetStreamReference(stream);
            // Streamed through a reference rather than passed as a byte array, and both the stream
            // and the reference are disposed once the call returns.
            await js.InvokeVoidAsync("vkDownload.save", fileName, streamRef, "application/pdf");
            Toast($"Could not print ({reason}). The PDF was saved to your Downloads folder.",
                ToastRenderStyle.Warning);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "The fallback PDF for {Kind} {Id} failed", job.Kind, job.Id);
            // Any failure in the fallback ends as a toast, keeping the promise that this flow
            // never throws.
            Toast($"Could not print {label} ({reason}), and its PDF could not be saved.",
                ToastRenderStyle.Danger);
        }
    }

    /// <summary>
    /// Failures stay on screen twice as long as successes, 12 seconds against 6, since they carry a
    /// reason to act on.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style) =>
        toasts.ShowToast(new ToastOptions
        {
            Text = text,
            RenderStyle = style,
            ShowCloseButton = true,
            DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 6 : 12)
        });
}
