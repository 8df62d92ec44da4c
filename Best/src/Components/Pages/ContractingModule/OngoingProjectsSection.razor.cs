/*
 * Shows SuperAdmin users a card for each Active project, loading the data only after the first
 * paint. OnInitializedAsync reads the cascading authentication state and sets the allowed flag.
 * Rendering and loading both check that flag. On the first render, OnAfterRenderAsync opens a
 * short-lived database context, asks OngoingProjects.LoadAsync for a summary capped at
 * ProjectsShown cards, and records either that summary or a failure before re-rendering.
 * BuildRenderTree then chooses among the failed, loading, empty and grid views, and
 * RenderProjectCard draws each card.
 */
using System.Globalization;
using Best.Controls;
using Contracting.Data;
using Contracting.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// The "Ongoing projects" block on Home: every Active project, one card each, with its stage
/// progress, stage status chips, and the funds allocated and spent.
///
/// Shown to SuperAdmin only and loaded after the first render.
/// </summary>
public class OngoingProjectsSection : ComponentBase {
    /// <summary>
    /// The card limit passed to OngoingProjects.LoadAsync; whenever the summary's Hidden count is
    /// above zero, a "more active project(s)" line follows the grid.
    /// </summary>
    private const int ProjectsShown = 8;

    /// <summary>
    /// allowed is set once, before the first render, and gates both output and the database query.
    /// failed is set only when loading throws, and BuildRenderTree checks it before anything else.
    /// </summary>
    private bool allowed, failed;
    /// <summary>
    /// Stays null until a load succeeds, so a null value with failed false shows the loading
    /// placeholder.
    /// </summary>
    private OngoingProjectsSummary? summary;

    /// <summary>
    /// When no authentication state cascades down, this is null and OnInitializedAsync treats the
    /// user as not allowed.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    [Inject]
    private ILogger<OngoingProjectsSection> Logger { get; set; } = default!;

