/*
 * Renders a DevExpress DxComboBox over AccountHeadOption items and passes this component's
 * parameters through to it. Callers bind a string code, while users see and filter by each
 * option's Text. Two-way binding runs through Value, ValueChanged and ValueExpression, which reach
 * the inner combo unchanged. The validation icon and clear button are switched off.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq.Expressions;

namespace Best.Controls;

/// <summary>
/// Account head selector that searches code and title together.
/// </summary>
public class AccountHeadCombo : ComponentBase
{
    [Parameter, EditorRequired]
    public IEnumerable<AccountHeadOption> Data { get; set; } = Array.Empty<AccountHeadOption>();

    [Parameter]
    public string Value { get; set; } = string.Empty;

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public Expression<Func<string>>? ValueExpression { get; set; }

    [Parameter]
    public string? InputId { get; set; }

    [Parameter]
    public string? NullText { get; set; }

    [Parameter]
    public string? CssClass { get; set; }

    [Parameter]
    public bool AllowUserInput { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match this tree between renders.
        builder.OpenComponent<DxComboBox<AccountHeadOption, string>>(0);
        builder.AddComponentParameter(1, "Data", Data);
        // The displayed text and the bound value are read from the option's Text and Code
        // properties by name, so renaming either property breaks the combo without a compile
        // error.
        builder.AddComponentParameter(2, "TextFieldName", "Text");
        builder.AddComponentParameter(3, "ValueFieldName", "Code");
        builder.AddComponentParameter(4, "Value", Value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(6, "ValueExpression", ValueExpression);
        builder.AddComponentParameter(7, "InputId", InputId);
        builder.AddComponentParameter(8, "NullText", NullText);
        builder.AddComponentParameter(9, "CssClass", CssClass);
        builder.AddComponentParameter(10, "AllowUserInput", AllowUserInput);
        builder.AddComponentParameter(11, "ShowValidationIcon", (bool?)false);
        builder.AddComponentParameter(12, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        // Contains filtering matches typed text anywhere in the display text. For example, typing
        // "cash" matches an option whose Text has "cash" in the middle.
        builder.AddComponentParameter(13, "FilteringMode", DataGridFilteringMode.Contains);
        // Any attribute the caller sets that matches none of the parameters above lands in
        // AdditionalAttributes and is passed on to the combo.
        builder.AddMultipleAttributes(14, AdditionalAttributes);
        builder.CloseComponent();
    }
}
