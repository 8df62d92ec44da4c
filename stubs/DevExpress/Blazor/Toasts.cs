// Stands in for DevExpress.Blazor's toast notifications (IToastNotificationService, ToastOptions) and its
// dialog service (IDialogService.ConfirmAsync with MessageBoxOptions): per-circuit services whose messages
// the DxToastProvider and DxDialogProvider components, placed once in the layout, show.
namespace DevExpress.Blazor;

public interface IToastNotificationService
{
    void ShowToast(ToastOptions options);
}

public class ToastOptions
{
    public string? Title { get; set; }
    public string? Text { get; set; }
    public ToastRenderStyle RenderStyle { get; set; } = ToastRenderStyle.Primary;
    public bool ShowCloseButton { get; set; } = true;
    /// <summary>How long the toast stays; five seconds when not set, and a zero time keeps it until closed.</summary>
    public TimeSpan? DisplayTime { get; set; }
}

public interface IDialogService
{
    /// <summary>Asks the question in a modal box; true when the OK button is pressed.</summary>
    Task<bool> ConfirmAsync(MessageBoxOptions options);
}

public class MessageBoxOptions
{
    public string? Title { get; set; }
    public string? Text { get; set; }
    public string OkButtonText { get; set; } = "OK";
    public string CancelButtonText { get; set; } = "Cancel";
}

internal sealed class ToastNotificationService : IToastNotificationService
{
    private readonly List<ToastOptions> waiting = new();
    private Action<ToastOptions>? shown;

    public void ShowToast(ToastOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        lock (waiting)
        {
            // A toast raised before the provider is on the page is kept and shown once it is.
            if (shown is null) { waiting.Add(options); return; }
        }
        shown(options);
    }

    internal void Attach(Action<ToastOptions>? show)
    {
        List<ToastOptions> pending;
        lock (waiting)
        {
            shown = show;
            pending = show is null ? new() : new(waiting);
            if (show is not null) waiting.Clear();
        }
        foreach (var toast in pending) show!(toast);
    }
}

internal sealed class DialogService : IDialogService
{
    private Func<MessageBoxOptions, Task<bool>>? ask;

    public Task<bool> ConfirmAsync(MessageBoxOptions options) =>
        ask is { } a ? a(options) : throw new InvalidOperationException("A DxDialogProvider must be on the page to ask a question.");

    internal void Attach(Func<MessageBoxOptions, Task<bool>>? handler) => ask = handler;
}
