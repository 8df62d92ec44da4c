/*
 * Shows one printable point-of-sale report, picked by the request path, but only while the
 * point-of-sale feature is enabled. Each time parameters are set, the async load clears the two
 * state fields, resolves the user, fetches a letterhead for that user, opens a fresh database
 * context and builds the matching report. The render method reads those fields to choose between
 * the report viewer and an empty-state notice. Caption, back link, empty text and report kind all
 * come from the same two path checks.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Components.Pages.HumanResourceModule.StaffDevelopment;
using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports.UI;
using HumanResource.Reports.Development;
using PointOfSale;
using PointOfSale.Data;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Hosts a point-of-sale document's report frame outside the management
/// shell — the printable sale bill, the picking list, and the counter
/// shift slip. The look of the document is the frame — back link, loader,
/// viewer, "no such document" notice; this page only builds the report
/// and names the return address, so a direct link or a reload works just
/// as going through the pages does. One page holds all three documents,
/// distinguished by path: <c>/print/{n}</c> is the bill,
/// <c>/sales-orders/picking/{n}</c> the picking list, and
/// <c>/counter-shifts/print/{n}</c> the shift slip.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/sale-bills/print/{Id:int}")]
[Route("/point-of-sale/sales-orders/picking/{Id:int}")]
[Route("/point-of-sale/counter-shifts/print/{Id:int}")]
[PosPrintPage.InteractiveNoPrerenderModeAttribute]
public class PosPrintPage : ComponentBase
{
    [Parameter] public int Id { get; set; }

    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] IServiceProvider Services { get; set; } = default!;

    [CascadingParameter] Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>The path names the document.</summary>
    bool IsPicking
        => Navigation.ToBaseRelativePath(Navigation.Uri)
               .StartsWith("point-of-sale/sales-orders/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every ternary below tests this before IsPicking; a path matching neither prefix falls
    /// through to the sale bill.
    /// </summary>
    bool IsShift
        => Navigation.ToBaseRelativePath(Navigation.Uri)
               .StartsWith("point-of-sale/counter-shifts/", StringComparison.OrdinalIgnoreCase);

    string Caption => IsShift ? "Counter Shift Slip" : IsPicking ? "Picking List" : "Sale Bill";

    string BackUrl => IsShift ? "/point-of-sale/counter-shifts"
                     : IsPicking ? "/point-of-sale/sales-orders" : "/point-of-sale/sale-bills";

    string BackCaption => IsShift ? "Counter Shifts" : IsPicking ? "Sales Orders" : "Sale Bills";

    /// <summary>
    /// Null with loaded false means the load is still running; null with loaded true means the
    /// builder returned nothing, which is shown as not found.
    /// </summary>
    XtraReport? report;
    bool loaded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The same feature check guards the load, so when the feature is absent or disabled,
        // nothing is queried and only NotFoundContent renders.
        if (Services.GetService<PointOfSaleFeature>() is not { Enabled: true })
        {
            // Sequence numbers are fixed literals tied to source position so Blazor's diff can
            // match frames across renders; keep them constant and unique rather than computed.
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, Caption)));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n");

        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", Caption);
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n\r\n");

        builder.OpenComponent<ReportViewerFrame>(8);
        builder.AddComponentParameter(9, "BackUrl", BackUrl);
        builder.AddComponentParameter(10, "BackCaption", BackCaption);
        builder.AddComponentParameter(11, "BackLinkId", "printBackLink");
        builder.AddComponentParameter(12, "Loaded", loaded);
        builder.AddComponentParameter(13, "LoadingText", "Preparing the printout...");
        // The lambda reads report and loaded when the frame renders its content, so each re-render
        // of this page reflects the current state.
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
        {
            if (report is not null)
            {
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "report-viewer-page");
                content.OpenComponent<DxReportViewer>(17);
                content.AddComponentParameter(18, "Report", (DevExpress.XtraReports.IReport)report);
                content.AddComponentParameter(19, "CssClass", "report-viewer-frame");
                content.CloseComponent();
                content.CloseElement();
            }
            else if (loaded)
            {
                content.OpenComponent<EmptyState>(20);
                content.AddComponentParameter(21, "Text",
                    IsShift ? "That shift does not exist."
                    : IsPicking ? "That order has no picking list." : "That bill does not exist.");
                content.AddComponentParameter(22, "Id", "printNotFound");
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (Services.GetService<PointOfSaleFeature>() is not { Enabled: true })
        {
            return;
        }

        // Reset before the first await so that a new Id on the same page instance does not keep
        // showing the previous report while the next one is built.
        loaded = false;
        report = null;
        // Without a cascading authentication state, an empty unauthenticated principal is passed
        // to the letterhead lookup.
        var user = AuthenticationStateTask is null
            ? new System.Security.Claims.ClaimsPrincipal()
            : (await AuthenticationStateTask).User;
        var brand = await DevelopmentLetterhead.GetAsync(Services, user);
        // A new context is created for each load and disposed when this method returns, after the
        // report has been built.
        await using var context = await Services.GetRequiredService<IDbContextFactory<PointOfSaleDbContext>>().CreateDbContextAsync();
        // Example: /point-of-sale/counter-shifts/print/7 makes IsShift true, so ShiftSlipAsync
        // runs with Id 7 and the user's letterhead.
        report = IsShift ? await PosReports.ShiftSlipAsync(context, Id, brand)
            : IsPicking ? await PosReports.PickingListAsync(context, Id, brand)
                        : await PosReports.SaleBillAsync(context, Id, brand);
        loaded = true;
    }

    /// <summary>Renders the page interactively, without prerendering.</summary>
    sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Without prerendering, the report load runs only in the interactive session instead of
        /// once during a server prerender pass and again after connecting.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
