/*
 * Maps the trial-balance URL to a page, gated by the "PageAccess" policy, that renders only the
 * shared accounting report component with its kind set to trial balance. The page keeps no state,
 * and its nested attribute selects an interactive render mode without prerendering.
 */
namespace Best.Components.Pages.AccountingModule
{
    [global::Microsoft.AspNetCore.Authorization.Authorize(Policy = "PageAccess")]
    [global::Microsoft.AspNetCore.Components.Route("/accounting/reports/trial-balance")]
    [TrialBalanceReportPage.InteractiveNoPrerenderModeAttribute]
    public class TrialBalanceReportPage : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenComponent<global::Best.Components.Pages.AccountingModule.AccountingReportPage>(0);
            // The kind passed here is the only thing that makes the shared report show a trial
            // balance; TypeCheck ensures the value is an AcctReportKind.
            builder.AddComponentParameter(1, "Kind", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Best.AcctReports.AcctReportKind>(
                global::Best.AcctReports.AcctReportKind.TrialBalance
            ));
            builder.CloseComponent();
        }

        private sealed class InteractiveNoPrerenderModeAttribute : global::Microsoft.AspNetCore.Components.RenderModeAttribute
        {
            /// <summary>
            /// The mode is read from the shared RenderModes setting, so changing that setting
            /// changes this page's mode.
            /// </summary>
            private static global::Microsoft.AspNetCore.Components.IComponentRenderMode ModeImpl { get => global::Best.Core.Components.RenderModes.InteractiveNoPrerender; }
            public override global::Microsoft.AspNetCore.Components.IComponentRenderMode Mode { get => ModeImpl; }
        }
    }
}
