/*
 * Shows a proposal, invoice or receipt from the contracting database as a report preview, chosen
 * by the route's kind and id. On each parameter set, the page opens a short-lived context, loads
 * company settings and the user's brand color, then fetches the one matching record with its
 * related rows and hands it to DocumentReports to build the report. BuildRenderTree passes the
 * results to ReportViewerFrame, which shows the viewer, or a not-found message when no report was
 * built.
 */
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Data;
using Best.Printing;
using Contracting.Data;
using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.ContractingModule;

/// <summary>Proposal, invoice, or receipt as a report preview.</summary>
[Authorize(Roles = "SuperAdmin,Admin")]
[Route("/contracting/print/{Kind}/{Id:int}")]
[DocumentReportPage.InteractiveNoPrerenderRenderMode]
public class DocumentReportPage : ComponentBase
{
    /// <summary>proposal, invoice, or receipt.</summary>
    [Parameter] public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// Comes from the int-constrained route segment, so a non-numeric id never reaches this page.
    /// </summary>
    [Parameter] public int Id { get; set; }
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    [Inject] private UserPreferencesCache Preferences { get; set; } = default!;
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Stays null for an unknown kind or a missing record, which makes the child content render the
    /// not-found message.
    /// </summary>
    private XtraReport? report;
    /// <summary>
    /// Passed to ReportViewerFrame as Loaded and set only after the lookup finishes, whether or not
    /// a record was found.
    /// </summary>
    private bool loaded;
    private string title = "Document";
    private string subtitle = string.Empty;
    private string backUrl = "/contracting";
    private string backCaption = "Contracting";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n\r\n");
        builder.OpenComponent<ReportViewerFrame>(3);
        builder.AddComponentParameter(4, "BackUrl", backUrl);
        builder.AddComponentParameter(5, "BackCaption", backCaption);
        builder.AddComponentParameter(6, "Subtitle", subtitle);
        builder.AddComponentParameter(7, "Loaded", loaded);
        // Derived from title, so a proposal shows "Loading proposal..." and an unknown kind shows
        // "Loading document...".
        builder.AddComponentParameter(8, "LoadingText", $"Loading {title.ToLowerInvariant()}...");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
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
            content.AddContent(15, title);
            content.AddContent(16, " not found.");
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // The context lives only for this lookup; the report is built from already-loaded entities
        // before it is disposed.
        await using var db = await DbFactory.CreateDbContextAsync();
        var profile = await CompanySettings.GetAsync(db);
        var primary = await BrandColorAsync();

        // Matched case-insensitively, so "Invoice" and "invoice" both work; any other kind skips
        // every case and keeps the default title and back link.
        switch (Kind.ToLowerInvariant())
        {
            case "proposal":
                title = "Proposal";
                backUrl = "/contracting/proposals";
                backCaption = "Proposals";
                // Read-only query with related rows included up front, because nothing is loaded
                // after the context is disposed.
                var proposal = await db.Proposals.AsNoTracking()
                    .Include(p => p.Project).ThenInclude(p => p.Customer)
                    .Include(p => p.Lines).FirstOrDefaultAsync(p => p.Id == Id);
                if (proposal is not null)
                {
                    subtitle = $"{proposal.SerialNumber} - {proposal.CustomerName}";
                    report = DocumentReports.Proposal(proposal, profile, primary);
                    // DisplayName is set from DownloadName, so the viewer's exported name is built
                    // from the serial and customer.
                    report.DisplayName = DownloadName(proposal.SerialNumber, proposal.CustomerName);
                }
                break;
            case "invoice":
                title = "Invoice";
                backUrl = "/contracting/invoices";
                backCaption = "Invoices";
                var invoice = await db.Invoices.AsNoTracking()
                    .Include(i => i.Project).Include(i => i.Customer)
                    .Include(i => i.Lines).Include(i => i.Receipts).FirstOrDefaultAsync(i => i.Id == Id);
                if (invoice is not null)
                {
                    subtitle = $"{invoice.SerialNumber} - {invoice.Customer?.Name}";
                    report = DocumentReports.Invoice(invoice, profile, primary);
                    report.DisplayName = DownloadName(invoice.SerialNumber, invoice.Customer?.Name);
                }
                break;
            case "receipt":
                title = "Receipt";
                backUrl = "/contracting/receipts";
                backCaption = "Receipts";
                var receipt = await db.Receipts.AsNoTracking()
                    .Include(r => r.Project).ThenInclude(p => p.Customer)
                    .Include(r => r.Customer).Include(r => r.Invoice)
                    .FirstOrDefaultAsync(r => r.Id == Id);
                if (receipt is not null)
                {
                    // Uses the payer's name; when it is null the subtitle ends in the bare
                    // separator, e.g. "R-7 - ".
                    subtitle = $"{receipt.SerialNumber} - {receipt.PayerCustomer?.Name}";
                    report = DocumentReports.Receipt(receipt, profile, primary);
                    report.DisplayName = DownloadName(receipt.SerialNumber, receipt.PayerCustomer?.Name);
                }
                break;
        }

        loaded = true;
    }

    private static string DownloadName(string serialNumber, string? customerName)
    {
        // A blank or null name adds nothing, so the result is just the serial; otherwise the
        // trimmed name follows an underscore.
        var customer = string.IsNullOrWhiteSpace(customerName) ? string.Empty : $"_{customerName.Trim()}";
        var name = serialNumber + customer;
        // Each character the platform forbids in file names becomes a space; for example serial
        // "P/12" with customer " Acme " gives "P 12_Acme".
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(ch, ' ');
        }
        return name;
    }

    private async Task<string> BrandColorAsync() =>
        await UserBrandColor.GetAsync(Preferences, AuthenticationStateTask is null ? null : (await AuthenticationStateTask).User);

    /// <summary>
    /// Nested attribute that supplies RenderModes.InteractiveNoPrerender as the mode for this page
    /// through the class-level attribute.
    /// </summary>
    private sealed class InteractiveNoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
