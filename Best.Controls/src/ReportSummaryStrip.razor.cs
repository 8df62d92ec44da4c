/*
 * Renders a report summary as one outer div that takes CssClass and Id. The div holds a block per
 * item in enumeration order, then any ChildContent. Each block shows the label in a muted small
 * span, the value in a semibold div, and the note only when one is set. Sequence numbers inside
 * the loop repeat for every item, since each number marks a fixed source position.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using System.Collections.Generic;

namespace Best.Controls;
public class ReportSummaryStrip : ComponentBase
{
    /// <summary>DOM id for the wrap (apply at the use site when you need a Selenium anchor).</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>Default item class — consumers tint individual items via <see cref="ReportSummaryItem.CssClass"/> or <see cref="ReportSummaryItem.ValueClass"/>.</summary>
    [Parameter] public string? ItemCssClass { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Defaults to an empty collection, so an unset strip renders just the outer div and child
    /// content.
    /// </summary>
    [Parameter] [EditorRequired] public IEnumerable<ReportSummaryItem> Items { get; set; } = [];

    [Parameter] public string? CssClass { get; set; } = "extract-summary d-flex gap-4 flex-wrap mb-3";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "id", Id);

        foreach (var item in Items)
        {
            builder.OpenElement(3, "div");
            // An item's own CssClass replaces ItemCssClass outright instead of being appended to
            // it.
            builder.AddAttribute(4, "class", item.CssClass ?? ItemCssClass);
            builder.AddAttribute(5, "id", item.Id);

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "text-muted small");
            builder.AddContent(8, item.Label);
            builder.CloseElement();

            builder.AddMarkupContent(9, "\r\n            ");

            builder.OpenElement(10, "div");
            // Example: ValueClass "text-danger" gives "fw-semibold text-danger"; a null ValueClass
            // gives "fw-semibold ", and TrimEnd drops the trailing space.
            builder.AddAttribute(11, "class", ("fw-semibold " + item.ValueClass).TrimEnd());
            builder.AddAttribute(12, "id", item.ValueId);
            builder.AddContent(13, item.Value);
            builder.CloseElement();

            // Null and empty notes both skip the note div.
            if (!string.IsNullOrEmpty(item.Note))
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "text-muted small");
                builder.AddContent(16, item.Note);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.AddContent(17, ChildContent);
        builder.CloseElement();
    }
}
