/*
 * Sends the account-head list route to the shared accounting report component with this report
 * kind, rendering interactively with no prerender.
 */
using Best.Core.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Best.AcctReports;

namespace Best.Components.Pages.AccountingModule
{
	[Authorize(Policy = "PageAccess")]
	[Route("/accounting/reports/account-heads")]
	[RenderModeInteractiveNoPrerender]
	public class AccountHeadListReportPage : ComponentBase
	{
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Sequence numbers stay constant so render diffing matches frames between renders.
			builder.OpenComponent<AccountingReportPage>(0);
			builder.AddComponentParameter(1, "Kind", AcctReportKind.AccountHeadList);
			builder.CloseComponent();
		}

		/// <summary>
		/// The page's render-mode attribute resolves here to RenderModes.InteractiveNoPrerender.
		/// </summary>
		private sealed class RenderModeInteractiveNoPrerenderAttribute : RenderModeAttribute
		{
			public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
		}
	}
}
