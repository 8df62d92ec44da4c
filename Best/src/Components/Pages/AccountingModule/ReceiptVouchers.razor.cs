/*
 * Serves /accounting/receipts under the PageAccess policy by rendering one VoucherEntry with Type
 * set to VoucherType.Receipt.
 */
using Accounting.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.AccountingModule;

/// <summary>Receipt vouchers.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/accounting/receipts")]
[ReceiptVouchers.PageRenderMode]
public class ReceiptVouchers : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<VoucherEntry>(0);
        // The name is bound by string at render time, so it must match a VoucherEntry parameter
        // exactly.
        builder.AddComponentParameter(1, "Type", VoucherType.Receipt);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sets this page's render mode via the attribute on the class above.
    /// </summary>
    private sealed class PageRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
