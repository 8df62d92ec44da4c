using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Best.Controls;

/// <summary>
/// View-only display of a secret value behind a show/hide toggle - masked
/// until revealed - with a copy-to-clipboard button.
/// </summary>
public partial class SecretValue
{
    [Inject] private IJSRuntime JS { get; set; }

    // The secret to display, and to copy when asked. Never mutated here.
    [Parameter, EditorRequired] public string Value { get; set; } = string.Empty;

    // Whether the value starts out masked; read only on the first parameter set.
    [Parameter] public bool Masked { get; set; } = true;

    // InputId goes on the value's own span, Id on the wrapper. KeepPrefix names
    // a leading run of characters left visible when masking, e.g. "ok:".
    [Parameter] public string InputId { get; set; }
    [Parameter] public string Id { get; set; }
    [Parameter] public string Label { get; set; }
    [Parameter] public string KeepPrefix { get; set; }
    [Parameter] public string CssClass { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object> AdditionalAttributes { get; set; }

    private bool revealed;
    private bool copied;
    private bool initialised;

    protected override void OnParametersSet()
    {
        if (!initialised)
        {
            initialised = true;
            // Read only once, so a later change to Masked does not override the user's toggle.
            revealed = !Masked;
        }
    }

    /// <summary>
    /// The value as it should be shown while hidden.
    /// </summary>
    public string MaskedText => Mask(Value, KeepPrefix);

    /// <summary>
    /// Masks letters and digits as bullets, keeping punctuation so the shape stays readable. A
    /// prefix matched case-insensitively is kept in the value's own casing: "OK:ab-12" with "ok:"
    /// gives "OK:••-••". Null or empty input gives an empty string.
    /// </summary>
    public static string Mask(string value, string keepPrefix = null)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var shown = !string.IsNullOrEmpty(keepPrefix)
            && value.StartsWith(keepPrefix, StringComparison.OrdinalIgnoreCase)
            ? value[..keepPrefix.Length]
            : string.Empty;
        var rest = value[shown.Length..];

        return shown + new string(rest.Select(c => char.IsLetterOrDigit(c) ? '•' : c).ToArray());
    }

    private async Task CopyAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Value);
            copied = true;
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
            copied = false;
        }

        if (copied)
        {
            // Resets the "Copied" label after 1.5 seconds; InvokeAsync brings the change back onto
            // the renderer's context, since the continuation runs elsewhere.
            _ = Task.Delay(1500).ContinueWith(_ => InvokeAsync(() =>
            {
                copied = false;
                StateHasChanged();
            }));
        }
    }
}
