/*
 * Prints six kinds of education records from one page. The kind comes from matching the current
 * URL path against the Kinds table, not from a route parameter, and the route values feed the
 * matching EduReports builder. On each parameter set, if the EducationFeature service is present
 * and enabled, it fetches the letterhead brand for the signed-in user and the local date. It then
 * opens a fresh EducationDbContext, builds the report and marks the build as done. The render
 * shows not-found content when the feature is off. Otherwise it shows a titled ReportViewerFrame
 * holding the viewer, an empty-state message when no report came back, or the frame's loading text
 * while building.
 */
using Best.Components.Pages.HumanResourceModule.StaffDevelopment;
using Best.Core.Components.Pages;
using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports.UI;
using Education;
using Education.Data;
using Education.Models;
using HumanResource.Reports.Development;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using System.Security.Claims;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// The printed artifacts; each kind owns a route of its own, so the
/// addresses speak of what is being printed as the menu words it.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "PageAccess")]
[Microsoft.AspNetCore.Components.Route("/education/fee-invoices/print/{Id:int}")]
[Microsoft.AspNetCore.Components.Route("/education/fee-receipts/print/{Id:int}")]
[Microsoft.AspNetCore.Components.Route("/education/no-due/print/{Id:int}")]
[Microsoft.AspNetCore.Components.Route("/education/certificates/print/{Id:int}")]
[Microsoft.AspNetCore.Components.Route("/education/results/print/{Id:int}/{StudentId:int}")]
[Microsoft.AspNetCore.Components.Route("/education/hall-allocation/print/{Id:int}/{Day}/{Session:int}")]
[EduPrintPage.InteractiveNoPrerender]
public class EduPrintPage : ComponentBase
{
    // Each route's kind, in the order the routes are declared: the address
    // speaks of what is being printed as the menu words it.
    private static readonly PrintKind[] Kinds =
    [
        new("fee-invoices", "Fee Invoice", "/education/fee-invoices", "Fee Invoices"),
        new("fee-receipts", "Fee Receipt", "/education/fee-receipts", "Fee Receipts"),
        new("no-due", "No Due Certificate", "/education/no-due", "No Due Certificates"),
        new("certificates", "Certificate", "/education/certificates", "Certificates"),
        new("results", "Report Card", "/education/results", "Results"),
        new("hall-allocation", "Hall Allocation", "/education/hall-allocation", "Hall Allocation")
    ];

    /// <summary>
    /// Null both while a build is pending and when the kind or route values yield nothing; loaded
    /// tells these two cases apart.
    /// </summary>
    private XtraReport? report;

    /// <summary>
    /// Set false when a build starts and true when it ends. The frame and the empty-state branch
    /// both read it.
    /// </summary>
    private bool loaded;

    /// <summary>
    /// The record key handed to every builder; what it identifies depends on the kind.
    /// </summary>
    [Parameter]
    public int Id { get; set; }

    /// <summary>
    /// Report cards only - the student the print is for.
    /// </summary>
    [Parameter]
    public int StudentId { get; set; }

    /// <summary>
    /// The hall allocation slips - the exam day, as yyyyMMdd.
    /// </summary>
    [Parameter]
    public string? Day { get; set; }

    /// <summary>
    /// Hall allocation only. Unless it is a defined ExamSession value, no report is built.
    /// </summary>
    [Parameter]
    public int Session { get; set; }