    /// <summary>
    /// A new context is made for each load and disposed right after it, so the component holds no
    /// context between renders.
    /// </summary>
    [Inject]
    private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are literal and must stay stable for Blazor's diff. RenderProjectCard uses
    /// 37 to 105, which is why the hidden-count paragraph starts at 106. For users who are not
    /// allowed, the render tree is empty, with not even the heading.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        if (!allowed) return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ongoing-section");
        builder.AddAttribute(2, "id", "ongoingProjects");
        builder.AddAttribute(3, "aria-label", "Ongoing projects");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ongoing-head");
        builder.AddMarkupContent(6, "<h2 class=\"ongoing-title\">Ongoing projects</h2>");
        // The active count and the outstanding link appear only once a summary has loaded; before
        // that, the heading shows only the title and the View all link.
        if (summary is not null) {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "text-muted small");
            builder.AddAttribute(9, "id", "ongoingCount");
            builder.AddContent(10, summary.ActiveProjects);
            builder.AddContent(11, " active");
            builder.CloseElement();
        }
        builder.AddMarkupContent(12, "<span class=\"ongoing-spacer\"></span>");
        if (summary is not null) {
            builder.OpenElement(13, "a");
            builder.AddAttribute(14, "class", "ongoing-outstanding");
            builder.AddAttribute(15, "href", "/contracting/receivables");
            builder.AddAttribute(16, "id", "ongoingOutstanding");
            builder.AddAttribute(17, "title", "Receivables of the projects that are finished - open the report");
            builder.AddMarkupContent(18, "<span class=\"text-muted small\">Outstanding on finished projects</span>\r\n                    ");
            builder.OpenElement(19, "strong");
            // A null class value makes Blazor omit the attribute, so the amount is red only when
            // something is actually outstanding.
            builder.AddAttribute(20, "class", summary.FinishedOutstanding > 0m ? "text-danger" : null);
            builder.AddContent(21, IndianCurrency.FormatWithSymbol(summary.FinishedOutstanding));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(22, "<a class=\"ongoing-viewall\" href=\"/contracting/stage-status\" id=\"ongoingViewAll\">View all</a>");
        builder.CloseElement();

        // failed is tested before summary because a failed load also leaves summary null, and the
        // reverse order would show "Loading" indefinitely.
        if (failed) {
            builder.OpenComponent<EmptyState>(23);
            builder.AddComponentParameter(24, "Id", "ongoingFailed");
            builder.AddComponentParameter(25, "CssClass", "mb-0");
            builder.AddComponentParameter(26, "Text", "The ongoing projects could not be loaded just now.");
            builder.CloseComponent();
        } else if (summary is null) {
            builder.OpenComponent<EmptyState>(27);
            builder.AddComponentParameter(28, "Id", "ongoingLoading");
            builder.AddComponentParameter(29, "CssClass", "mb-0");
            builder.AddComponentParameter(30, "Text", "Loading ongoing projects...");
            builder.CloseComponent();
        } else if (summary.Projects.Count == 0) {
            builder.OpenComponent<EmptyState>(31);
            builder.AddComponentParameter(32, "Id", "ongoingNone");
            builder.AddComponentParameter(33, "CssClass", "mb-0");
            builder.AddComponentParameter(34, "Text", "No project is Active right now.");
            builder.CloseComponent();
        } else {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "ongoing-grid");
            foreach (var project in summary.Projects) {
                RenderProjectCard(builder, project);
            }
            builder.CloseElement();

            // For example, Hidden = 3 renders "3 more active project(s) - View all."
            if (summary.Hidden > 0) {
                builder.OpenElement(106, "p");
                builder.AddAttribute(107, "class", "text-muted small mt-2 mb-0");
                builder.AddContent(108, summary.Hidden);
                builder.AddContent(109, " more active project(s) - ");
                builder.AddMarkupContent(110, "<a href=\"/contracting/stage-status\">View all</a>.");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Static and driven only by the row it receives. The same sequence numbers repeat for every
    /// card in the loop, which Blazor accepts inside a loop body.
    /// </summary>
    private static void RenderProjectCard(RenderTreeBuilder builder, OngoingProjectRow project) {
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "ongoing-card");
        builder.AddAttribute(39, "data-project", project.ProjectNo);

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "ongoing-card-head");
        builder.OpenElement(42, "a");
        builder.AddAttribute(43, "class", "ongoing-name");
        // The link opens the stage-status page already filtered to this project's id.
        builder.AddAttribute(44, "href", $"/contracting/stage-status?projectId={project.ProjectId}");
        builder.AddAttribute(45, "title", "Update the stage status of this project");
        builder.AddContent(46, project.ProjectNo);
        builder.AddContent(47, " - ");
        builder.AddContent(48, project.Project);
        builder.CloseElement();
        if (project.IsOverBudget) {
            builder.OpenComponent<StatusBadge>(49);
            builder.AddComponentParameter(50, "Tone", BadgeTone.Danger);
            builder.AddComponentParameter(51, "CssClass", "ms-2 ongoing-over");
            builder.AddComponentParameter(52, "Text", "Over budget");
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n                        ");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "text-muted small ongoing-customer");
        builder.AddContent(56, project.Customer);
        builder.CloseElement();

        // A null OverallPercent takes the no-stages branch, which shows an EmptyState prompt in
        // place of the bar and chips.
        if (project.OverallPercent is decimal overall) {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "ongoing-overall");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "stages-bar ongoing-bar");
            // "0.#" uses the current culture and rounds to one decimal, so 42.56 shows as 42.6.
            builder.AddAttribute(61, "title", overall.ToString("0.#") + "% complete (weighted by allocated funds)");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "stages-bar-fill ongoing-bar-fill");
            // Width clamps the value to 0 through 100 and formats it with the invariant culture,
            // so 120 becomes 100 and a decimal-comma culture still writes a valid CSS width.
            builder.AddAttribute(64, "style", "width: " + Width(overall) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, "\r\n                                ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "ongoing-percent");
            builder.AddContent(68, overall.ToString("0.#"));
            builder.AddContent(69, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n                            ");

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "ongoing-chips");
            foreach (var stage in project.Stages) {
                builder.OpenElement(73, "span");
                // A current Completed stage gets "stage-chip stage-chip-done stage-chip-current".
                // A non-current stage gets the same classes with a trailing space, because
                // concatenating null adds nothing.
                builder.AddAttribute(74, "class", "stage-chip stage-chip-" + StatusClass(stage.Status) + " " + (stage.IsCurrent ? "stage-chip-current" : null));
                builder.AddAttribute(75, "title", $"{stage.Name}: {StageRules.Label(stage.Status)}, {stage.Percent:0.#}%");
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "stage-chip-name");
                builder.AddContent(78, stage.Name);
                builder.CloseElement();
                builder.AddMarkupContent(79, "\r\n                                        ");
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "stage-chip-pct");
                builder.AddContent(82, stage.Percent.ToString("0.#"));
                builder.AddContent(83, "%");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        } else {
            builder.OpenComponent<EmptyState>(84);
            builder.AddComponentParameter(85, "CssClass", "mb-1 mt-2");
            builder.AddComponentParameter(86, "Text", "No stages defined yet - add them in the project's Stages panel.");
            builder.CloseComponent();
        }

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "ongoing-money small");
        // The Allocated > 0 test guards the division for the spent percentage, so a project with
        // no allocation shows only its spent amount.
        if (project.Allocated > 0m) {
            builder.OpenElement(89, "span");
            builder.AddContent(90, "Allocated ");
            builder.OpenElement(91, "strong");
            builder.AddContent(92, IndianCurrency.FormatWithSymbol(project.Allocated));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n                                ");
            builder.OpenElement(94, "span");
            // The spent figure turns red exactly when the card also carries the Over budget badge,
            // since both read IsOverBudget.
            builder.AddAttribute(95, "class", project.IsOverBudget ? "text-danger" : null);
            builder.AddContent(96, "Spent ");
            builder.OpenElement(97, "strong");
            builder.AddContent(98, IndianCurrency.FormatWithSymbol(project.Spent));
            builder.CloseElement();
            builder.AddContent(99, " (");
            // The "0" format rounds to a whole number; for example, 1,00,000 spent of 3,00,000
            // allocated gives 33.33 and shows "33%".
            builder.AddContent(100, (project.Spent / project.Allocated * 100m).ToString("0") + "%");
            builder.AddContent(101, ")");
            builder.CloseElement();
        } else {
            builder.OpenElement(102, "span");
            builder.AddContent(103, "Spent ");
            builder.OpenElement(104, "strong");
            builder.AddContent(105, IndianCurrency.FormatWithSymbol(project.Spent));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs before the first render, so the first paint already knows whether to draw anything at
    /// all. The role name must match "SuperAdmin" exactly.
    /// </summary>
    protected override async Task OnInitializedAsync() {
        var state = AuthenticationStateTask is null ? null : await AuthenticationStateTask;
        allowed = state?.User.IsInRole("SuperAdmin") == true;
    }

    /// <summary>
    /// Only the first render of an allowed user queries the database; later renders return at once,
    /// so the data loads once per component instance.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender) {
        if (!firstRender || !allowed) return;
        try {
            await using var context = await DbFactory.CreateDbContextAsync();
            // DateTime.Today is the server's local date, and it is passed through to the loader
            // together with the card limit.
            summary = await OngoingProjects.LoadAsync(context, DateTime.Today, ProjectsShown);
        } catch (Exception ex) {
            Logger.LogError(ex, "Loading the ongoing projects for Home failed");
            // summary stays null here, and BuildRenderTree shows the failure message instead of
            // the loading placeholder.
            failed = true;
        }
        // The data lands after the first paint; re-render to show it.
        await InvokeAsync(StateHasChanged);
    }

    // Fixed-point - never scientific notation in a style attribute.
    private static string Width(decimal percent) =>
        Math.Min(100m, Math.Max(0m, percent)).ToString("0.##", CultureInfo.InvariantCulture);

    // The CSS suffix of a stage chip for its status.
    private static string StatusClass(StageStatus status) =>
        status switch {
            StageStatus.Completed => "done",
            StageStatus.InProgress => "active",
            StageStatus.OnHold => "hold",
            _ => "todo",
        };
}
