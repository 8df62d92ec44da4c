/*
 * Renders the page shown when an Education sub-screen is turned off: the browser title and page
 * header both come from Title, then a padded block holds an EmptyState message built from What and
 * a link to /education/settings. Sequence numbers are fixed literals that must stay unique and
 * unchanged between renders so the renderer's diff can match frames.
 */
using Best.Core.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Components.Pages.EducationModule
{
    /// <summary>
    /// Empty state for an Education sub-screen that is switched off. It explains
    /// why the screen is empty and points at /education/settings.
    /// </summary>
    public class EduSwitchedOff : ComponentBase
    {
        /// <summary>Page title, e.g., "Hostels".</summary>
        [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;

        /// <summary>What is off, e.g., "Hostels". Goes into the empty-state text.</summary>
        [Parameter, EditorRequired] public string What { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The fragment writes into its own builder, so sequence 2 belongs to that fragment.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Title)));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n");

            builder.OpenComponent<PageHeader>(4);
            builder.AddComponentParameter(5, "Title", Title);
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\r\n");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "p-3");
            builder.AddAttribute(9, "id", "eduSwitchedOff");

            builder.OpenComponent<Best.Controls.EmptyState>(10);
            // With What "Hostels" the text reads "Hostels is switched off. Turn it on under
            // Education Settings, in the Hostels group."
            builder.AddComponentParameter(11, "Text", What + " is switched off. Turn it on under Education Settings, in the Hostels group.");
            builder.AddComponentParameter(12, "Id", "eduSwitchedOffText");
            builder.CloseComponent();

            builder.AddMarkupContent(13, "\r\n    ");
            builder.AddMarkupContent(14, "<div class=\"mt-2\"><a href=\"/education/settings\" id=\"eduSwitchedOffLink\">Open Education Settings</a></div>");
            // Closes the div opened at sequence 7, so the message and link stay inside the padded
            // block.
            builder.CloseElement();
        }
    }
}
