/*
 * Renders a printable weekly staff roster for the roster Id in the route. OnParametersSetAsync
 * resets state, resolves the user, opens a HumanResourceDbContext and builds the report with
 * RosterReport.BuildAsync and the user's letterhead. BuildRenderTree then uses the report and
 * loaded fields to choose between the viewer, an empty-state message, or nothing. Here the user is
 * used only for the letterhead lookup, since no access service is consulted. When HrEnabled is
 * false, both methods return early and the page shows NotFoundContent.
 */
using Best.Components.Pages.HumanResourceModule.StaffDevelopment;
using Best.Controls;
using Best.Core.Components.Pages;
using DevExpress.XtraReports.UI;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// The weekly staff roster, printed.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "PageAccess")]
[Microsoft.AspNetCore.Components.Route("/human-resource/weekly-roster/print/{Id:int}")]
[WeeklyRosterPrintPage.InteractiveNoPrerenderMode]
public class WeeklyRosterPrintPage : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Parameter]
    public int Id { get; set; }

    [Microsoft.AspNetCore.Components.CascadingParameter]
    private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthenticationStateTask { get; set; }

    [Microsoft.AspNetCore.Components.Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// Null while loading, and also when RosterReport.BuildAsync returns null for the Id, which the
    /// page reports as a roster that does not exist.
    /// </summary>
    private XtraReport? report;
    private bool loaded;

    private bool HrEnabled => DevelopmentLetterhead.Enabled(Services);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // With HR disabled, only NotFoundContent is emitted and OnParametersSetAsync skips
        // loading, so report stays null.
        if (!HrEnabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(title =>
            title.AddContent(3, "Weekly Staff Roster")));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n");

        builder.OpenComponent<Best.Core.Components.Layout.PageHeader>(5);
        builder.AddComponentParameter(6, "Title", "Weekly Staff Roster");
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n\r\n");

        builder.OpenComponent<ReportViewerFrame>(8);
        builder.AddComponentParameter(9, "BackUrl", "/human-resource/weekly-roster");
        builder.AddComponentParameter(10, "BackCaption", "Weekly Roster");
        builder.AddComponentParameter(11, "BackLinkId", "printBackLink");
        // True once OnParametersSetAsync has completed, whether or not a report came back; the
        // child content below depends on this.
        builder.AddComponentParameter(12, "Loaded", loaded);
        builder.AddComponentParameter(13, "LoadingText", "Preparing the printout...");
        builder.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(content =>
        {
            // A built report takes priority. Otherwise loaded separates "finished, nothing found"
            // from "still loading", and in the loading case this fragment adds nothing.
            if (report is not null)
            {
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "report-viewer-page");
                content.OpenComponent<DevExpress.Blazor.Reporting.DxReportViewer>(17);
                content.AddComponentParameter(18, "Report", (DevExpress.XtraReports.IReport)report);
                content.AddComponentParameter(19, "CssClass", "report-viewer-frame");
                content.CloseComponent();
                content.CloseElement();
                return;
            }

            if (loaded)
            {
                content.OpenComponent<EmptyState>(20);
                content.AddComponentParameter(21, "Text", "That roster does not exist.");
                content.AddComponentParameter(22, "Id", "printNotFound");
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!HrEnabled)
        {
            return;
        }

        // Reset on every parameter set. Navigating from /print/5 to /print/6 therefore renders the
        // loading state at the first await instead of still showing roster 5.
        loaded = false;
        report = null;

        // Without a cascading authentication state, an empty ClaimsPrincipal is used for the
        // letterhead lookup.
        var user = AuthenticationStateTask is null
            ? new System.Security.Claims.ClaimsPrincipal()
            : (await AuthenticationStateTask).User;
        var factory = Services.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<HumanResource.Data.HumanResourceDbContext>>();
        await using var context = await factory.CreateDbContextAsync();

        // The context is disposed by await using when the method ends, after BuildAsync has
        // returned.
        report = await HumanResource.Reports.RosterReport.BuildAsync(
            context, Id, await DevelopmentLetterhead.GetAsync(Services, user));
        loaded = true;
    }

    /// <summary>
    /// Supplies RenderModes.InteractiveNoPrerender as this page's render mode by overriding the
    /// abstract Mode of RenderModeAttribute.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : Microsoft.AspNetCore.Components.RenderModeAttribute
    {
        public override Microsoft.AspNetCore.Components.IComponentRenderMode Mode
            => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
