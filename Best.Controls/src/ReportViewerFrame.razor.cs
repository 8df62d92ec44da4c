/*
 * Frames a report page as an outer report-viewer-page div that holds an optional back bar and then
 * either the caller's content or a loading panel. Only the parameters drive rendering. BackUrl
 * decides whether the bar appears, and Loaded switches between ChildContent and the DevExpress
 * loading panel, so when the parent sets Loaded to true the next render swaps the panel for the
 * content. The tree is built by hand with a fixed sequence number at each call site, which the
 * render diff uses to match elements between renders.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Controls {
    public class ReportViewerFrame : ComponentBase {
        private const string BackArrowIcon =
            "<svg width=\"14\" height=\"14\" viewBox=\"0 0 16 16\" fill=\"currentColor\" aria-hidden=\"true\"><path d=\"M7.5 2.5 2 8l5.5 5.5 1.4-1.4L5.8 9H14V7H5.8l3.1-3.1-1.4-1.4Z\"></path></svg>";

        [Parameter] public string BackUrl { get; set; }
        [Parameter] public string BackCaption { get; set; }
        [Parameter] public string BackLinkId { get; set; }
        [Parameter] public string Subtitle { get; set; }
        [Parameter] public bool Loaded { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public string LoadingText { get; set; } = "Loading...";

        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "report-viewer-page");

            // A null or empty BackUrl drops the whole bar, Subtitle included, and BackCaption and
            // BackLinkId are then unused.
            if (!string.IsNullOrEmpty(BackUrl)) {
                RenderBackBar(builder);
            }

            if (Loaded) {
                builder.AddContent(22, ChildContent);
            } else {
                RenderLoadingPanel(builder);
            }

            builder.CloseElement();
        }

        private void RenderBackBar(RenderTreeBuilder builder) {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex align-items-center gap-2 px-3 py-2 border-bottom");

            builder.OpenElement(4, "a");
            builder.AddAttribute(5, "href", BackUrl);
            builder.AddAttribute(6, "class", "btn btn-sm btn-outline-primary back-link d-inline-flex align-items-center gap-1");
            builder.AddAttribute(7, "id", BackLinkId);
            // The caption is concatenated as it is, so a null BackCaption gives "Back to  (Esc)"
            // with a double space.
            builder.AddAttribute(8, "title", "Back to " + BackCaption + " (Esc)");
            // The SVG icon goes in as raw markup and the caption follows as separate text content,
            // so the caption gets encoded and the icon does not.
            builder.AddMarkupContent(9, BackArrowIcon + "\r\n                Back to ");
            builder.AddContent(10, BackCaption);
            builder.CloseElement();

            builder.AddMarkupContent(11, "\r\n            ");

            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "text-muted small");
            builder.AddContent(14, Subtitle);
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderLoadingPanel(RenderTreeBuilder builder) {
            builder.OpenComponent<DxLoadingPanel>(15);
            builder.AddComponentParameter(16, "Visible", true);
            builder.AddComponentParameter(17, "ApplyBackgroundShading", false);
            builder.AddComponentParameter(18, "Text", LoadingText);
            builder.AddComponentParameter(19, "CssClass", "report-loading-panel");
            // This empty placeholder, 220px tall, gives the panel an area to cover before any
            // report content exists.
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(placeholder =>
                placeholder.AddMarkupContent(21, "<div style=\"min-height: 220px\"></div>")));
            builder.CloseComponent();
        }
    }
}
