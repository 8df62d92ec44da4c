/*
 * Serves /accounting/reports/receipts-payments under the PageAccess policy by rendering one
 * AccountingReportPage with Kind set to AcctReportKind.ReceiptsAndPayments.
 */
using Best.AcctReports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.AccountingModule;

/// <summary>Receipts &amp; Payments report.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/accounting/reports/receipts-payments")]
[ReceiptsPaymentsReportPage.PageRenderMode]
public class ReceiptsPaymentsReportPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AccountingReportPage>(0);
        // The name "Kind" is bound by string when parameters are set, so it must match an
        // AccountingReportPage parameter exactly.
        builder.AddComponentParameter(1, "Kind", AcctReportKind.ReceiptsAndPayments);
        builder.CloseComponent();
    }

    /// <summary>
    /// Attaches the shared render mode to this page through the class attribute.
    /// </summary>
    private sealed class PageRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
