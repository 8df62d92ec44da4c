/*
 * Serves the bank ledger report at its route to users who pass the "PageAccess" policy, by
 * rendering the shared AccountingReportPage with Kind set to BankLedger. The nested attribute sets
 * the page's render mode.
 */
using Best.AcctReports;
using Best.Core.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.AccountingModule;

[Authorize(Policy = "PageAccess")]
[Route("/accounting/reports/bank-ledger")]
[BankLedgerReportPage.InteractiveNoPrerenderRenderMode]
public class BankLedgerReportPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AccountingReportPage>(0);
        // The page has no markup of its own; Kind alone decides which report the shared component
        // shows. The fixed sequence numbers let the renderer match this frame across renders.
        __builder.AddComponentParameter(1, "Kind", Best.AcctReports.AcctReportKind.BankLedger);
        __builder.CloseComponent();
    }

    /// <summary>
    /// The framework reads Mode from this attribute to pick how the page renders.
    /// </summary>
    private sealed class InteractiveNoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
