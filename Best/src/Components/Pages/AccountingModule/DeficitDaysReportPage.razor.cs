/*
 * Serves /accounting/reports/deficit-days to users who pass the PageAccess policy. It does this by
 * rendering the shared AccountingReportPage with Kind set to DeficitDays, so the report itself is
 * built by that component.
 */
using Best.AcctReports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Best.Components.Pages.AccountingModule;

[Authorize(Policy = "PageAccess")]
[Route("/accounting/reports/deficit-days")]
[DeficitDaysReportPage.NoPrerenderRenderMode]
public class DeficitDaysReportPage : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<AccountingReportPage>(0);
        // The sequence numbers 0 and 1 are fixed literals so the render tree diff can match these
        // frames from one render to the next.
        builder.AddComponentParameter(1, nameof(AccountingReportPage.Kind), Best.AcctReports.AcctReportKind.DeficitDays);
        builder.CloseComponent();
    }

    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
