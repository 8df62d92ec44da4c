/*
 * Renders a DevExpress combo box over the PayMode values, leaving Deposit out unless it is already
 * the bound Value; when it is, the box is read-only, so Deposit can be shown but not chosen. The
 * list and the read-only flag are recomputed from Value on each render. Picks go straight to
 * ValueChanged, so the parent owns the value.
 */
using DevExpress.Blazor;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// A dropdown of the payment modes. The Company mode is offered only when it
/// is already the value, and the box is then read-only.
/// </summary>
public class EduPayModeBox : ComponentBase
{
    [Parameter]
    public PayMode Value { get; set; }

    [Parameter]
    public EventCallback<PayMode> ValueChanged { get; set; }

    [Parameter]
    public string? InputId { get; set; }

    // The Company mode is left out unless it is the current value.
    private IEnumerable<Choice> Choices =>
        Enum.GetValues<PayMode>()
            .Where(m => m != PayMode.Deposit || m == Value)
            .Select(m => new Choice(m, FeeRules.Label(m)));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxComboBox<Choice, PayMode>>(0);
        builder.AddComponentParameter(1, "Data", Choices);
        builder.AddComponentParameter(2, "TextFieldName", "Text");
        builder.AddComponentParameter(3, "ValueFieldName", "Value");
        builder.AddComponentParameter(4, "Value", Value);
        // Only forwards the picked mode. Value itself changes when the parent passes the new mode
        // back in.
        builder.AddComponentParameter(5, "ValueChanged",
            EventCallback.Factory.Create<PayMode>(this, mode => ValueChanged.InvokeAsync(mode)));
        builder.AddComponentParameter(6, "InputId", InputId);
        builder.AddComponentParameter(7, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(8, "ReadOnly", Value == PayMode.Deposit);
        builder.AddComponentParameter(9, "SearchMode", ListSearchMode.AutoSearch);
        // Together with StartsWith below, typing narrows the list to labels that begin with the
        // typed text.
        builder.AddComponentParameter(10, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
        builder.AddComponentParameter(11, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
        builder.AddComponentParameter(12, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.CloseComponent();
    }

    /// <summary>
    /// One row of the list. TextFieldName and ValueFieldName above name its Text and Value
    /// properties as strings, so renaming either breaks the binding.
    /// </summary>
    public sealed record Choice(PayMode Value, string Text);
}
