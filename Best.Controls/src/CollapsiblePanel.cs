using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Controls
{
    /// <summary>
    /// A panel that expands/collapses: a <see cref="DxAccordion"/> — whose header line toggles the
    /// content and shows the expand/collapse icon, both clickable.
    /// </summary>
    public class CollapsiblePanel : ComponentBase

    {
        /// <summary>The always-visible header text.</summary>
        [Parameter] public string HeaderText { get; set; } = null!;

        /// <summary>
        /// Optional always-visible controls rendered inside the header. Interactive controls should
        /// stop click propagation so they do not collapse the panel.
        /// </summary>
        [Parameter] public RenderFragment? HeaderBadges { get; set; }

        /// <summary>The collapsible content.</summary>
        [Parameter] public RenderFragment? ChildContent { get; set; }

        /// <summary>Optional additional CSS classes.</summary>
        [Parameter] public string? CssClass { get; set; }

        /// <summary>Whether the panel is expanded (two-way when <see cref="ExpandedChanged"/> is also given).</summary>
        [Parameter] public bool Expanded { get; set; }

        /// <summary>Fires when the panel is expanded or collapsed.</summary>
        [Parameter] public EventCallback<bool> ExpandedChanged { get; set; }

        /// <summary>Additional attributes (e.g. <c>id</c>, for anchor links) — applied to the accordion.</summary>
        [Parameter(CaptureUnmatchedValues = true)]
        public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxAccordion>(0);
            // TrimEnd drops the trailing space when no extra class is given.
            builder.AddComponentParameter(1, "CssClass", ("related-records-accordion " + CssClass).TrimEnd());
            // Placed before Items so the captured attributes, such as an id used as an anchor
            // target, land on the accordion.
            builder.AddMultipleAttributes(2, AdditionalAttributes);
            builder.AddAttribute(3, "Items", (RenderFragment)(items =>
            {
                items.OpenComponent<DxAccordionItem>(4);
                items.AddComponentParameter(5, "Text", HeaderText);
                items.AddComponentParameter(6, "Expanded", Expanded);
                items.AddComponentParameter(7, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, OnExpandedChanged));
                // The header template draws the text itself so the badges sit inside the clickable
                // header line beside the title.
                items.AddAttribute(8, "HeaderTextTemplate", (RenderFragment<IAccordionItemInfo>)(panelContext => header =>
                {
                    header.OpenElement(9, "span");
                    header.AddAttribute(10, "class", "related-records-header");
                    header.OpenElement(11, "span");
                    header.AddAttribute(12, "class", "related-records-title");
                    // HeaderText is also passed as the item's Text above; the template is what is
                    // shown.
                    header.AddContent(13, HeaderText);
                    header.CloseElement();
                    header.AddMarkupContent(14, "\r\n                    ");
                    header.AddContent(15, HeaderBadges);
                    header.CloseElement();
                }));
                items.AddAttribute(16, "ContentTemplate", (RenderFragment<IAccordionItemInfo>)(panelContext => content =>
                    content.AddContent(17, ChildContent)));
                items.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Sets the local value first so the panel keeps its state even when the parent does not
        /// bind ExpandedChanged.
        /// </summary>
        private async Task OnExpandedChanged(bool value)
        {
            Expanded = value;
            await ExpandedChanged.InvokeAsync(value);
        }
    }
}
