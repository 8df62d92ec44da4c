using Microsoft.AspNetCore.Components;

namespace Best.Controls;

/// <summary>
/// The host-side half of the filtered-or-all CSV export prompt.
/// <see cref="GridCsvExport"/> decides the prompt is needed (a narrowing search is
/// applied on a server grid) and raises <see cref="IGridExport.ExportChoiceOpen"/>;
/// drop this next to a grid that uses <see cref="GridCsvExport"/> and it is rendered
/// when that flag is set. It is a no-op when no prompt is pending.
/// </summary>
public sealed partial class ExportChoiceDialog
{
    /// <summary>The export coordinator raised by <see cref="GridCsvExport.Create"/>. Required.</summary>
    [Parameter, EditorRequired]
    public IGridExport Export { get; set; } = null!;

    /// <summary>Dialog title. Defaults to "Export to CSV".</summary>
    [Parameter]
    public string Title { get; set; } = "Export to CSV";
}