    // The signed-in user, for the letterhead.
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Read by Kind to tell which route was used.
    /// </summary>
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Services are resolved on demand with GetService, so a missing EducationFeature or
    /// TimeProvider yields null instead of failing injection.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Example: for /education/results/print/5/9 the base-relative path starts with
    /// education/results/, so the Report Card kind is used. The trailing slash keeps one key from
    /// matching as a bare prefix of a longer one. An unmatched path falls back to the first entry,
    /// Fee Invoice.
    /// </summary>
    private PrintKind Kind
    {
        get
        {
            string path = Navigation.ToBaseRelativePath(Navigation.Uri);
            return Kinds.FirstOrDefault(k => path.StartsWith("education/" + k.Key + "/",
                StringComparison.OrdinalIgnoreCase)) ?? Kinds[0];
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // With the service missing or disabled, nothing is built and report and loaded keep their
        // previous values. BuildRenderTree repeats this check to show not-found content.
        EducationFeature? feature = Services.GetService<EducationFeature>();
        if (feature is null || !feature.Enabled)
        {
            return;                               // the render states the closed door
        }

        // Rebuilt on every parameter set, not only the first: a route change
        // between two prints reuses the component, and a report left in place
        // would keep the previous printout.
        loaded = false;
        report = null;

        // Without cascading authentication state, an empty principal is used, so the letterhead is
        // still requested.
        ClaimsPrincipal user = AuthenticationStateTask is null
            ? new ClaimsPrincipal()
            : (await AuthenticationStateTask).User;

        ReportBrand brand = await DevelopmentLetterhead.GetAsync(Services, user);
        // A registered TimeProvider is used in place of the system clock. Only the local date part
        // is kept, and only the invoice builder takes it.
        DateTime today = (Services.GetService<TimeProvider>() ?? TimeProvider.System)
            .GetLocalNow().Date;

        // A context per build; the page owns its lifetime.
        await using EducationDbContext context =
            await Services.GetRequiredService<IDbContextFactory<EducationDbContext>>()
                .CreateDbContextAsync();

        // Hall allocation needs Day to parse exactly as yyyyMMdd in the invariant culture and
        // Session to be a defined ExamSession. If either check fails, the arm falls through to
        // null and the empty state is shown instead of a report.
        report =
            Kind.Key switch
            {
                "fee-invoices" => await EduReports.InvoiceAsync(context, Id, brand, today),

                "fee-receipts" => await EduReports.ReceiptAsync(context, Id, brand),

                "no-due" => await EduReports.NoDueAsync(context, Id, brand),

                "certificates" => await EduReports.CertificateAsync(context, Id, brand),

                "results" => await EduReports.ReportCardAsync(context, Id, StudentId, brand),

                "hall-allocation" when DateTime.TryParseExact(
                    Day, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime examDay) &&
                    Enum.IsDefined(typeof(ExamSession), Session)
                    => await EduReports.SeatingAsync(context, Id, examDay, (ExamSession)Session, brand),

                _ => null
            };

        // Set even when report is null. This is what switches the frame from its loading text to
        // the empty-state message.
        loaded = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The same feature check as the build, so a disabled module never shows the frame.
        EducationFeature? feature = Services.GetService<EducationFeature>();
        if (feature is null || !feature.Enabled)
        {
            __builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0);
            __builder.CloseComponent();
            return;
        }

        // The browser title and the page header both use the kind's caption.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(1);
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            __builder2.AddContent(3, Kind.Caption);
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n");

        __builder.OpenComponent<Best.Core.Components.Layout.PageHeader>(5);
        __builder.AddComponentParameter(6, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Kind.Caption!));
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\n\n");
        __builder.OpenComponent<Best.Controls.ReportViewerFrame>(8);
        // The back link returns to the list page of the kind being printed.
        __builder.AddComponentParameter(9, nameof(Best.Controls.ReportViewerFrame.BackUrl), Kind.BackUrl);
        __builder.AddComponentParameter(10, nameof(Best.Controls.ReportViewerFrame.BackCaption), Kind.BackCaption);
        __builder.AddComponentParameter(11, nameof(Best.Controls.ReportViewerFrame.BackLinkId), "printBackLink");
        // While this is false, the frame shows LoadingText.
        __builder.AddComponentParameter(12, nameof(Best.Controls.ReportViewerFrame.Loaded), loaded);
        __builder.AddComponentParameter(13, nameof(Best.Controls.ReportViewerFrame.LoadingText), "Preparing the printout...");
        __builder.AddAttribute(14, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            // Three states: the report shows in the viewer; loaded with no report shows the empty
            // state; otherwise nothing is added here.
            if (report is not null)
            {
                __builder2.OpenElement(15, "div");
                __builder2.AddAttribute(16, "class", "report-viewer-page");
                __builder2.OpenComponent<DxReportViewer>(17);
                __builder2.AddComponentParameter(18, "Report", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.XtraReports.IReport>(report));
                __builder2.AddComponentParameter(19, "CssClass", "report-viewer-frame");
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            else if (loaded)
            {
                __builder2.OpenComponent<Best.Controls.EmptyState>(20);
                __builder2.AddComponentParameter(21, "Text", "There is nothing to print for that record.");
                __builder2.AddComponentParameter(22, "Id", "printNotFound");
                __builder2.CloseComponent();
            }
        }
        ));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Key is matched against the path segment after education/. Caption titles the page, and
    /// BackUrl and BackCaption feed the frame's back link.
    /// </summary>
    private sealed record PrintKind(string Key, string Caption, string BackUrl, string BackCaption);

    /// <summary>
    /// Applied to the page class above, giving it the InteractiveNoPrerender mode defined in
    /// RenderModes.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
