/*
 * Serves /accounting/journal under the PageAccess policy by rendering VoucherEntry with Type set
 * to VoucherType.Journal. The journal page reuses the shared voucher entry component.
 */
using Accounting.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Best.Components.Pages.AccountingModule;

[Authorize(Policy = "PageAccess")]
[Route("/accounting/journal")]
[JournalVouchers.NoPrerenderRenderMode]
public class JournalVouchers : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<VoucherEntry>(0);
        builder.AddComponentParameter(1, nameof(VoucherEntry.Type), VoucherType.Journal);
        builder.CloseComponent();
    }

    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Returns the render mode held in RenderModes.InteractiveNoPrerender. Overriding Mode is
        /// required because it is abstract on RenderModeAttribute.
        /// </summary>
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
