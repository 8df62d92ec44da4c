/*
 * Shows a printable product catalog report in a report viewer, but only when the point-of-sale
 * feature is registered and enabled. OnParametersSetAsync rebuilds the report from the user's
 * letterhead and an optional category from the query string. BuildRenderTree then reads the report
 * and loaded fields to decide what the viewer frame shows. The nested attribute makes the page
 * render interactively without prerendering.
 */
using Best.Components.Pages.HumanResourceModule.StaffDevelopment;
using Best.Controls;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports;
using DevExpress.XtraReports.UI;
using HumanResource.Reports.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PointOfSale;
using PointOfSale.Data;
using System.Security.Claims;

namespace Best.Components.Pages.PointOfSaleModule
{
    [Authorize(Policy = "PageAccess")]
    [Route("/point-of-sale/products/print/catalog")]
    [PosCatalogPrintPage.InteractiveNoPrerenderAttribute]
    public class PosCatalogPrintPage : ComponentBase
    {
        [Inject] private IServiceProvider Services { get; set; } = null!;
        /// <summary>
        /// Zero or negative values mean no filter: ?category=0 builds the full catalog, while
        /// ?category=5 passes 5 through.
        /// </summary>
        [SupplyParameterFromQuery(Name = "category")] public int? Category { get; set; }

        [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        /// <summary>
        /// Stays null until the catalog is built, and the frame's child content renders nothing
        /// while it is null.
        /// </summary>
        private XtraReport? report;
        /// <summary>
        /// Passed to the frame as Loaded. It becomes true only after the report is built, so a
        /// failed build leaves it false.
        /// </summary>
        private bool loaded;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // If the feature service is missing or disabled, only the not-found content renders.
            // OnParametersSetAsync also returns early, so no report is built.
            var feature = Services.GetService<PointOfSaleFeature>();
            if (feature is null || !feature.Enabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<PageTitle>(1);
            // Sequence numbers are fixed literals so the renderer can match elements between
            // renders.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Product Catalog")));
            builder.CloseComponent();

            builder.OpenComponent<PageHeader>(5);
            builder.AddComponentParameter(6, "Title", "Product Catalog");
            builder.CloseComponent();

            builder.OpenComponent<ReportViewerFrame>(8);
            builder.AddComponentParameter(9, "BackUrl", "/point-of-sale/products");
            builder.AddComponentParameter(10, "BackCaption", "Products");
            builder.AddComponentParameter(11, "BackLinkId", "printBackLink");
            builder.AddComponentParameter(12, "Loaded", loaded);
            builder.AddComponentParameter(13, "LoadingText", "Preparing the catalog...");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
            {
                if (report is null) return;

                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "report-viewer-page");
                content.OpenComponent<DxReportViewer>(17);
                content.AddComponentParameter(18, "Report", (IReport)report);
                content.AddComponentParameter(19, "CssClass", "report-viewer-frame");
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnParametersSetAsync()
        {
            var feature = Services.GetService<PointOfSaleFeature>();
            if (feature is null || !feature.Enabled) return;

            // Cleared before each rebuild so a changed category shows the loading text instead of
            // the previous catalog.
            loaded = false;
            report = null;

            // Without a cascaded authentication state, the letterhead lookup gets an empty
            // principal.
            var user = AuthenticationStateTask is null
                ? new ClaimsPrincipal()
                : (await AuthenticationStateTask).User;
            var brand = await DevelopmentLetterhead.GetAsync(Services, user);

            var context = await Services.GetRequiredService<IDbContextFactory<PointOfSaleDbContext>>().CreateDbContextAsync();
            // The report is built inside this block, while the context is still open, and the
            // context is disposed afterwards.
            await using (context)
            {
                report = await PosReports.CatalogAsync(context, brand, Category is > 0 ? Category : null);
                loaded = true;
            }
        }

        private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
        }
    }
}
