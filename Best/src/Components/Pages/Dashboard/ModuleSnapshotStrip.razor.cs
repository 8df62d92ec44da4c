/*
 * Renders one module's snapshot section, whose body is in one of three states: a failure message,
 * a loading message, or a grid of figure cards with an optional coming-up list. The data and
 * failed fields pick the state. Both start empty, so the first render always shows the loading
 * text. After that render, OnAfterRenderAsync calls the module's Load delegate, stores the result,
 * and asks for a second render. A null result or any exception ends in the failure state. Cards
 * and notes become links only when they carry an Href, and their tones map to CSS classes through
 * two small switches.
 */
using Best.Controls;
using Best.Dashboard;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.Dashboard;

/// <summary>
/// One module's management-snapshot band: a heading, a figures grid, and a "coming up" strip. Each module hands over
/// a loader.
/// </summary>
public class ModuleSnapshotStrip : ComponentBase
{
    [Inject] private ILogger<ModuleSnapshotStrip> Logger { get; set; } = null!;

    /// <summary>The module name shown in the heading, such as Human Resource.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Written out as the section's id attribute; the dashboard sections pass hrSnapshot and
    /// posSnapshot.
    /// </summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>
    /// Returns null when the module cannot be reached, so the strip shows a reduced state while the rest of the
    /// dashboard carries on.
    /// </summary>
    [Parameter, EditorRequired] public Func<Task<ModuleSnapshot?>> Load { get; set; } = null!;

    /// <summary>
    /// Stays null until Load returns a snapshot; the load runs once, so it is not refreshed later.
    /// </summary>
    private ModuleSnapshot? data;
    /// <summary>
    /// Set when Load throws or returns null, so a finished load never falls back to the loading
    /// text.
    /// </summary>
    private bool failed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "mgmt-section module-snapshot");
        builder.AddAttribute(2, "id", Id);
        builder.AddAttribute(3, "aria-label", Title + " at a glance");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ongoing-head");
        builder.OpenElement(6, "h2");
        builder.AddAttribute(7, "class", "ongoing-title");
        builder.AddContent(8, Title);
        builder.AddContent(9, " - at a glance");
        builder.CloseElement();
        // The as-on date appears only after a successful load, as day, abbreviated month and
        // four-digit year in the current culture.
        if (data is not null)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "text-muted small");
            builder.AddContent(12, "as on ");
            builder.AddContent(13, data.AsOn.ToString("dd MMM yyyy"));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Failure is checked before data, so a null or thrown load shows the error text instead of
        // the loading text.
        if (failed)
        {
            builder.OpenComponent<EmptyState>(14);
            builder.AddComponentParameter(15, nameof(EmptyState.CssClass), "mb-0");
            builder.AddComponentParameter(16, nameof(EmptyState.Text), "The " + Title + " snapshot could not be loaded just now.");
            builder.CloseComponent();
        }
        else if (data is null)
        {
            builder.OpenComponent<EmptyState>(17);
            builder.AddComponentParameter(18, nameof(EmptyState.CssClass), "mb-0");
            builder.AddComponentParameter(19, nameof(EmptyState.Text), "Loading the " + Title + " snapshot...");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "mgmt-grid");
            // A card without Href becomes a plain div; one with Href becomes an anchor whose
            // tooltip is the label. Both use the same CardBody fragment.
            foreach (var card in data.Cards)
            {
                if (card.Href is null)
                {
                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "mgmt-card");
                    builder.AddContent(24, CardBody(card));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(25, "a");
                    builder.AddAttribute(26, "class", "mgmt-card");
                    builder.AddAttribute(27, "href", card.Href);
                    builder.AddAttribute(28, "title", card.Label);
                    builder.AddContent(29, CardBody(card));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // With no coming-up notes the whole block, heading included, is left out.
            if (data.ComingUp.Count > 0)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "snapshot-coming mt-2");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "snapshot-coming-head");
                builder.AddContent(34, "Coming up");
                builder.CloseElement();
                builder.OpenElement(35, "ul");
                builder.AddAttribute(36, "class", "snapshot-coming-list");
                foreach (var note in data.ComingUp)
                {
                    builder.OpenElement(37, "li");
                    builder.AddAttribute(38, "class", NoteClass(note.Tone));
                    if (note.Href is null)
                    {
                        builder.AddContent(39, note.Text);
                    }
                    else
                    {
                        builder.OpenElement(40, "a");
                        builder.AddAttribute(41, "href", note.Href);
                        builder.AddContent(42, note.Text);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders, including the one StateHasChanged triggers below, must not call Load
        // again. Because this runs after rendering, the loader does not run during prerendering.
        if (!firstRender)
            return;

        try
        {
            data = await Load();
            // A null snapshot counts as a failure, so a module that returns nothing, such as a
            // switched-off Point Of Sale, shows the could-not-be-loaded message.
            failed = data is null;
        }
        catch (Exception exception)
        {
            // Any exception is logged as a warning tagged with the module title and then
            // swallowed, so one failing module leaves the rest of the dashboard rendering.
            Logger.LogWarning(exception, "The {Module} snapshot could not be loaded.", Title);
            failed = true;
        }

        // OnAfterRenderAsync does not re-render by itself; without this call the strip would stay
        // on the loading text.
        StateHasChanged();
    }

    /// <summary>
    /// Builds a card body: a head with the icon and label, the value styled by its tone, and a
    /// sub-line only when Sub is non-empty. Sequence numbers restart at zero because the fragment
    /// has its own frame sequence.
    /// </summary>
    private RenderFragment CardBody(SnapshotCard card) => builder =>
    {
        builder.AddMarkupContent(0, "\r\n        ");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "mgmt-head");
        builder.OpenComponent<Best.Controls.NavIcon>(3);
        builder.AddComponentParameter(4, nameof(Best.Controls.NavIcon.Name), card.Icon);
        builder.AddComponentParameter(5, nameof(Best.Controls.NavIcon.CssClass), "nav-icon-md");
        builder.AddComponentParameter(6, nameof(Best.Controls.NavIcon.IconBasePath), "_content/Best.Core/icons/dx/");
        builder.CloseComponent();
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "mgmt-label");
        builder.AddContent(9, card.Label);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        ");
        builder.OpenElement(11, "strong");
        // When ValueClass returns null, the concatenation yields just "mgmt-value " with a
        // trailing space.
        builder.AddAttribute(12, "class", "mgmt-value " + ValueClass(card.Tone));
        builder.AddContent(13, card.Value);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(card.Sub))
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "mgmt-sub");
            builder.AddContent(16, card.Sub);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Any tone other than Good, Warn or Bad gets no extra class and shows the default
    /// styling.
    /// </summary>
    private static string? ValueClass(SnapshotTone tone) => tone switch
    {
        SnapshotTone.Good => "mgmt-good",
        SnapshotTone.Warn => "mgmt-warn",
        SnapshotTone.Bad => "mgmt-bad",
        _ => null,
    };

    /// <summary>
    /// Uses the same tone mapping as ValueClass but with snapshot- classes for coming-up items. Any
    /// other tone gives the item no tone class.
    /// </summary>
    private static string? NoteClass(SnapshotTone tone) => tone switch
    {
        SnapshotTone.Good => "snapshot-good",
        SnapshotTone.Warn => "snapshot-warn",
        SnapshotTone.Bad => "snapshot-bad",
        _ => null,
    };
}
