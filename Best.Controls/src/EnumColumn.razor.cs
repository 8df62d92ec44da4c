using Microsoft.AspNetCore.Components;

namespace Best.Controls;

/// <summary>
/// A grid column that shows an enum's friendly label instead of the raw
/// underlying name. Place it inside a grid's <c>DxGridDataColumns</c>.
/// </summary>
/// <typeparam name="TEnum">The enum driving the column.</typeparam>
public sealed partial class EnumColumn<TEnum> where TEnum : struct, Enum
{
    /// <summary>The grid's key expression for the enum value. Required.</summary>
    [Parameter, EditorRequired] public string FieldName { get; set; } = string.Empty;
    /// <summary>Column caption. Defaults to the grid's derived caption.</summary>
    [Parameter] public string? Caption { get; set; }
    /// <summary>Column width. Leave null for automatic sizing.</summary>
    [Parameter] public string? Width { get; set; }
    /// <summary>Anything else is forwarded to the generated grid column.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }
}
