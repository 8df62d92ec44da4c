// Stands in for the DevExpress.Blazor grid column and summary components (DxGridDataColumn,
// DxGridSelectionColumn, DxGridSummaryItem): they draw nothing themselves but tell the DxGrid around them
// what to show: field, caption, width, format, alignment, sort permission and cell template.
using System.Globalization;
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

    /// <summary>
    /// A column that wraps this one (an amount or date column) hands the caller's VisibleIndex on among its
    /// other attributes, as the text written in the markup; it is read as the number it spells.
    /// </summary>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        if (!parameters.TryGetValue<object>(nameof(VisibleIndex), out var index) || index is not string text)
            return base.SetParametersAsync(parameters);
        var direct = new Dictionary<string, object?>();
        foreach (var parameter in parameters)
        {
            if (parameter.Cascading) { if (parameter.Value is DxGrid grid) Grid = grid; }
            else direct[parameter.Name] = parameter.Name == nameof(VisibleIndex) ? int.Parse(text, CultureInfo.InvariantCulture) : parameter.Value;
        }
        return base.SetParametersAsync(ParameterView.FromDictionary(direct));
    }

    protected override void OnInitialized() => Grid?.AddColumn(this);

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

    /// <summary>The cell's value; a column without a field (a spacer, or one drawn by its template) has none.</summary>
    internal object? ValueOf(object item) => FieldName is null ? null : Fields.Get(item, FieldName);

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
