using Microsoft.AspNetCore.Components;

namespace Best.Controls;

/// <summary>
/// A right-aligned, two-decimal numeric grid column. Place it inside a grid's
/// <c>DxGridDataColumns</c>, alongside the Best.Controls date or text columns.
/// </summary>
public sealed partial class AmountColumn
{
    /// <summary>The grid's key expression for the value. Required.</summary>
    [Parameter, EditorRequired] public string FieldName { get; set; } = string.Empty;
    /// <summary>Column caption. Defaults to the grid's derived caption.</summary>
    [Parameter] public string? Caption { get; set; }
    /// <summary>Column width. Default 120px.</summary>
    [Parameter] public string Width { get; set; } = "120px";
    /// <summary>Anything else is forwarded to the generated grid column.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }
}
