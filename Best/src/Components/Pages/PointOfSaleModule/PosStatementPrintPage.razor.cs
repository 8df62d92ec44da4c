/*
 * A routed print page that builds a statement from the kind, party id and two day strings in the
 * URL and shows it in the report viewer. Its back link returns to the statements list with the
 * same filter. When PointOfSaleFeature is not registered or not enabled, only NotFoundContent is
 * rendered. OnParametersSetAsync resets state, parses the route values, fetches the letterhead for
 * the current user, and builds the report with a short-lived database context. BuildRenderTree
 * reads report and loaded to pick between the viewer and an empty-state message. The nested
 * attribute makes the page render interactively without prerendering.
 */
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PointOfSale.Data;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>One customer's or supplier's statement over a date range, shown in the report viewer for printing</summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/statements/print/{Kind}/{PartyId:int}/{From}/{To}")]
[PosStatementPrintPage.NoPrerenderModeAttribute]
public class PosStatementPrintPage : ComponentBase
{
    [Parameter]
    public string Kind { get; set; } = string.Empty;

    [Parameter]
    public int PartyId { get; set; }

    [Parameter]
    public string From { get; set; } = string.Empty;

    [Parameter]
    public string To { get; set; } = string.Empty;

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Set only by OnParametersSetAsync. Null either while building or when the statement could not
    /// be produced.
    /// </summary>
    private XtraReport? report;
    /// <summary>
    /// False while the report is being prepared. True with a null report means parsing failed or no
    /// report came back, which shows the EmptyState message.
    /// </summary>
    private bool loaded;

    private string BackUrl
    {
        get
        {
            var kind = PosReports.ParseKind(Kind);
            var from = PosReports.ParseDay(From);
            var to = PosReports.ParseDay(To);
            // If any route part fails to parse, the link falls back to the unfiltered statements
            // list.
            if (kind is null || from is null || to is null) return "/point-of-sale/statements";
            // The days are written back as yyyyMMdd, so the list reopens with the parsed values
            // rather than the raw route text.
            return $"/point-of-sale/statements?kind={PosReports.KindWord(kind.Value)}&party={PartyId}&from={from.Value:yyyyMMdd}&to={to.Value:yyyyMMdd}";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // GetService returns null when the feature is not registered, and ?? false treats that the
        // same as disabled.
        if (!(Services.GetService<PointOfSale.PointOfSaleFeature>()?.Enabled ?? false))
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Statement")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", "Statement");
        builder.CloseComponent();

        builder.OpenComponent<ReportViewerFrame>(8);
        builder.AddComponentParameter(9, "BackUrl", BackUrl);
        builder.AddComponentParameter(10, "BackCaption", "Statements");
        builder.AddComponentParameter(11, "BackLinkId", "printBackLink");
        builder.AddComponentParameter(12, "Loaded", loaded);
        builder.AddComponentParameter(13, "LoadingText", "Preparing the printout...");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
        {
            // A built report takes precedence. With no report and loaded still false, nothing is
            // rendered inside the frame.
            if (report is not null)
            {
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "report-viewer-page");
                content.OpenComponent<DxReportViewer>(17);
                content.AddComponentParameter(18, "Report", (DevExpress.XtraReports.IReport)report);
                content.AddComponentParameter(19, "CssClass", "report-viewer-frame");
                content.CloseComponent();
                content.CloseElement();
                return;
            }

            if (loaded)
            {
                content.OpenComponent<EmptyState>(20);
                content.AddComponentParameter(21, "Text", "That statement cannot be shown - open it again from Statements.");
                content.AddComponentParameter(22, "Id", "printNotFound");
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!(Services.GetService<PointOfSale.PointOfSaleFeature>()?.Enabled ?? false)) return;

        // Cleared before parsing so that a navigation to a bad URL does not keep showing the
        // previous statement.
        loaded = false;
        report = null;
        var kind = PosReports.ParseKind(Kind);
        var from = PosReports.ParseDay(From);
        var to = PosReports.ParseDay(To);
        if (kind is not null && from is not null && to is not null)
        {
            // Without a cascading authentication state, an empty principal is passed to the
            // letterhead lookup.
            var user = AuthenticationStateTask is null ? new System.Security.Claims.ClaimsPrincipal() : (await AuthenticationStateTask).User;
            var brand = await Best.Components.Pages.HumanResourceModule.StaffDevelopment.DevelopmentLetterhead.GetAsync(Services, user);
            // A fresh context is created for each build and disposed when the block ends.
            await using var context = await Services.GetRequiredService<IDbContextFactory<PointOfSaleDbContext>>().CreateDbContextAsync();
            report = await PosReports.StatementAsync(context, kind.Value, PartyId, from.Value, to.Value, brand);
        }

        // Set even when parsing fails, so the page moves from loading to the empty-state message.
        loaded = true;
    }

    /// <summary>
    /// Private and nested, so it applies only to this page through the attribute on the class.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
