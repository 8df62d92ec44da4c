/*
 * Renders a printable Annual Tax Statement for the employee and tax year given in the route.
 * OnParametersSetAsync builds the report each time parameters are set. BuildRenderTree then reads
 * the shared report and loaded fields and shows one of three things: a report viewer, an
 * empty-state message when loading finished without a report, or nothing inside the frame while
 * loading is still running. Whether full numbers are printed depends on the optional HrAccess
 * service and the current user. When HrEnabled is false, both methods stop early and the page
 * renders only NotFoundContent.
 */
using Best.Components.Pages.HumanResourceModule.StaffDevelopment;
using Best.Controls;
using Best.Core.Components.Pages;
using DevExpress.XtraReports.UI;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// Prints the selected employee's Annual Tax Statement. Full numbers are
/// shown only when the current user may see them.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "PageAccess")]
[Microsoft.AspNetCore.Components.Route(
    "/human-resource/tax-statement/print/{EmployeeId:int}/{YearStart:int}")]
[TaxStatementPrintPage.InteractiveNoPrerenderMode]
public class TaxStatementPrintPage : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Parameter]
    public int EmployeeId { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public int YearStart { get; set; }

    [Microsoft.AspNetCore.Components.CascadingParameter]
    private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthenticationStateTask { get; set; }

    [Microsoft.AspNetCore.Components.Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// Set by OnParametersSetAsync. It is null both while loading and when BuildAsync returns no
    /// report, so loaded is what tells those two cases apart.
    /// </summary>
    private XtraReport? report;
    private bool loaded;

    /// <summary>
    /// Evaluated on every render and on every parameter set, so both methods agree on whether the
    /// page exists for the current services.
    /// </summary>
    private bool HrEnabled => DevelopmentLetterhead.Enabled(Services);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        if (!HrEnabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // Sequence numbers are fixed literals per source position so that Blazor's diff can match
        // frames across renders; reusing or reordering them would break that matching.
        builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(title =>
            title.AddContent(3, "Annual Tax Statement")));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n");

        builder.OpenComponent<Best.Core.Components.Layout.PageHeader>(5);
        builder.AddComponentParameter(6, "Title", "Annual Tax Statement");
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n\r\n");

        builder.OpenComponent<ReportViewerFrame>(8);
        builder.AddComponentParameter(9, "BackUrl", "/human-resource/tax-statement");
        builder.AddComponentParameter(10, "BackCaption", "Annual Tax Statement");
        builder.AddComponentParameter(11, "BackLinkId", "printBackLink");
        builder.AddComponentParameter(12, "Loaded", loaded);
        builder.AddComponentParameter(13, "LoadingText", "Preparing the printout...");
        builder.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(content =>
        {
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

            // Reached only when report is null. Once loading has finished, this means BuildAsync
            // returned nothing for this employee and year, for example a route ending in /42/2023.
            if (loaded)
            {
                content.OpenComponent<EmptyState>(20);
                content.AddComponentParameter(21, "Text", "That employee has no finalised pay in that tax year.");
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

        // Cleared before the first await. When EmployeeId or YearStart change on the same page
        // instance, the render that occurs at that await then shows the loading state instead of
        // the previous employee's report.
        loaded = false;
        report = null;

        // Without a cascading authentication state the user is an empty ClaimsPrincipal, which is
        // still passed to the access check and the letterhead lookup.
        var user = AuthenticationStateTask is null
            ? new System.Security.Claims.ClaimsPrincipal()
            : (await AuthenticationStateTask).User;

        // GetService returns null when no HrAccess is registered. In that case the short-circuit
        // skips the await and fullPan stays false.
        var access = Services.GetService<Best.Modules.HrAccess>();
        var fullPan = access is not null && await access.CanSeeFullNumbersAsync(user);

        var factory = Services.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<HumanResource.Data.HumanResourceDbContext>>();
        // await using disposes the context when the method ends, after both the settings read and
        // BuildAsync have finished with it.
        await using var context = await factory.CreateDbContextAsync();
        var settings = await HumanResource.Services.StatutoryRules.GetAsync(context);

        report = await HumanResource.Reports.TaxStatementReport.BuildAsync(
            context, EmployeeId, YearStart,
            await DevelopmentLetterhead.GetAsync(Services, user), fullPan, settings.Tan);
        // Set only after BuildAsync completes. An exception from any earlier await leaves loaded
        // false and report null.
        loaded = true;
    }

    /// <summary>
    /// RenderModeAttribute is abstract, so this nested attribute is what applies
    /// RenderModes.InteractiveNoPrerender to the page class.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : Microsoft.AspNetCore.Components.RenderModeAttribute
    {
        public override Microsoft.AspNetCore.Components.IComponentRenderMode Mode
            => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
