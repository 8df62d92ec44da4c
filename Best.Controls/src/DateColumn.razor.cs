using Microsoft.AspNetCore.Components;

namespace Best.Controls;

/// <summary>
/// A narrow date grid column that shows just the date, never the time of day.
/// Place it inside a grid's <c>DxGridDataColumns</c>. For Created and Updated,
/// which are timestamps, use <see cref="AuditColumns"/> instead.
/// </summary>
public sealed partial class DateColumn
{
    /// <summary>The grid's key expression for the date. Required.</summary>
    [Parameter, EditorRequired] public string FieldName { get; set; } = string.Empty;
    /// <summary>Column caption. Defaults to the grid's derived caption.</summary>
    [Parameter] public string? Caption { get; set; }
    /// <summary>Column width. Default 105px.</summary>
    [Parameter] public string Width { get; set; } = "105px";
    /// <summary>Anything else is forwarded to the generated grid column.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }
}
