/*
 * Binds an integer id to a DxComboBox over host-supplied items, listing each item's Display text
 * and storing its Id, with contains-style filtering. The host's wiring decides whether the
 * nullable or the non-nullable binding is used, and both branches forward the other parameters in
 * the same way. When AddContent is given, a button in the editor opens a DxPopup holding that
 * content. The content reports a saved id back through HandleSavedAsync, which closes the popup,
 * raises Added and selects the id through the same change path the combo box uses.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Best.Controls;

/// <summary>
/// The combo box reads the item fields by name, so TItem needs Id and Display members.
/// </summary>
public class LookupComboBox<TItem> : ComponentBase where TItem : class {
    const string PlusIconMarkup = "<svg width=\"11\" height=\"11\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><use href=\"_content/DevExpress.Blazor.Resources/dx-blazor.svg#dx-plus\"></use></svg>";

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // Each branch has its own sequence numbers, so switching between the int? and int bindings
        // replaces the combo box instead of reusing one of a different type. If the host binds
        // both, the nullable binding wins.
        if (IsNullable) {
            builder.OpenComponent<DxComboBox<TItem, int?>>(0);
            builder.AddComponentParameter(1, "Data", Data);
            builder.AddComponentParameter(2, "TextFieldName", "Display");
            builder.AddComponentParameter(3, "ValueFieldName", "Id");
            builder.AddComponentParameter(4, "Value", NullableValue);
            builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int?>(this, OnNullableValueChangedAsync));
            builder.AddComponentParameter(6, "ValueExpression", NullableValueExpression);
            builder.AddComponentParameter(7, "InputId", InputId);
            builder.AddComponentParameter(8, "CssClass", CssClass);
            builder.AddComponentParameter(9, "NullText", NullText);
            builder.AddComponentParameter(10, "FilteringMode", DataGridFilteringMode.Contains);
            builder.AddComponentParameter(11, "ClearButtonDisplayMode", ClearButtonDisplayMode);
            builder.AddComponentParameter(12, "ValidationEnabled", ValidationEnabled);
            builder.AddMultipleAttributes(13, AdditionalAttributes);
            // When AddButton is null, adding it as content renders nothing, so the combo box gets
            // an empty button slot.
            builder.AddAttribute(14, "Buttons", (RenderFragment)(buttons => buttons.AddContent(15, AddButton)));
            builder.CloseComponent();
        } else {
            builder.OpenComponent<DxComboBox<TItem, int>>(16);
            builder.AddComponentParameter(17, "Data", Data);
            builder.AddComponentParameter(18, "TextFieldName", "Display");
            builder.AddComponentParameter(19, "ValueFieldName", "Id");
            builder.AddComponentParameter(20, "Value", Value);
            builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<int>(this, OnValueChangedAsync));
            builder.AddComponentParameter(22, "ValueExpression", ValueExpression);
            builder.AddComponentParameter(23, "InputId", InputId);
            builder.AddComponentParameter(24, "CssClass", CssClass);
            builder.AddComponentParameter(25, "NullText", NullText);
            builder.AddComponentParameter(26, "FilteringMode", DataGridFilteringMode.Contains);
            builder.AddComponentParameter(27, "ClearButtonDisplayMode", ClearButtonDisplayMode);
            builder.AddComponentParameter(28, "ValidationEnabled", ValidationEnabled);
            builder.AddMultipleAttributes(29, AdditionalAttributes);
            builder.AddAttribute(30, "Buttons", (RenderFragment)(buttons => buttons.AddContent(31, AddButton)));
            builder.CloseComponent();
        }
        if (AddContent is not null) {
            builder.OpenComponent<DxPopup>(32);
            builder.AddComponentParameter(33, "HeaderText", $"New {ItemLabel}");
            builder.AddComponentParameter(34, "Width", "720px");
            builder.AddComponentParameter(35, "ShowFooter", false);
            builder.AddComponentParameter(36, "CloseOnEscape", true);
            builder.AddComponentParameter(37, "CloseOnOutsideClick", true);
            builder.AddComponentParameter(38, "CssClass", "lookup-add-popup");
            builder.AddComponentParameter(39, "Visible", popupVisible);
            // Keeps popupVisible in step when the popup closes itself through Escape or an outside
            // click. Without this, the next render would open it again.
            builder.AddComponentParameter(40, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool visible) => popupVisible = visible));
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(content => {
                // The dialog body exists only while the popup is shown, so its state is discarded
                // on close and it starts afresh at the next opening.
                if (popupVisible && AddContent is not null)
                    content.AddContent(42, AddContent(EventCallback.Factory.Create<int>(this, HandleSavedAsync)));
            }));
            builder.CloseComponent();
        }
    }

    // The nullable binding is used when the host binds NullableValue; otherwise Value is bound.
    bool IsNullable => NullableValueExpression is not null || NullableValueChanged.HasDelegate;

    // Show the add button only when AddContent is actually supplied.
    RenderFragment? AddButton => AddContent is null
        ? null
        : (buttonBuilder) => {
            buttonBuilder.OpenComponent<DxEditorButton>(43);
            buttonBuilder.AddComponentParameter(44, "CssClass", "lookup-add-btn");
            buttonBuilder.AddComponentParameter(45, "Tooltip", $"Add a new {ItemLabel}");
            buttonBuilder.AddComponentParameter(46, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPopup));
            // The button's content ignores its context and renders only the inline plus icon.
            buttonBuilder.AddAttribute(47, "ChildContent", (RenderFragment<RenderFragment>)(context => icon => icon.AddMarkupContent(48, PlusIconMarkup)));
            buttonBuilder.CloseComponent();
        };
    bool popupVisible = false;

    /// <summary>
    /// The new id is stored locally before the host is told, so this component renders it even
    /// before the host passes it back.
    /// </summary>
    Task OnValueChangedAsync(int value) {
        Value = value;
        return ValueChanged.InvokeAsync(value);
    }
    Task OnNullableValueChangedAsync(int? value) {
        NullableValue = value;
        return NullableValueChanged.InvokeAsync(value);
    }

    void OpenPopup() => popupVisible = true;
    /// <summary>
    /// Added is raised before the selection changes. A host handler can therefore refresh Data to
    /// include the new item before its id is selected.
    /// </summary>
    async Task HandleSavedAsync(int id) {
        popupVisible = false;
        await Added.InvokeAsync(id);
        // Uses the same test as rendering, so the id reaches whichever binding the host set up.
        if (IsNullable)
            await OnNullableValueChangedAsync(id);
        else
            await OnValueChangedAsync(id);
    }

    /// <summary>
    /// Defaults to an empty sequence, so the combo box shows no items when the host passes none.
    /// </summary>
    [Parameter] public IEnumerable<TItem> Data { get; set; } = Enumerable.Empty<TItem>();
    [Parameter] public int Value { get; set; }
    [Parameter] public EventCallback<int> ValueChanged { get; set; }
    [Parameter] public Expression<Func<int>>? ValueExpression { get; set; }
    [Parameter] public int? NullableValue { get; set; }
    [Parameter] public EventCallback<int?> NullableValueChanged { get; set; }
    [Parameter] public Expression<Func<int?>>? NullableValueExpression { get; set; }

    [Parameter] public string? InputId { get; set; }
    /// <summary>
    /// A host that sets CssClass replaces this default class rather than adding to it.
    /// </summary>
    [Parameter] public string? CssClass { get; set; } = "required-field";
    [Parameter] public string? NullText { get; set; }
    [Parameter] public DataEditorClearButtonDisplayMode ClearButtonDisplayMode { get; set; } = DataEditorClearButtonDisplayMode.Auto;
    [Parameter] public bool ValidationEnabled { get; set; } = true;
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    // Add-new support: the host supplies the create dialog body as AddContent, which is given a
    // callback to invoke with the new record's id on save. That closes the popup, raises Added and
    // selects the new id. If AddContent is null the add button and popup aren't rendered.
    // ItemLabel customises the button tooltip and popup title (e.g. "New record").
    [Parameter] public RenderFragment<EventCallback<int>>? AddContent { get; set; }
    /// <summary>
    /// Raised with the saved id, before that id is selected.
    /// </summary>
    [Parameter] public EventCallback<int> Added { get; set; }
    /// <summary>
    /// With ItemLabel "customer", the tooltip reads "Add a new customer" and the popup title reads
    /// "New customer".
    /// </summary>
    [Parameter] public string ItemLabel { get; set; } = "record";
}
