// Stands in for the DevExpress.Blazor grid column and summary components (DxGridDataColumn,
// DxGridSelectionColumn, DxGridSummaryItem): they draw nothing themselves but tell the DxGrid around them
// what to show: field, caption, width, format, alignment, sort permission and cell template.
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace DevExpress.Blazor;

public abstract class DxGridColumn : ComponentBase, IDisposable
{
    [CascadingParameter] internal DxGrid? Grid { get; set; }

    [Parameter] public string? Caption { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public int? MinWidth { get; set; }
    [Parameter] public int VisibleIndex { get; set; } = -1;
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public string? CssClass { get; set; }

    /// <summary>Anything else a caller passes is accepted and ignored.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    internal int Order { get; set; }
    internal string Key { get; } = Guid.NewGuid().ToString("N");
    private string? shape;

    /// <summary>An empty marker whose place in the page tells the grid where the column was declared.</summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "i");
        builder.AddAttribute(1, "data-dxs-col", Key);
        builder.CloseElement();
    }

    protected override void OnInitialized() => Grid?.AddColumn(this);

    /// <summary>A column wrapped by another component (a date, amount or enum column) gets what the page
    /// wrote on the wrapper through its captured attributes, where markup gives every value as text:
    /// such text is turned into the parameter's own type (VisibleIndex="2", AllowSort="false").</summary>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        static Type? TypeOf(DxGridColumn column, string name) =>
            column.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.PropertyType;
        var asText = false;
        foreach (var p in parameters)
            asText |= p.Value is string && TypeOf(this, p.Name) is { } t && t != typeof(string) && t != typeof(object);
        if (!asText) return base.SetParametersAsync(parameters);
        var unmatched = new Dictionary<string, object>();
        foreach (var p in parameters)
        {
            var property = GetType().GetProperty(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property is null || property.Name == nameof(AdditionalAttributes)) { unmatched[p.Name] = p.Value; continue; }
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var value = p.Value is string text && type != typeof(string) && type != typeof(object)
                ? type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture)
                : p.Value;
            property.SetValue(this, value);
        }
        AdditionalAttributes = unmatched;
        return base.SetParametersAsync(ParameterView.Empty);
    }

    protected override void OnParametersSet()
    {
        // The grid draws from the columns' parameters; a column whose shape changed asks it to draw again.
        var now = Shape();
        if (shape is not null && now != shape) Grid?.Refresh();
        shape = now;
    }

    protected virtual string Shape() => $"{Caption}|{Width}|{MinWidth}|{VisibleIndex}|{Visible}|{CssClass}";

    internal string? HeaderStyle =>
        Html.Classes(Width is null ? null : "width:" + Width + ";", MinWidth is null ? null : $"min-width:{MinWidth}px;");

    public void Dispose() => Grid?.RemoveColumn(this);
}

public class DxGridDataColumn : DxGridColumn
{
    [Parameter] public string? FieldName { get; set; }
    [Parameter] public string? DisplayFormat { get; set; }
    [Parameter] public GridTextAlignment TextAlignment { get; set; }
    [Parameter] public bool? AllowSort { get; set; }
    [Parameter] public GridUnboundColumnType UnboundType { get; set; }
    [Parameter] public RenderFragment<GridDataColumnCellDisplayTemplateContext>? CellDisplayTemplate { get; set; }

    protected override string Shape() => base.Shape() + $"|{FieldName}|{DisplayFormat}|{TextAlignment}|{AllowSort}";

    /// <summary>The caption the column shows: its own, or the field name split into words ("SerialNumber" reads "Serial Number").</summary>
    internal string HeaderText => Caption ?? System.Text.RegularExpressions.Regex.Replace(FieldName ?? string.Empty, "(?<=[a-z])(?=[A-Z])", " ");

    internal object? ValueOf(object item) => UnboundType != default || FieldName is null ? Fields.Get(item, FieldName) : Fields.Get(item, FieldName);

    internal string Format(object? value) => Formatting.Display(value, DisplayFormat);

    internal bool RightAligned(object? sample) => TextAlignment == GridTextAlignment.Right
        || (TextAlignment == GridTextAlignment.Auto && sample is int or long or decimal or double or float or short);
}

public class DxGridSelectionColumn : DxGridColumn
{
    [Parameter] public bool AllowSelectAll { get; set; }
}

public class DxGridSummaryItem : ComponentBase, IDisposable
{
    [CascadingParameter] internal DxGrid? Grid { get; set; }

    [Parameter] public string? FieldName { get; set; }
    [Parameter] public GridSummaryItemType SummaryType { get; set; }
    [Parameter] public string? DisplayText { get; set; }
    [Parameter] public string? ValueDisplayFormat { get; set; }

    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void OnInitialized() => Grid?.AddSummary(this);

    public void Dispose() => Grid?.RemoveSummary(this);

    /// <summary>The total over the rows, shown through DisplayText ("{0:N2}") or ValueDisplayFormat.</summary>
    internal string Compute(IEnumerable<object> rows)
    {
        var values = rows.Select(r => Fields.Get(r, FieldName)).Where(v => v is not null).ToList();
        object? result = SummaryType switch
        {
            GridSummaryItemType.Count => values.Count,
            GridSummaryItemType.Sum => values.Sum(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)),
            GridSummaryItemType.Avg => values.Count == 0 ? null : values.Average(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)),
            GridSummaryItemType.Min => values.Count == 0 ? null : values.Min(),
            GridSummaryItemType.Max => values.Count == 0 ? null : values.Max(),
            _ => null,
        };
        if (result is null) return string.Empty;
        if (!string.IsNullOrEmpty(DisplayText) && DisplayText.Contains('{'))
            return string.Format(CultureInfo.CurrentCulture, DisplayText, result);
        return Formatting.Display(result, ValueDisplayFormat);
    }
}
