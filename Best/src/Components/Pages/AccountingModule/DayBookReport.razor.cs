/*
 * Routes /accounting/reports/day-book, behind the PageAccess policy and rendered interactively
 * without prerendering, to a page that renders only an AccountingReportPage with its Kind fixed to
 * AcctReportKind.DayBook.
 */
using Best.AcctReports;
using Best.Core.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.AccountingModule;

[Authorize(Policy = "PageAccess")]
[Route("/accounting/reports/day-book")]
[DayBookReportPage.NoPrerenderModeAttribute]
public class DayBookReportPage: ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AccountingReportPage>(0);
        __builder.AddComponentParameter(1, "Kind", AcctReportKind.DayBook);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Private and nested, so this render mode applies to this page alone.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
