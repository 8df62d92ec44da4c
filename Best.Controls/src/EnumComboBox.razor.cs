/*
 * Wraps a DevExpress DxComboBox whose items are EnumOption<TEnum>.All, showing each option's Text
 * and binding on its Value, so a host can two-way bind an enum through Value, ValueChanged and
 * ValueExpression. The remaining parameters are forwarded unchanged, and any unmatched attributes
 * are passed on to the inner combo box.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Best.Controls;

// Renders an ordinary (non-nullable) C# enum value as a searchable DxComboBox listing all of the
// enum's options.
public class EnumComboBox<TEnum> : ComponentBase where TEnum : struct, Enum {
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<DxComboBox<EnumOption<TEnum>, TEnum>>(0);
        builder.AddComponentParameter(1, "Data", EnumOption<TEnum>.All);
        builder.AddComponentParameter(2, "TextFieldName", "Text");
        builder.AddComponentParameter(3, "ValueFieldName", "Value");
        builder.AddComponentParameter(4, "Value", Value);
        // The host's callback is handed to the combo box; this component keeps no copy of the
        // selection, so the shown value only moves when the host passes a new Value back.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<TEnum>(this, ValueChanged));
        builder.AddComponentParameter(6, "ValueExpression", ValueExpression);
        builder.AddComponentParameter(7, "SearchMode", ListSearchMode.AutoSearch);
        // Typing narrows the list to options whose text begins with the typed characters: "Ac"
        // keeps "Active" but not "Inactive".
        builder.AddComponentParameter(8, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
        builder.AddComponentParameter(9, "InputId", InputId);
        builder.AddComponentParameter(10, "NullText", NullText);
        builder.AddComponentParameter(11, "CssClass", CssClass);
        builder.AddComponentParameter(12, "Enabled", Enabled);
        builder.AddComponentParameter(13, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(14, "ClearButtonDisplayMode", ClearButtonDisplayMode);
        builder.AddComponentParameter(15, "ValidationEnabled", ValidationEnabled);
        // These are added after the explicit parameters, so a captured attribute with the same
        // name as one of them takes precedence.
        builder.AddMultipleAttributes(16, AdditionalAttributes);
        builder.CloseComponent();
    }

    [Parameter] public TEnum Value { get; set; }
    [Parameter] public EventCallback<TEnum> ValueChanged { get; set; }
    [Parameter] public Expression<Func<TEnum>>? ValueExpression { get; set; }

    [Parameter] public string? InputId { get; set; }
    [Parameter] public string? NullText { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public bool ReadOnly { get; set; } = false;
    [Parameter] public DataEditorClearButtonDisplayMode ClearButtonDisplayMode { get; set; } = DataEditorClearButtonDisplayMode.Auto;
    [Parameter] public bool ValidationEnabled { get; set; } = true;
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }
}
