/*
 * Builds either the project profit-and-loss report or the receivables report, picked by the
 * request path, and shows it in a report viewer frame. OnParametersSetAsync reads the query-string
 * values, loads rows through a context from the factory, and fills the title, subtitle, back link
 * and report fields. BuildRenderTree then renders a header and the frame from those fields. Errors
 * are logged and kept as a message, and loaded is set whether building worked or failed. The
 * nested attribute makes the page render interactively without prerendering.
 */
using System.Globalization;
using Best.Api.Contracts;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Data;
using Best.Printing;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Shows a Contracting report — the receivables aging list or the project
/// profit-and-loss — as a printable DevExpress report. The receivables report's
/// "as on" date and include-finished switch, and the project profit report's
/// optional date range, travel in the query string.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Microsoft.AspNetCore.Components.Route("/contracting/receivables/print")]
[Microsoft.AspNetCore.Components.Route("/reports/project-profit/print")]
[ContractingReportPrintPage.InteractiveNoPrerenderAttribute]
public class ContractingReportPrintPage : ComponentBase
{
    /// <summary>The receivables report's "as on" date, carried from the list.</summary>
    [SupplyParameterFromQuery(Name = "asOn")]
    public string? AsOn { get; set; }

    /// <summary>The receivables report's include-finished switch, carried from the list. Null → true.</summary>
    [SupplyParameterFromQuery(Name = "finished")]
    public bool? Finished { get; set; }

    /// <summary>The receivables report's "by customer" filter, carried from the list.</summary>
    [SupplyParameterFromQuery(Name = "customer")]
    public int? CustomerId { get; set; }

    /// <summary>The receivables report's "hide fully paid" switch, carried from the list. Null → true.</summary>
    [SupplyParameterFromQuery(Name = "hide")]
    public bool? HideSettled { get; set; }

    /// <summary>The project profit report's from-date, carried from its page.</summary>
    [SupplyParameterFromQuery(Name = "from")]
    public string? From { get; set; }

    /// <summary>The project profit report's to-date, carried from its page.</summary>
    [SupplyParameterFromQuery(Name = "to")]
    public string? To { get; set; }

    /// <summary>
    /// When no provider cascades this, it stays null, and the brand colour is then looked up with a
    /// null user.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    [Inject] private ILogger<ContractingReportPrintPage> Logger { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private UserPreferencesCache Preferences { get; set; } = default!;
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form under the invariant culture. Null, empty or
    /// differently formatted text, such as a day without its leading zero, gives null instead of an
    /// exception.
    /// </summary>
    private static DateTime? Date(string? text) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// These hold until a branch below assigns them, so a failure before that leaves the header
    /// reading "Report" and the back link pointing at /contracting.
    /// </summary>
    private string title = "Report";
    private string subtitle = string.Empty;
    private string backUrl = "/contracting";
    private string backCaption = "Contracting";

    /// <summary>True when this instance is the project profit report rather than the receivables list.</summary>
    private bool IsProfit => new Uri(Navigation.Uri).AbsolutePath.StartsWith(
        "/reports/project-profit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs again whenever parameters change, so each change of the query string rebuilds the
    /// report from scratch.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        try
        {
            var authState = AuthenticationStateTask is not null ? await AuthenticationStateTask : null;
            var brand = await UserBrandColor.GetAsync(Preferences, authState?.User);

            var company = await CompanySettings.GetAsync(DbFactory);
            // The context is disposed when the try block ends, after every query below has run.
            await using var context = await DbFactory.CreateDbContextAsync();

            if (IsProfit)
            {
                // Missing or malformed dates arrive here as null and are passed to the loader
                // unchanged.
                var from = Date(From);
                var to = Date(To);
                var rows = await ProjectProfitReport.LoadAsync(context, from, to);

                title = "Project Profit / Loss";
                subtitle = $"{rows.Count} project(s)";
                backUrl = "/reports/project-profit";
                backCaption = "Project Profit / Loss";
                report = ContractingReports.ProjectProfit(rows, from, to, company, brand);
            }
            else
            {
                // Without a valid date the report is as of today, and finished projects are
                // included unless the switch is explicitly false.
                var asOn = Date(AsOn) ?? DateTime.Today;
                var finished = Finished ?? true;
                // Only a positive id filters by customer, so customer=0 or a negative id loads
                // every customer.
                var rows = await ReceivablesReport.LoadAsync(
                    context, asOn, finished, CustomerId is > 0 ? CustomerId : null);

                // This filter runs in memory after loading, and it drops rows whose Outstanding is
                // zero or below. The subtitle count is taken afterwards, so it counts only the
                // rows that remain.
                if (HideSettled ?? true)
                    rows = rows.Where(r => r.Outstanding > 0m).ToList();

                // An id that matches no customer leaves the name null, the same as having no
                // filter.
                string? customerName = null;
                if (CustomerId is > 0)
                    customerName = (await context.Customers.AsNoTracking()
                        .FirstOrDefaultAsync(c => c.Id == CustomerId))?.Display;

                title = "Receivables";
                // The date uses the current culture's short date pattern, while the query string
                // uses the fixed yyyy-MM-dd form.
                subtitle = $"as on {asOn:d}, {(finished ? "finished projects" : "all projects")}, {rows.Count} project(s)";
                backUrl = "/contracting/receivables";
                backCaption = "Receivables";
                report = ContractingReports.Receivables(rows, asOn, finished, customerName, company, brand);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Building the printable report failed");
            // GetBaseException reaches the innermost exception, so the message shows the root
            // cause and not a wrapper's text.
            problem = "The report could not be built: " + ex.GetBaseException().Message;
            report = null;
        }

        // Set outside the try block, so it is true after both success and failure.
        loaded = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.CloseComponent();

        builder.OpenComponent<ReportViewerFrame>(2);
        builder.AddComponentParameter(3, "BackUrl", backUrl);
        builder.AddComponentParameter(4, "BackCaption", backCaption);
        builder.AddComponentParameter(5, "BackLinkId", "reportBackLink");
        builder.AddComponentParameter(6, "Subtitle", subtitle);
        builder.AddComponentParameter(7, "Loaded", loaded);
        // The first render can happen before loading finishes, while title is still "Report",
        // which gives "Loading report...". After the receivables report loads, the text becomes
        // "Loading receivables...".
        builder.AddComponentParameter(8, "LoadingText", "Loading " + title.ToLowerInvariant() + "...");
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content =>
        {
            // When the report is null, the fallback text covers a null problem, for example while
            // nothing has been built yet.
            if (report is not null)
            {
                content.OpenComponent<DxReportViewer>(10);
                content.AddComponentParameter(11, "Report", (IReport)report);
                content.AddComponentParameter(12, "CssClass", "report-viewer-frame");
                content.CloseComponent();
                return;
            }

            content.OpenElement(13, "p");
            content.AddAttribute(14, "class", "p-3");
            content.AddAttribute(15, "id", "reportProblem");
            content.AddContent(16, problem ?? "The report could not be built.");
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Written only by OnParametersSetAsync and read by BuildRenderTree.
    /// </summary>
    private XtraReport? report;
    private bool loaded;
    private string? problem;

    /// <summary>
    /// Declared in the class so the page's render-mode attribute can name it.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
