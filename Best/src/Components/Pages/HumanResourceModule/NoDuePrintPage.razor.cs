/*
 * Shows a printable No Due Certificate for the request whose number comes from the route Id, but
 * only while DevelopmentLetterhead.Enabled returns true; otherwise it shows a not-found view and
 * loads nothing. Each time parameters are set, it clears the previous report, reads the current
 * user from the cascaded authentication state, opens a short-lived database context and builds the
 * report with that user's letterhead. The page renders a frame whose loading state follows the
 * loaded flag. Inside the frame it shows a report viewer, or an empty-state message when the build
 * returned no report.
 */
using Best.Components.Pages.HumanResourceModule.StaffDevelopment;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;

using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports;
using DevExpress.XtraReports.UI;

using HumanResource.Data;
using HumanResource.Reports;
using HumanResource.Reports.Development;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using System.Security.Claims;

namespace Best.Components.Pages.HumanResourceModule;

[Authorize(Policy = "PageAccess")]
[Route("/human-resource/relieving/no-due/{Id:int}")]
[NoDuePrintPage.NoPrerenderModeAttribute]
public class NoDuePrintPage : ComponentBase
{
    /// <summary>
    /// This is evaluated on every access, so rendering and parameter handling each check it again.
    /// </summary>
    private bool HrEnabled => DevelopmentLetterhead.Enabled(Services);

    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Parameter] public int Id { get; set; }

    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    private XtraReport? report;
    /// <summary>
    /// If loaded is true and report is null, the build produced nothing. If loaded is false, the
    /// build is still pending.
    /// </summary>
    private bool loaded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!HrEnabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        // The content given to PageTitle sets the browser tab title.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "No Due Certificate")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "No Due Certificate");
        builder.CloseComponent();

        builder.OpenComponent<ReportViewerFrame>(6);
        builder.AddComponentParameter(7, "BackUrl", "/human-resource/relieving");
        builder.AddComponentParameter(8, "BackCaption", "Relieving");
        builder.AddComponentParameter(9, "BackLinkId", "printBackLink");
        // Passing loaded lets the frame show LoadingText until OnParametersSetAsync has finished.
        builder.AddComponentParameter(10, "Loaded", loaded);
        builder.AddComponentParameter(11, "LoadingText", "Preparing the printout...");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderReport);
        builder.CloseComponent();
    }

    private void RenderReport(RenderTreeBuilder builder)
    {
        if (report is not null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "report-viewer-page");
            builder.OpenComponent<DxReportViewer>(2);
            builder.AddComponentParameter(3, "Report", (IReport)report);
            builder.AddComponentParameter(4, "CssClass", "report-viewer-frame");
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // When loading is not finished, nothing is drawn here and the frame's loading text stays
        // visible.
        if (loaded)
        {
            builder.OpenComponent<EmptyState>(5);
            builder.AddComponentParameter(6, "Text", "The No Due Certificate of that request has not been issued.");
            builder.AddComponentParameter(7, "Id", "printNotFound");
            builder.CloseComponent();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!HrEnabled)
        {
            return;
        }

        // Resetting the state before the awaits stops a changed Id from showing the previous
        // request's certificate while the new one builds.
        loaded = false;
        report = null;

        // If no authentication state is cascaded, an empty, unauthenticated principal is passed to
        // the letterhead lookup.
        ClaimsPrincipal user =
            (AuthenticationStateTask is null)
            ? new ClaimsPrincipal()
            : (await AuthenticationStateTask).User;

        // The context is disposed when the method returns, after BuildAsync has completed.
        await using HumanResourceDbContext context =
            await Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>()
                .CreateDbContextAsync();

        report = await NoDueReport.BuildAsync(context, Id, await DevelopmentLetterhead.GetAsync(Services, user));
        loaded = true;
    }

    /// <summary>
    /// This attribute is applied to the class, so the page runs interactively without prerendering.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
