/*
 * Maps /accounting/reports/general-ledger, guarded by the PageAccess policy, onto
 * AccountingReportPage with Kind set to GeneralLedger. This class carries only the route, the
 * policy and the render mode.
 */
using Best.AcctReports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Best.Components.Pages.AccountingModule;

[Authorize(Policy = "PageAccess")]
[Route("/accounting/reports/general-ledger")]
[GeneralLedgerReportPage.NoPrerenderRenderMode]
public class GeneralLedgerReportPage : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<AccountingReportPage>(0);
        builder.AddComponentParameter(1, nameof(AccountingReportPage.Kind), Best.AcctReports.AcctReportKind.GeneralLedger);
        builder.CloseComponent();
    }

    /// <summary>
    /// The class-level attribute names this nested type without its Attribute suffix, which C#
    /// allows. Being private keeps it usable only on this page.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
