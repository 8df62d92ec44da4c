using System.Collections.Generic;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;

namespace Best.Controls;

/// <summary>
/// One document attached per row: a file input with a download link to the
/// file already on the row and, once a file has been chosen, a note that it
/// will be attached on Save.
/// </summary>
public partial class SingleFileAttach
{
    /// <summary>Heading shown above the input.</summary>
    [Parameter] public string Label { get; set; }
    [Parameter] public string LabelCssClass { get; set; } = "fw-semibold mb-1";

    /// <summary>Classes for the wrapping element.</summary>
    [Parameter] public string CssClass { get; set; }

    /// <summary>Classes for the file input itself, e.g. "compact-file-input".</summary>
    [Parameter] public string InputCssClass { get; set; }

    /// <summary>
    /// Both limits are handed straight to the file input, which enforces them.
    /// </summary>
    [Parameter, EditorRequired] public List<string> AllowedExtensions { get; set; } = [];
    [Parameter, EditorRequired] public int MaxBytes { get; set; }

    // Passed on to the input as an attribute when set.
    [Parameter] public string SelectButtonText { get; set; }

    [Parameter] public EventCallback<FilesUploadingEventArgs> FilesUploading { get; set; }
    /// <summary>
    /// Raised when a file is removed from the input; the parent is expected to clear
    /// PendingFileName.
    /// </summary>
    [Parameter] public EventCallback FileRemoved { get; set; }

    /// <summary>The chosen file's name, or empty. Drives the pending/current note.</summary>
    [Parameter] public string PendingFileName { get; set; }
    [Parameter] public string PendingText { get; set; } = "Will be attached on Save";

    [Parameter] public string CurrentFileName { get; set; }
    [Parameter] public string CurrentFileUrl { get; set; }

    /// <summary>Bump to remount the input after the parent has cleared the pending file.</summary>
    [Parameter] public object ResetKey { get; set; }

    /// <summary>Content rendered above the input.</summary>
    [Parameter] public RenderFragment Preview { get; set; }

    [Parameter] public string Note { get; set; }

    /// <summary>
    /// Null when unset, so the input keeps its own button text; otherwise passed on under the
    /// parameter's name.
    /// </summary>
    private Dictionary<string, object> InputAttributes =>
        string.IsNullOrEmpty(SelectButtonText)
            ? null
            : new Dictionary<string, object> { [nameof(SelectButtonText)] = SelectButtonText };
}
